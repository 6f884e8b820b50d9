using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Avalonia;
using Avalonia.Headless;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(BelveRa.Tests.TestHome))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelveRa.Tests;

// HOME is one for the whole test process (the certificate stores keep the first one they see), so the tests
// that use it run one at a time: the registry stand-in, the certificate stores and ~/Downloads all live under it.
public static class TestHome
{
    /// <summary>
    /// Static fields are set before SetHome reads them, so HOME points at a fresh temporary folder.
    /// </summary>
    public static readonly string Home = Directory.CreateTempSubdirectory("belvera-home-").FullName;
    public static readonly string OutlookKey = Path.Join(Home, ".registry/HKEY_CURRENT_USER/Software/Microsoft/Office/16.0/Outlook");

    /// <summary>
    /// Runs when the test assembly loads, before any test or certificate store reads HOME.
    /// </summary>
    [ModuleInitializer]
    internal static void SetHome()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        // The headless platform lets windows be shown and queried without a display.
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    // Empties HOME and gives the registry stand-in these Outlook profiles and, when asked, the add-in resiliency key.
    public static void Reset(bool withResiliency, params string[] profiles)
    {
        // Deletes all of HOME, including certificate stores and downloads, so each test starts
        // from nothing.
        Directory.Delete(Home, true);
        // The Profiles key exists even when no profiles are given.
        Directory.CreateDirectory(Path.Join(OutlookKey, "Profiles"));
        foreach (var profile in profiles)
        {
            Directory.CreateDirectory(Path.Join(OutlookKey, "Profiles", profile));
        }

        if (withResiliency)
        {
            Directory.CreateDirectory(Path.Join(OutlookKey, "Resiliency/DoNotDisableAddinList"));
        }
    }

    public static X509Certificate2 MakeCertificate(string name)
    {
        using var key = ECDsa.Create();
        // CreateSelfSigned attaches the private key, which WriteP12 then exports with the
        // certificate.
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256);
        // It is valid from yesterday, so clock differences cannot make it not yet valid.
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    }

    // Writes the certificate with its key as a .p12 under HOME and answers its path.
    public static string WriteP12(X509Certificate2 certificate, string password)
    {
        // The file name is fixed, so each call overwrites the previous file.
        var path = Path.Join(Home, "bruger.p12");
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pkcs12, password));
        return path;
    }
}
