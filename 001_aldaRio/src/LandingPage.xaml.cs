/*
 * Checks at start-up whether a newer release is published and tells the user where to get it. The
 * constructor starts the check without awaiting it. A stored credential supplies the access token,
 * and both the latest release tag and the configured version are turned into version parts and
 * compared.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GithubReleaseChecker;
using WindowsCredentialManagerAPI;

namespace aldaRio
{
    /// <summary>
    /// Interaktionslogik für LandingPage.xaml
    /// </summary>
    public partial class LandingPage : Page
    {
        public LandingPage()
        {
            InitializeComponent();
            CheckForNewVersionAvailable();
        }


        private async void CheckForNewVersionAvailable()
        {
            try
            {
                NetworkCredential credentialsNew = WindowsCredentialManager.GetCredential("zenvivia.aldaRio.GitHub");
                // Without a stored credential, or with another user name, the check ends silently.
                if (credentialsNew != null && credentialsNew.Username.Equals("GitHub"))
                {
                    string token = credentialsNew.Password;
                    GithubConnector gitHubConnector = new GithubConnector(token);
                    // The tag must contain an uppercase V: "V1.4.2" splits into "" and "1.4.2",
                    // and then into 1, 4 and 2. A tag without a V throws here and lands in the
                    // catch, as does any network failure.
                    GithubReleaseChecker.Version latestVersion = new GithubReleaseChecker.Version((await gitHubConnector.GetLatestReleaseAsync("zenvivia-dev", "aldaRio")).TagName.Split('V')[1].Split('.'));
                    GithubReleaseChecker.Version currentVersion = new GithubReleaseChecker.Version(Properties.Settings.Default.Version.Split('V')[1].Split('.'));
                    if (latestVersion.IsNewerThan(currentVersion)) 
                    {
                        LinkMessageBox.Show($"Es ist eine neuere Version verfügbar. Bitte lade Version {latestVersion} von https://github.com/zenvivia-dev/aldaRio/releases/latest herunter.", "Neue Version verfügbar");
                        
                    }
                }

            }
            catch (Exception)
            {
                Utilities.DisplayErrorMessage("Neuste aldaRio Version konnte nicht abgefragt werden. Bitte manuell prüfen.", "Verbindungsfehler");
            }

        }

    }
}
