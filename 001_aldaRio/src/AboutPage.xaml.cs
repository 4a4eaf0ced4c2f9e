/*
 * Shows a legal notice as two side-by-side lists, one of field names and one of values, and lets
 * the user copy an entry to the clipboard. The constructor fills both lists from a fixed table and
 * creates a three-second timer. Clicking a list entry copies its text and opens a popup, which the
 * timer's next tick closes again. A context-menu command copies the list's selected entry without
 * showing the popup.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Reflection.Metadata;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Windows.Interop;
using System.IO.Ports;
using System.Runtime.InteropServices.ComTypes;
using WindowsCredentialManagerAPI;
using TalleZa;
using aldaRio.Properties;


namespace aldaRio
{
    public partial class AboutPage : Page
    {
        /// <summary>
        /// Created by SetUpTimer in the constructor, so ShowPopup_Click depends on the constructor
        /// having run first.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Keys fill the name list and values fill the value list; the version entry is read from
        /// application settings when the page is constructed.
        /// </summary>
        private Dictionary<string, string> legalNoticeDictionary = new()
        {
            { "Software Name", "aldaRio" },
            { "Version Number", Properties.Settings.Default.Version },
            { "Copyright", "© 2026 Contoso. All rights reserved." },
            { "Company Name", "Contoso GmbH" },
            { "Road", "Musterstraße 1" },
            { "City", "12345 Musterstadt" },
            { "Country", "Germany" },
            { "Website", "www.contoso.example" },
            { "Email", "info@contoso.example" },
            { "Phone", "+49 0000 00000-0" },
            { "Registering Court", "Amtsgericht Musterstadt" },
            { "Registration Number", "HRB 000000" },
            { "VAT-ID", "DE000000000" }
        };

        public AboutPage()
        {
            // Must run before SetUpLegalNotice, because it creates the XAML-named lists that
            // SetUpLegalNotice fills.
            InitializeComponent();

            SetUpLegalNotice();
            SetUpTimer();
        }

        private void SetUpLegalNotice()
        {
            // Each name and its value are added in the same iteration, so row n of
            // LegalNoticeNames belongs to row n of LegalNoticeValues.
            foreach (var entry in legalNoticeDictionary)
            {
                LegalNoticeNames.Items.Add(entry.Key);
                LegalNoticeValues.Items.Add(entry.Value);
            }
        }

        /// <summary>
        /// Context menu handler. The sender is the MenuItem; the ListView is the target its context
        /// menu was opened on.
        /// </summary>
        private void CopyAboutPageValues(object sender, RoutedEventArgs e)
        {
            // If any link in this chain is not of the expected type, the result is null and
            // nothing is copied.
            ListView listView = ((sender as MenuItem)?.Parent as ContextMenu)?.PlacementTarget as ListView;
            if (listView != null && listView.SelectedItem != null)
            {
                var item = listView.SelectedItem;
                // The items are the plain strings added in SetUpLegalNotice, so this copies the
                // key or value text itself.
                var text = item.ToString();
                Clipboard.SetText(text);
            }
        }

        private void CopyAboutPageValues(object sender, MouseButtonEventArgs e)
        {
            var originalSource = (FrameworkElement)e.OriginalSource;
            var container = (ListView)sender;

            ListView listView = sender as ListView;
            if (listView != null && originalSource.DataContext != null)
            {
                ShowPopup_Click();
                var item = listView.SelectedItem;
                // The copied text comes from the element under the mouse, not from the list's
                // selection.
                var text = originalSource.DataContext.ToString();
                Clipboard.SetText(text);
            }
        }

        private void ShowPopup_Click()
        {
            copyPopup.IsOpen = true;
            // Timer_Tick closes the popup and stops the timer, so the popup closes about three
            // seconds after it opens.
            _timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            copyPopup.IsOpen = false;
            _timer.Stop();
        }

        private void SetUpTimer()
        {
            _timer = new()
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            _timer.Tick += Timer_Tick;
        }
    }
}
