using System.Windows.Controls;

namespace aldaRio.Views
{
    /// <summary>
    /// A table of settings: name, value (editable) and a Select column, as on the settings page.
    /// </summary>
    public partial class SettingsTable : UserControl
    {
        public SettingsTable()
        {
            InitializeComponent();
        }
    }
}
