/*
 * Tells the person why this copy must be updated, shows the running and newest versions, and opens
 * the policy's download link in the browser.
 */
using System.Diagnostics;
using System.Windows;

using TellaLor.Services.Activation;

namespace TellaLor;

/// <summary>
/// Shown when this copy is too old to go on: why, which version is running, and a way to the new one.
/// </summary>
public partial class UpdateRequiredWindow
{
    private readonly UpdatePolicy _policy;

    public UpdateRequiredWindow(UpdatePolicy policy)
    {
        _policy = policy;
        InitializeComponent();
        Title = "SolneTix — update needed";
        ReasonText.Text = policy.Refusal;

        var running = "This copy: " + UpdatePolicy.Running.ToString(3);
        // With no latest version given (null, empty or blank) only the running version shows;
        // ToString(3) keeps three parts.
        VersionText.Text = string.IsNullOrWhiteSpace(policy.LatestVersion)
            ? running
            : running + "    ·    Out now: " + policy.LatestVersion.Trim();
    }

    private void Download(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(_policy.Where) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // If no browser can be started, the website is named so the download can be reached by
            // hand.
            MessageBox.Show(
                "Could not open the browser. Please go to valvidor.com/mobile-Electronics and download the new version from there.",
                "SolneTix",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void CloseUp(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
