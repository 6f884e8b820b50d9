/*
 * Checks in a headless window that the certificate step's continue button stays disabled until a
 * certificate is picked, and that continuing with the right password replaces the step with a
 * profile picker that lists both profiles.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;

namespace BelveRa.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public void CertificateStepLeadsToProfileStepWithBothProfiles()
    {
        TestHome.Reset(false, "Arbejde", "Privat");
        var viewModel = new MainWindowViewModel();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        var continueButton = window.FindControl<Button>("CertificateContinueButton")!;
        var profileComboBox = window.FindControl<ComboBox>("ProfileComboBox")!;

        Assert.True(continueButton.IsEffectivelyVisible);
        // The button is visible from the start but disabled until a certificate has been picked.
        Assert.False(continueButton.IsEffectivelyEnabled);
        Assert.False(profileComboBox.IsEffectivelyVisible);

        using var certificate = TestHome.MakeCertificate("Bruger");
        viewModel.PickedFileName = TestHome.WriteP12(certificate, "kode");
        viewModel.CertificateHasBeenPicked = true;
        Assert.True(continueButton.IsEffectivelyEnabled);

        // The certificate step shows exactly one text box, and it takes the password.
        window.GetVisualDescendants().OfType<TextBox>().Single().Text = "kode";
        continueButton.Command!.Execute(null);

        Assert.False(continueButton.IsEffectivelyVisible);
        Assert.True(profileComboBox.IsEffectivelyVisible);
        // The picker lists the profiles in order and preselects the first one.
        Assert.Equal(["Arbejde", "Privat"], profileComboBox.Items.Cast<string>());
        Assert.Equal("Arbejde", profileComboBox.SelectedItem);
    }
}
