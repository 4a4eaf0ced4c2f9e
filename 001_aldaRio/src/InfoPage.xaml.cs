/*
 * Shows a device's info entries as two side-by-side lists, one of names and one of values, and
 * copies a clicked or selected entry to the clipboard. The constructor fills both lists once
 * through SetText and prepares a three-second timer. ShowPopup_Click opens a "copied" popup and
 * starts that timer, and Timer_Tick closes the popup and stops the timer so that each popup closes
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TalleZa;

namespace aldaRio
{
    /// <summary>
    /// Interaktionslogik für InfoPage.xaml
    /// </summary>
    public partial class InfoPage : Page
    {


        private EvneRexAPI _evneRexAPI;

        private DispatcherTimer _timer;
        public InfoPage(EvneRexAPI evnerexAPI)
        {
            InitializeComponent();
            _evneRexAPI = evnerexAPI;
            SetText();
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(3);
            _timer.Tick += Timer_Tick;

        }

        private void SetText()
        {
            // On an error the message is shown and both lists stay unfilled.
            Dictionary<string, string> infoDictionary = _evneRexAPI.GetInfoDictionary(out API_Error error);

            if (error != API_Error.NO_ERROR)
            {
                Utilities.DisplayErrorMessage(error);
                return;
            }

            // Keys and Values of one dictionary enumerate in matching order, so row n of the names
            // list lines up with row n of the values list.
            InfoNamesListView.ItemsSource = infoDictionary.Keys.Select(Key => Utilities.FormatNames(Key));

            // Each list is sized at 30 units per row, so 5 entries give a height of 150.
            InfoNamesListView.Height = infoDictionary.Keys.Count() * 30;
            InfoValuesListView.ItemsSource = infoDictionary.Values;
            InfoValuesListView.Height = infoDictionary.Values.Count() * 30;
           
        }

        private void CopyInfoPageValues(object sender, MouseButtonEventArgs e)
        {
            var originalSource = (System.Windows.FrameworkElement)e.OriginalSource;
            ListView thisListView = (ListView)sender;

            // Only clicks on an element that carries a data item copy anything, and that item's
            // text is what goes to the clipboard.
            if (sender is ListView listView && originalSource.DataContext != null)
            {
                ShowPopup_Click();
                var cellInfo = listView.SelectedItem;
                var cellValue = originalSource.DataContext.ToString();
                Clipboard.SetText(cellValue);
            }
        }

        private void CopyInfoPageValues(object sender, RoutedEventArgs e)
        {
            // The sender is the MenuItem; the ListView is the target its context menu opened on.
            if (((sender as MenuItem)?.Parent as ContextMenu)?.PlacementTarget is ListView listView && listView.SelectedItem != null)
            {
                var selectedItem = listView.SelectedItem;

                // Convert the SelectedCell to a string
                string selectedCellValue = selectedItem.ToString();

                // Copy the cell value to the clipboard
                Clipboard.SetText(selectedCellValue);
            }
        }

        private void ShowPopup_Click()
        {
            copyPopup.IsOpen = true;
            _timer.Start();
          
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            copyPopup.IsOpen = false;
            _timer.Stop();
        }
    }
}
