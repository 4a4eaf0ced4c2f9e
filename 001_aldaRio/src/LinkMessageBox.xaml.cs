/*
 * Shows a modal dialog whose message text is split into plain runs and clickable hyperlinks for
 * each http or https URL in it. Clicking a link hands its address to the shell to open, and the OK
 * button closes the dialog with a true result.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;

namespace aldaRio {
    public partial class LinkMessageBox : Window {

        private static readonly Regex UrlRegex = new Regex(
            @"https?://[^\s]+(?<![.,)])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled
        );

        private LinkMessageBox(string message, string title) {
            InitializeComponent();
            Title = title;
            BuildMessage(message);
        }

        public static bool? Show(string message, string title = "Message", Window owner = null) {
            var window = new LinkMessageBox(message, title) {
                Owner = owner ?? Application.Current?.MainWindow
            };
            return window.ShowDialog();
        }

        private void BuildMessage(string message) {
            int lastIndex = 0;
            var matches = UrlRegex.Matches(message);

            foreach (Match match in matches) {
                if (match.Index > lastIndex) {
                    MessageText.Inlines.Add(new Run(message.Substring(lastIndex, match.Index - lastIndex)));
                }

                string url = match.Value;
                var link = new Hyperlink(new Run(url)) {
                    NavigateUri = Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ? uri : null
                };
                link.RequestNavigate += Hyperlink_RequestNavigate;
                MessageText.Inlines.Add(link);

                lastIndex = match.Index + match.Length;
            }

            if (lastIndex < message.Length) {
                MessageText.Inlines.Add(new Run(message.Substring(lastIndex)));
            }
        }

        private void Hyperlink_RequestNavigate(object? sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
            try {
                Process.Start(new ProcessStartInfo {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch (Exception ex) {
                MessageBox.Show($"Unable to open the link.\n\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            e.Handled = true;
        }

        private void Ok_Click(object sender, RoutedEventArgs e) {
            DialogResult = true;
        }
    }
}
