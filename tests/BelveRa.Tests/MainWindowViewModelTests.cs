/*
 * Tests the install and update flows end to end: each test empties HOME, creates a view model,
 * runs its commands, then waits for the effects on disk and in the current user's certificate
 * stores. The constructor packs a shell script named setup.exe and a root certificate PEM into a
 * zip. It serves that zip from a local HttpListener and points BELVERA_DOWNLOAD_URL at it. The
 * script writes its own path to ~/setup-ran, which SetupRunFrom polls to confirm that setup was
 * unpacked under ~/Downloads and run.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

namespace BelveRa.Tests;

// Drives the view model's commands as the window does, against a zip that this class serves on 127.0.0.1.
public class MainWindowViewModelTests : IDisposable
{
    /// <summary>
    /// Reset deletes HOME, so this mark exists only after setup has run in the current test.
    /// </summary>
    private static readonly string SetupMark = Path.Join(TestHome.Home, "setup-ran");
    /// <summary>
    /// The place the tests expect the downloaded setup to be unpacked and run from.
    /// </summary>
    private static readonly string DownloadedSetup = Path.Join(TestHome.Home, "Downloads/MeltaDorSetup/setup.exe");
    /// <summary>
    /// A new self-signed certificate for each test instance; it goes into the zip, and the tests
    /// expect it in the Root store after an install but not after an update.
    /// </summary>
    private readonly X509Certificate2 rootCertificate = TestHome.MakeCertificate("MeltaDor rod");
    private readonly HttpListener server = new();
    private readonly string downloadURL;

    public MainWindowViewModelTests()
    {
        // The zip's setup.exe leaves the path it was run from in ~/setup-ran.
        var setupFolder = Directory.CreateTempSubdirectory("belvera-setup-").FullName;
        // The script prints $0, the path it was invoked by, followed by a newline, which
        // SetupRunFrom waits for.
        File.WriteAllText(Path.Join(setupFolder, "setup.exe"), "#!/bin/sh\necho \"$0\" > \"$HOME/setup-ran\"\n");
        // Sets owner read and execute bits so the script can be run.
        File.SetUnixFileMode(Path.Join(setupFolder, "setup.exe"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        File.WriteAllText(Path.Join(setupFolder, "ocesrootca-cacert-pem-cer.txt"), this.rootCertificate.ExportCertificatePem());
        ZipFile.CreateFromDirectory(setupFolder, setupFolder + ".zip");
        var setupZip = File.ReadAllBytes(setupFolder + ".zip");

        // Binding to port 0 makes the OS pick a free port; the listener is then started on that
        // port once this socket releases it.
        var freePort = new TcpListener(IPAddress.Loopback, 0);
        freePort.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)freePort.LocalEndpoint).Port}/";
        freePort.Stop();
        this.server.Prefixes.Add(address);
        this.server.Start();
        // Background loop that handles one request at a time, returning the zip for /meltador.zip
        // and 404 for any other path; it checks IsListening between requests.
        Task.Run(async () =>
        {
            while (this.server.IsListening)
            {
                var context = await this.server.GetContextAsync();
                if (context.Request.Url!.AbsolutePath == "/meltador.zip")
                {
                    await context.Response.OutputStream.WriteAsync(setupZip);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                context.Response.Close();
            }
        });
        this.downloadURL = address + "meltador.zip";
        // Environment variables are process-wide, so every view model created later downloads from
        // here unless a test overrides it.
        Environment.SetEnvironmentVariable("BELVERA_DOWNLOAD_URL", this.downloadURL);
    }

    public void Dispose()
    {
        // Closing the listener ends the serving loop.
        this.server.Close();
    }

    /// <summary>
    /// Polls every 50 ms up to 200 times, about 10 seconds, then asserts the condition, so a
    /// timeout fails the test instead of hanging.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
        {
            await Task.Delay(50);
        }

        Assert.True(condition());
    }

    private static async Task<string> SetupRunFrom()
    {
        // Waiting for the trailing newline keeps a partly written file from being read.
        await WaitUntil(() => File.Exists(SetupMark) && File.ReadAllText(SetupMark).EndsWith('\n'));
        return File.ReadAllText(SetupMark).Trim();
    }

    /// <summary>
    /// Looks the certificate up by thumbprint in the current user's store of that name.
    /// </summary>
    private static bool StoreHolds(StoreName storeName, X509Certificate2 certificate)
    {
        using var store = new X509Store(storeName, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count > 0;
    }

    private static string SettingsKey(string profile)
    {
        return Path.Join(TestHome.OutlookKey, "Profiles", profile, "c02ebc5353d9cd11975200aa004ae40e");
    }

    [Fact]
    public async Task InstallWithOneProfileRefusesAWrongPasswordThenWritesTrustsAndRunsSetup()
    {
        TestHome.Reset(true, "Outlook");
        using var certificate = TestHome.MakeCertificate("Bruger");
        // Starts with a wrong password to check that nothing is written or trusted before the
        // password is accepted.
        var viewModel = new MainWindowViewModel { PickedFileName = TestHome.WriteP12(certificate, "kode"), CertificatePassword = "forkert" };

        viewModel.ContinueCommand.Execute(null);
        // The error appears only after Execute has returned, so the test polls for it.
        await WaitUntil(() => viewModel.ErrorMessage.Length > 0);
        Assert.Equal("Fejl i kodeord", viewModel.ErrorMessage);
        Assert.False(Directory.Exists(SettingsKey("Outlook")));
        Assert.False(StoreHolds(StoreName.My, certificate));

        viewModel.CertificatePassword = "kode";
        viewModel.ContinueCommand.Execute(null);
        Assert.Equal(DownloadedSetup, await SetupRunFrom());
        Assert.True(StoreHolds(StoreName.My, certificate));
        // The stored blob must equal what BuildSettings returns for the name meltador, with the
        // user's certificate as both the signing and the encryption certificate.
        Assert.Equal(OutlookSettingsBuilder.BuildSettings("meltador", certificate, certificate), File.ReadAllBytes(Path.Join(SettingsKey("Outlook"), "11020355")));
        // This is a four-byte little-endian 0; the RegistryHelper test shows 1 and 2 written here
        // for other flag arguments.
        Assert.Equal(new byte[] { 0x00, 0x00, 0x00, 0x00 }, File.ReadAllBytes(Path.Join(SettingsKey("Outlook"), "00030354")));
        // DWORD 1 under MeltaDor, in the key that Reset(true) created.
        Assert.Equal(new byte[] { 0x01, 0x00, 0x00, 0x00 }, File.ReadAllBytes(Path.Join(TestHome.OutlookKey, "Resiliency/DoNotDisableAddinList/MeltaDor")));
        Assert.True(StoreHolds(StoreName.Root, this.rootCertificate));
    }

    [Fact]
    public async Task InstallWithTwoProfilesWritesUnderTheChosenProfileOnly()
    {
        TestHome.Reset(true, "Arbejde", "Privat");
        using var certificate = TestHome.MakeCertificate("Bruger");
        var viewModel = new MainWindowViewModel { PickedFileName = TestHome.WriteP12(certificate, "kode"), CertificatePassword = "kode" };

        viewModel.ContinueCommand.Execute(null);
        // These are asserted right after Execute, so with two profiles the switch to the picker
        // happens inside Execute, before anything is installed.
        Assert.True(viewModel.IsPickingProfile);
        Assert.Equal("Arbejde", viewModel.SelectedProfile);

        viewModel.SelectedProfile = "Privat";
        viewModel.ContinueCommand.Execute(null);
        Assert.Equal(DownloadedSetup, await SetupRunFrom());
        Assert.True(File.Exists(Path.Join(SettingsKey("Privat"), "11020355")));
        // Only the chosen profile gets a settings key.
        Assert.False(Directory.Exists(SettingsKey("Arbejde")));
    }

    [Fact]
    public async Task UpdateOnlyRunsSetupAndAsksForTheProfileWhenThereAreSeveral()
    {
        TestHome.Reset(true, "Outlook");
        // With one profile, an update runs setup but writes no settings, no add-in entry and no
        // root trust.
        new MainWindowViewModel().UpdateCommand.Execute(null);
        Assert.Equal(DownloadedSetup, await SetupRunFrom());
        Assert.False(Directory.Exists(SettingsKey("Outlook")));
        Assert.False(File.Exists(Path.Join(TestHome.OutlookKey, "Resiliency/DoNotDisableAddinList/MeltaDor")));
        Assert.False(StoreHolds(StoreName.Root, this.rootCertificate));

        // Reset also deletes the previous setup-ran mark, so the next SetupRunFrom waits for a new
        // run.
        TestHome.Reset(true, "Arbejde", "Privat");
        var viewModel = new MainWindowViewModel();
        viewModel.UpdateCommand.Execute(null);
        Assert.True(viewModel.IsPickingProfile);
        // Continuing with the preselected first profile finishes the update, still without writing
        // settings.
        viewModel.ContinueCommand.Execute(null);
        Assert.Equal(DownloadedSetup, await SetupRunFrom());
        Assert.False(Directory.Exists(SettingsKey("Arbejde")));
    }

    [Fact]
    public async Task MissingSetupAndMissingProfileAreReported()
    {
        TestHome.Reset(true, "Outlook");
        // The server answers this path with 404.
        Environment.SetEnvironmentVariable("BELVERA_DOWNLOAD_URL", this.downloadURL + ".mangler");
        var viewModel = new MainWindowViewModel();
        viewModel.UpdateCommand.Execute(null);
        await WaitUntil(() => viewModel.ErrorMessage.Length > 0);
        Assert.Equal("Kunne ikke hente setup", viewModel.ErrorMessage);

        // With the listener stopped, the download gets no answer at all, and the same message is
        // expected.
        this.server.Stop();
        viewModel = new MainWindowViewModel();
        viewModel.UpdateCommand.Execute(null);
        await WaitUntil(() => viewModel.ErrorMessage.Length > 0);
        Assert.Equal("Kunne ikke hente setup", viewModel.ErrorMessage);

        // Reset with no profiles, followed by deleting the Profiles folder itself, leaves no
        // profile key to read.
        TestHome.Reset(true);
        Directory.Delete(Path.Join(TestHome.OutlookKey, "Profiles"));
        using var certificate = TestHome.MakeCertificate("Bruger");
        viewModel = new MainWindowViewModel { PickedFileName = TestHome.WriteP12(certificate, "kode"), CertificatePassword = "kode" };
        viewModel.ContinueCommand.Execute(null);
        await WaitUntil(() => viewModel.ErrorMessage.Length > 0);
        // StartsWith allows more text after this prefix.
        Assert.StartsWith("Kunne ikke finde profil", viewModel.ErrorMessage);
    }
}
