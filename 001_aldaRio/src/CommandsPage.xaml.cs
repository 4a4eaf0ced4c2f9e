/*
 * Builds one button per command from the API's name-to-byte table, skipping commands tagged
 * Hidden, and places each button in its own two-column row grid. Clicking a button blocks the UI
 * through the supplied callbacks and shows the loading canvas in that row. The command's byte is
 * then sent on a worker thread. Afterwards the row shows a checkmark or a cross, and a five-second
 * timer removes it. _latestIndex records which row holds these status canvases, and the canvases
 * are moved between the page's ParentGrid and the row grids.
 */
using TalleZa;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Collections;
using System.Windows.Threading;
using Pen = System.Windows.Media.Pen;
using Path = System.Windows.Shapes.Path;
using System.Security.Policy;
using System.Windows.Media.Media3D;
using System.Net.NetworkInformation;

namespace aldaRio
{
    public partial class CommandsPage : Page, IChannelBasedPage
    {
        /// <summary>
        /// Maps each command name to the byte sent for it; the order of its values also determines
        /// each button's row index.
        /// </summary>
        private Dictionary<string, byte> _commands = new();
        private EvneRexAPI _evneRexAPI;
        private Storyboard _loadingAnimation;
        /// <summary>
        /// Holds the row grids of the visible commands in list order; a button's index addresses
        /// this list.
        /// </summary>
        private ArrayList _commandButtonGrids = new();
        private Action blockUI;
        private Action unblockUI;
        private readonly bool _inHouse = false;
        private readonly bool _debug;
        private API_Error error;
        /// <summary>
        /// Row of the latest click, or -1 before any click; RemoveCanvases and the icon-hiding
        /// handlers index the row list with it.
        /// </summary>
        private int _latestIndex;
        /// <summary>
        /// Holds the newest hide timer for each status canvas, so that an older timer can be
        /// stopped when a new one replaces it.
        /// </summary>
        private Dictionary<Canvas, DispatcherTimer> canvasTimerMap;

        public ElectronicsChannel channel { get; set; }

        public CommandsPage(
            EvneRexAPI evnerexAPI,
            Action blockUI,
            Action unblockUI,
            bool debug,
            ElectronicsChannel channel = ElectronicsChannel.Channel1)
        {

            LoggerService.LogMessage(Microsoft.Extensions.Logging.LogLevel.Information, "Release mode");

            InitializeComponent();

            _latestIndex = -1;

            _loadingAnimation = (Storyboard)Resources["LoadingAnimation"];
            loadingCanvas.Visibility = Visibility.Collapsed;

            _evneRexAPI = evnerexAPI;
            _commands = _evneRexAPI.GetCommands(out error);
            if (error != API_Error.NO_ERROR)
            {
                Utilities.DisplayErrorMessage(error);
            }

            this.blockUI = blockUI;
            this.unblockUI = unblockUI;
            SetUpCommandButtons();

            // By now error holds the result of the last ParsePostfixes call, or still the
            // GetCommands result if there are no commands.
            if (error != API_Error.NO_ERROR)
            {
                Utilities.DisplayErrorMessage(error);
            }

            this.channel = channel;

            canvasTimerMap = new Dictionary<Canvas, DispatcherTimer>();
        }

        private void SetUpCommandButtons()
        {
            int indexOffset = 0;
            foreach (var command in _commands)
            {
                var postfixes = _evneRexAPI.ParsePostfixes(command.Key, out error);
                // Commands tagged Hidden get no button unless _inHouse is set; each one
                // skipped raises the offset applied to every later button's index.
                if (!postfixes.Contains(SettingTag.Hidden) || _inHouse)
                {
                    Button button = CreateButtonForCommand(command, indexOffset);
                    Grid grid = CreateGridForButton(button);

                    CommandButtonListView.Items.Add(grid);
                    _commandButtonGrids.Add(grid);
                }
                else
                {
                    indexOffset++;
                }
            }
        }

        private Button CreateButtonForCommand(KeyValuePair<string, byte> command, int indexOffset)
        {
            Button button = new()
            {
                FontSize = 15,
                FontWeight = FontWeights.Normal,
                Content = Utilities.FormatNames(command.Key)
            };
            // This is the command's position among all values, minus the hidden commands before
            // it. Example: with A, hidden B and C, C sits at position 2 with offset 1, giving row
            // 1. If two commands share a byte, IndexOf returns the first one's position.
            var index = _commands.Values.ToList().IndexOf(command.Value) - indexOffset;
            // The lambda captures this command's byte and row, so each button sends its own value.
            button.Click += (sender, e) => Button_Click(sender, e, command.Value, index);
            button.Style = (Style)FindResource("CommandButton");
            return button;
        }

        private Grid CreateGridForButton(Button button)
        {
            Grid grid = new()
            {
                ShowGridLines = _debug, // for debugging purposes
            };

            // Column 0 holds the button; column 1 stays empty until ChangeUIOnButtonClick places a
            // status canvas there.
            ColumnDefinition columnDefinitionButton = new();
            ColumnDefinition columnDefinitionLoading = new();

            grid.ColumnDefinitions.Add(columnDefinitionButton);
            grid.ColumnDefinitions.Add(columnDefinitionLoading);

            Grid.SetColumn(button, 0);
            grid.Children.Add(button);

            grid.Width = 300;
            columnDefinitionButton.Width = new GridLength(300);

            return grid;
        }

        private async void Button_Click(object sender, RoutedEventArgs e, byte value, int index)
        {
            // The checkmark or cross may still sit in the previous row's grid, and it must be
            // detached before it can be added to another grid.
            if (_latestIndex > -1)
            {
                RemoveCanvases();
            }

            blockUI();

            _latestIndex = index;

            Checkmark.Visibility = Visibility.Collapsed;
            Cross.Visibility = Visibility.Collapsed;

            ChangeUIOnButtonClick(loadingCanvas, index);

            // Pins each button column to the button's current rendered width and disables every
            // button, so no second command can start while this one runs.
            foreach (Grid grid in (from Grid g in _commandButtonGrids select g))
            {
                var buttonWidth = ((Button)grid.Children[0]).ActualWidth;
                grid.ColumnDefinitions[0].Width = new GridLength(buttonWidth);
                ((Button)grid.Children[0]).IsEnabled = false;
            }

            bool sent = false;
            // SendCommand runs on a worker thread so the UI keeps animating; its result decides
            // between checkmark and cross.
            await Task.Run(() => sent = _evneRexAPI.SendCommand(value, out error));

            // Hides and pauses the loading animation and re-enables the buttons. It then detaches
            // the loading canvas from this row so that the next click can place it again.
            Dispatcher.Invoke(() =>
            {
                loadingCanvas.Visibility = Visibility.Collapsed;
                _loadingAnimation.Pause();

                foreach (Grid buttonGrid in (from Grid g in _commandButtonGrids select g))
                {
                    ((Button)buttonGrid.Children[0]).IsEnabled = true;
                }

                var grid = (Grid)_commandButtonGrids[index];
                grid.Children.Remove(loadingCanvas);

                if (sent)
                {
                    ChangeUIOnButtonClick(Checkmark, index);

                    DispatcherTimer timer = new()
                    {
                        Interval = TimeSpan.FromSeconds(5)
                    };
                    timer.Tick += DisplayCheckmark;
                    timer.Start();

                    // Stops any earlier checkmark timer, which would otherwise hide this new
                    // checkmark before its five seconds are up.
                    if (canvasTimerMap.TryGetValue(Checkmark, out DispatcherTimer existingTimer))
                    {
                        existingTimer.Tick -= DisplayCheckmark;
                        existingTimer.Stop();
                    }

                    canvasTimerMap[Checkmark] = timer;
                }
                else
                {
                    ChangeUIOnButtonClick(Cross, index);

                    DispatcherTimer timer = new()
                    {
                        Interval = TimeSpan.FromSeconds(5)
                    };
                    timer.Tick += DisplayCross;
                    timer.Start();

                    // Stops any earlier cross timer for the same reason as the checkmark timer
                    // above.
                    if (canvasTimerMap.TryGetValue(Cross, out DispatcherTimer existingTimer))
                    {
                        existingTimer.Tick -= DisplayCross;
                        existingTimer.Stop();
                    }

                    canvasTimerMap[Cross] = timer;
                }
            });

            unblockUI();
        }

        private void ChangeUIOnButtonClick(Canvas cv, int index)
        {
            // A WPF element can have only one parent, so the canvas is detached from ParentGrid
            // first; Remove does nothing if the canvas is not there. Calling Begin also restarts
            // the storyboard when the checkmark or cross is shown.
            ParentGrid.Children.Remove(cv);
            var grid = (Grid)_commandButtonGrids[index];
            Grid.SetColumn(cv, 1);
            grid.Children.Add(cv);
            cv.Visibility = Visibility.Visible;
            _loadingAnimation.Begin();
        }

        public void DisplayCheckmark(object sender, EventArgs e)
        {
            // Fires once because it stops its own timer, and it acts on the row of the latest
            // click.
            var grid = (Grid)_commandButtonGrids[_latestIndex];
            grid.Children.Remove(Checkmark);
            Checkmark.Visibility = Visibility.Collapsed;
            ((DispatcherTimer)sender).Stop();
        }

        public void DisplayCross(object sender, EventArgs e)
        {
            var grid = (Grid)_commandButtonGrids[_latestIndex];
            grid.Children.Remove(Cross);
            Cross.Visibility = Visibility.Collapsed;
            ((DispatcherTimer)sender).Stop();
        }

        private void RemoveCanvases()
        {
            // Called only when _latestIndex is above -1, because it indexes the row list; removing
            // a canvas that is not in the grid has no effect.
            var grid = (Grid)_commandButtonGrids[_latestIndex];
            grid.Children.Remove(Checkmark);
            grid.Children.Remove(Cross);
        }
    }
}
