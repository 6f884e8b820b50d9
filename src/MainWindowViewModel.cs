/*
 * Drives a two-step setup screen. First the user picks a .p12 certificate and a password. If the
 * registry lists more than one mail profile, the user then picks a profile. After that the
 * certificate is imported, profile settings are written to the registry, a setup archive is
 * downloaded and unpacked, and its installer runs before the app shuts down. The bound flags
 * choose which step the view shows, and each command wraps one async handler. ContinueAsync runs
 * once per step and reads the mode the earlier step left. UpdateAsync sets isUpdating so a later
 * Continue only reinstalls.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Controls.ApplicationLifetimes;
using System.Diagnostics;
using System.IO.Compression;

namespace BelveRa;

public class MainWindowViewModel : ViewModel
{
    /// <summary>
    /// Read on every access, so the environment variable replaces the built-in address whenever it
    /// is set.
    /// </summary>
    private static string DownloadURL => Environment.GetEnvironmentVariable("BELVERA_DOWNLOAD_URL") ?? "https://downloads.example/meltador.zip";

    #region Properties
    /// <summary>
    /// Starts true so the view opens on the certificate step; ContinueAsync and UpdateAsync turn it
    /// off when they move to the profile step.
    /// </summary>
    private bool isPickingCertificate = true;
    public bool IsPickingCertificate
    {
        get
        {
            return isPickingCertificate;
        }
        set
        {
            SetValueAndNotifyIfChanged(value, ref isPickingCertificate);
        }
    }

    private bool certificateHasBeenPicked = false;
    public bool CertificateHasBeenPicked
    {
        get
        {
            return certificateHasBeenPicked;
        }
        set
        {
            SetValueAndNotifyIfChanged(value, ref certificateHasBeenPicked);
        }
    }

    private bool isPickingProfile = false;
    public bool IsPickingProfile
    {
        get
        {
            return isPickingProfile;
        }
        set
        {
            SetValueAndNotifyIfChanged(value, ref isPickingProfile);
        }
    }

    private string pickedFileName = string.Empty;
    public string PickedFileName
    {
        get
        {
            return pickedFileName;
        }
        set
        {
            SetValueAndNotifyIfChanged(value, ref pickedFileName);
        }
    }

    private string certificatePassword = string.Empty;
    public string CertificatePassword
    {
        get
        {
            return certificatePassword;
        }
        set
        {
            SetValueAndNotifyIfChanged(value, ref certificatePassword);
        }
    }

    private string errorMessage = string.Empty;
    public string ErrorMessage
    {
        get
        {
            return errorMessage;
        }
        set
        {
            SetValueAndNotifyIfChanged(value, ref errorMessage);
        }
    }

    /// <summary>
    /// Filled once in the constructor from the registry; it is empty when no profiles key exists,
    /// and ContinueAsync then reports an error.
    /// </summary>
    private string[] availableProfiles = [];
    public string[] AvailableProfiles
    {
        get
        {
            return availableProfiles;
        }
        set
        {
            SetValueAndNotifyIfChanged(value, ref availableProfiles);
        }
    }

    private string selectedProfile = string.Empty;
    public string SelectedProfile
    {
        get
        {
            return selectedProfile;
        }
        set
        {
            SetValueAndNotifyIfChanged(value, ref selectedProfile);
        }
    }

    #endregion

    public SimpleAsyncCommand PickCertificateCommand { get; }
    public SimpleAsyncCommand ContinueCommand { get; }
    public SimpleAsyncCommand UpdateCommand { get; }
    public SimpleAsyncCommand CancelCommand { get; }

    public MainWindowViewModel()
    {
        this.PickCertificateCommand = new SimpleAsyncCommand(this.PickCertificateAsync);
        this.ContinueCommand = new SimpleAsyncCommand(this.ContinueAsync);
        this.UpdateCommand = new SimpleAsyncCommand(this.UpdateAsync);
        this.CancelCommand = new SimpleAsyncCommand(this.CancelAsync);

        // Read only here, so profiles created later are not seen by this instance.
        AvailableProfiles = RegistryHelper.OutlookProfiles();
    }

    private async Task PickCertificateAsync()
    {
        try
        {
            var filePath = await DoOpenFilePickerAsync();
            // A dismissed picker yields null, which clears any earlier choice so the view no
            // longer shows a certificate as picked.
            if (filePath is null)
            {
                PickedFileName = string.Empty;
                CertificateHasBeenPicked = false;
                return;
            }

            PickedFileName = filePath;
            CertificateHasBeenPicked = true;
        }
        catch (Exception error)
        {
            // Failures, such as a missing storage provider, are only written to the console;
            // ErrorMessage is left unchanged.
            Console.WriteLine(error.Message);
        }
    }

    private static async Task<string?> DoOpenFilePickerAsync()
    {
        // Only a classic desktop lifetime exposes a main window; under any other lifetime this is
        // null and the method throws.
        var storageProvider = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow?.StorageProvider;

        if (storageProvider is null)
            throw new NullReferenceException("Missing StorageProvider instance.");

        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions()
        {
            Title = "Vælg certifikat",
            AllowMultiple = false,
            FileTypeFilter = [
                new FilePickerFileType("Certificates")
                {
                    Patterns = ["*.p12"]
                }
            ]
        });

        // With AllowMultiple false, at most the first entry matters; an empty result means the
        // dialog was cancelled.
        if (files == null || files.Count < 1)
            return null;

        return files[0].Path.LocalPath;
    }

    private async Task ContinueAsync()
    {
        try
        {
            ErrorMessage = string.Empty;
            // Loaded before any step change, so a wrong password raises a CryptographicException
            // here and the user stays on the certificate step. It is loaded again from the same
            // path and password on the profile step. In update mode no certificate is read.
            // PersistKeySet keeps the private key in the key store so the imported certificate
            // keeps its key.
            var signingCertificate = isUpdating == false ? new X509Certificate2(PickedFileName, CertificatePassword, X509KeyStorageFlags.PersistKeySet) : null;

            // With several profiles, the first call only switches to the profile step, selects the
            // first entry and returns. The next call arrives with IsPickingCertificate false and
            // goes on. With one profile the flow continues at once.
            if (AvailableProfiles.Length > 1 && IsPickingCertificate)
            {
                IsPickingCertificate = false;
                IsPickingProfile = true;
                SelectedProfile = AvailableProfiles.FirstOrDefault() ?? string.Empty;
                return;
            }

            // Covers the single-profile case, where no profile step was shown. With no profiles at
            // all the joined list is empty, so the message shows empty quotes.
            if (string.IsNullOrEmpty(SelectedProfile))
            {     
                SelectedProfile = AvailableProfiles.FirstOrDefault() ?? string.Empty;
                if (string.IsNullOrEmpty(SelectedProfile))
                {
                    var profilesDescription = string.Join(',', AvailableProfiles);
                    ErrorMessage = $"Kunne ikke finde profil: '{profilesDescription}'";
                    return;
                }
            }

            // Started without awaiting, so the download runs while the certificate is imported and
            // the registry is written; it is awaited below.
            var downloadTask = DownloadSetupAsync();

            if (isUpdating == false)
            {
                CertificateImporter.ImportCertificateToStore(signingCertificate!, StoreName.My);

                // The same certificate is passed as both signing and encryption certificate, so
                // both hash entries in the blob are equal.
                var settings = OutlookSettingsBuilder.BuildSettings("meltador", signingCertificate!, signingCertificate!);
                // Both flags are false, so the stored flag bytes are all zero.
                var writeResult = RegistryHelper.WriteSettings(SelectedProfile, settings, false, false);
                if (writeResult == false)
                {
                    ErrorMessage = "Kunne ikke skrive til registreringsdatabase";
                    return;
                }

                // A failure here is only logged, and setup continues.
                var addResiliencyResult = RegistryHelper.AddResiliency();
                if (addResiliencyResult == false)
                {
                    Console.WriteLine("Warning: Resiliency not added");
                }
            }

            var setupPath = await downloadTask;
            if (setupPath is null)
            {
                ErrorMessage = "Kunne ikke hente setup";
                return;
            }

            if (isUpdating == false)
            {
                // The root certificate comes from a PEM text file inside the unpacked setup
                // folder, so this must run after the download finishes.
                var issuerRootCertificate = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Join(setupPath, "ocesrootca-cacert-pem-cer.txt")));
                CertificateImporter.ImportIssuerToStore(issuerRootCertificate);
            }

            // Returns only after the installer exits, at which point the app is shut down.
            await StartInstallerAndQuitAsync(setupPath);
        }
        catch (CryptographicException error)
        {
            // Only the low 16 bits of the HResult are compared; 86 is the value this branch
            // reports as a wrong password. Any other cryptographic failure shows its own message,
            // and other exception types are not caught here.
            if ((error.HResult & 0xFFFF) == 86)
            {
                ErrorMessage = "Fejl i kodeord";
                return;
            }
            else
            {
                ErrorMessage = $"Ukendt fejl: {error.Message}";
            }
        }
    }

    /// <summary>
    /// Set only by UpdateAsync and never cleared, so once it is true every later ContinueAsync
    /// skips the certificate load, the import and the registry writes.
    /// </summary>
    private bool isUpdating = false;
    private async Task UpdateAsync()
    {
        // With several profiles the update also goes through the profile step, and ContinueAsync
        // does the download and install; otherwise they happen right away.
        if (AvailableProfiles.Length > 1)
        {
            isUpdating = true;
            IsPickingCertificate = false;
            IsPickingProfile = true;
            SelectedProfile = AvailableProfiles.FirstOrDefault() ?? string.Empty;
            return;
        }

        var setupPath = await DownloadSetupAsync();
        if (setupPath is null)
        {
            ErrorMessage = "Kunne ikke hente setup";
            return;
        }

        await StartInstallerAndQuitAsync(setupPath);
    }

    /// <summary>
    /// Returns the unpacked folder path, or null when the downloader reports failure.
    /// </summary>
    private static async Task<string?> DownloadSetupAsync()
    {
        var userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var downloadsFolder = Path.Join(userProfilePath, "Downloads");
        var downloadResult = await FileDownloader.DownloadFileAsync(DownloadURL, downloadsFolder, "meltador.zip");
        if (downloadResult == false)
        {
            return null;
        }
        var setupZipPath = Path.Join(downloadsFolder, "meltador.zip");
        var setupPath = Path.Join(downloadsFolder, "MeltaDorSetup");
        // An earlier extract is removed first, since ExtractToDirectory does not overwrite
        // existing files and would throw.
        if (Directory.Exists(setupPath))
        {
            Directory.Delete(setupPath, true);
        }
        ZipFile.ExtractToDirectory(setupZipPath, setupPath);
        // Only the archive is deleted; the folder stays for the installer and the root certificate
        // file.
        File.Delete(setupZipPath);
        return setupPath;
    }

    private static async Task StartInstallerAndQuitAsync(string setupPath)
    {
        // The installer's exit code is not inspected. Once it exits, the app shuts down with code
        // 0 under a classic desktop lifetime and does nothing otherwise.
        var installerProcess = Process.Start(Path.Join(setupPath, "setup.exe"));
        await installerProcess!.WaitForExitAsync();
        var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        lifetime?.Shutdown(0);
    }

    private async Task CancelAsync()
    {
        var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        lifetime?.Shutdown(0);
        // Present only so the method fits the async command signature.
        await Task.CompletedTask;
    }
}
