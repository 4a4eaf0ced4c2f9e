/*
 * Hosts the main WPF page that connects to serial hardware, tracks the link state and builds the
 * navigation tabs. The user picks a connection type, and a one-second timer keeps the COM port
 * list current. A Connect command opens the device through EvneRexAPI on a background task, then
 * rebinds the button to Disconnect and builds device tabs from the channel count the device
 * reports. Lost-connection events, manual disconnects and the close command all tear the link down
 * through the same API object and reset the UI. One bounded packet channel is created here and
 * shared with the API and the streaming page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Timers;
using System.Windows.Media.Animation;
using System.IO.Ports;
using System.Collections.ObjectModel;
using Timer = System.Timers.Timer;
using TalleZa;
using System.Windows.Input;
using System.Windows.Threading;
using Windows.Devices.Enumeration;
using Microsoft.Extensions.Logging;
using System.Windows.Data;
using System.Threading.Channels;

namespace aldaRio
{
    public partial class MainPage : Page
    {
        #region Fields
        /// <summary>
        /// Written from background tasks in Connect and Disconnect and read on the UI thread; it
        /// gates tab building, UnblockUI and OnClose.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// A new instance replaces the old one on every Connect, and the ConnectionDead handler is
        /// attached to each instance.
        /// </summary>
        private EvneRexAPI? _evneRexAPI;   // will be null until the first connect

        private readonly Storyboard _loadingAnimation;
        private DispatcherTimer _keepAliveTimer;
        private Timer _availableSerialPortsTimer;
        /// <summary>
        /// Handed both to each EvneRexAPI instance and to StreamingPage, so packets written by the
        /// API are read by the streaming view.
        /// </summary>
        private Channel<Packet> _channel;
        /// <summary>
        /// When true, the port name becomes "DEBUG", a "DEBUG" entry is offered instead of real
        /// ports, and device and streaming tabs are added even without a connection.
        /// </summary>
        private bool _debug = false;
        /// <summary>
        /// Gates the Flashing, Linearisation and Streaming tabs; since it is readonly and
        /// initialised to false, those tabs only appear when this value is changed in code.
        /// </summary>
        private readonly bool _inHouse = false;
        #endregion
        #region Properties
        public ObservableCollection<EvneRexTab> DeviceTabs { get; set; }
        public ObservableCollection<EvneRexTab> DefaultTabs { get; set; }

        /// <summary>
        /// "USB" is the only entry, so the non-USB branch of the selection handler is never reached
        /// through this list.
        /// </summary>
        public string[] AvailableConnectionMethods { get; set; } = new string[]
        {
            "USB"
        };

        public ObservableCollection<string> AvailableCOMPorts { get; set; } = new ObservableCollection<string>();
        private ICommand _connectCommand { get; set; }
        private ICommand _disconnectCommand { get; set; }
        private ICommand _startReadCommand { get; set; }
        private ICommand _stopReadCommand { get; set; }
        private ICommand _closeCommand { get; set; }
        #endregion

        public MainPage()
        {
            // DataContext is set to the page itself so XAML bindings to DeviceTabs, DefaultTabs,
            // AvailableCOMPorts and the commands resolve against these properties.
            InitializeComponent();
            this.DataContext = this;
            Utilities.CheckSerialPortsStatic();
            _loadingAnimation = (Storyboard)Resources["LoadingAnimation"];
            loadingCanvas.Visibility = Visibility.Hidden;
            // The storyboard is begun and paused immediately so that later Resume and Pause calls
            // act on a running clock instead of needing a fresh Begin.
            _loadingAnimation.Begin();
            _loadingAnimation.Pause();
            SetUpTimers();

            DeviceTabs = new ObservableCollection<EvneRexTab>();
            DefaultTabs = new ObservableCollection<EvneRexTab>();
            // With DropWrite, a write to a full channel discards the new packet instead of
            // blocking, so a slow reader loses the newest data rather than stalling the writer.
            _channel = Channel.CreateBounded<Packet>(
                new BoundedChannelOptions(capacity: 11)
                {
                    SingleReader = true,
                    SingleWriter = true,
                    FullMode = BoundedChannelFullMode.DropWrite
                });

            if (_inHouse)
                if (!DeviceTabs.Contains(EvneRexTab.Flashing)){ DefaultTabs.Add(EvneRexTab.Flashing); }

            // About is always a default tab; Flashing is only added when the in-house flag is set.
            DefaultTabs.Add(EvneRexTab.About);

            NavigateToLandingPage();
            // Setting the index from -1 to 0 raises SelectionChanged, which fills the port list
            // and starts the port polling timer.
            ConnectionTypeSelector.SelectedIndex = 0;
        }
        #region Connection Logic
        /// <summary>
        /// async void because it is run from a RelayCommand; the UI is switched to the loading
        /// state before the blocking connect runs off the UI thread.
        /// </summary>
        private async void Connect()
        {
            API_Error error = API_Error.NO_ERROR;
            string port = _debug ? "DEBUG" : Utilities.ParsePort(COMPortSelector.SelectedItem.ToString());
            _evneRexAPI = new EvneRexAPI(port, _channel, 8, _debug);

            // Subscribed before Connect so a link that dies during or right after the handshake
            // still triggers OnConnectionDied.
            _evneRexAPI.ConnectionDead += OnConnectionDied;
            ChangeUIOnConnectionAttempt();

            // wrap synchronous API call in Task.Run
            await Task.Run(() => 
            {
                _availableSerialPortsTimer.Stop();
                _connected = _evneRexAPI.Connect(true, out error);
            });

            // After the await, execution is already back on the UI thread, so this Invoke runs
            // synchronously there.
            Dispatcher.Invoke(() =>
            {
                if (_connected)
                {
                    ChangeUIOnConnectionSuccessfull();
                    LoggerService.LogMessage(LogLevel.Information,"Connected successfully to the hardware");
                }
                else
                {
                    ChangeUIOnConnectionFailed();
                    // On failure the port is closed explicitly and the error from ClosePort
                    // overwrites the connect error before it is shown.
                    _evneRexAPI.ClosePort(DisconnectReason.ManualDisconnect, out error);
                    Utilities.DisplayErrorMessage(error);
                    DisplayConnectionFailedMessageBox();
                    LoggerService.LogError("Connection to the hardware failed");
                }
            });
        }

        /// <summary>
        /// Does nothing when the API object is null or no connection is recorded, so repeated
        /// calls, such as a lost-connection event after a manual disconnect, are ignored.
        /// </summary>
        private async void Disconnect(DisconnectReason disconnectReason)
        {
            API_Error error = API_Error.NO_ERROR;
            var result = EvneRexAPI_ErrorHandler.Check(
                new[] { _evneRexAPI != null }, new[] { API_Error.OBJECT_NULL }, out error);
            if (result.IsValid && _connected)
            {
                if(disconnectReason == DisconnectReason.ConnectionLost)
                {
                    _connected = false; // set this early just in case of the connection died event, if connection is already gone _evneRexAPI.Disconnect() will hang
                } else
                {
                    // _connected becomes the negation of the API result, so a failed Disconnect
                    // leaves it true and the UI is left unchanged below.
                    await Task.Run(() => _connected = !_evneRexAPI.Disconnect(out error));
                }

                Dispatcher.Invoke(() =>
                {
                    if (_connected && disconnectReason != DisconnectReason.ConnectionLost)
                    {
                        LoggerService.LogError("Disconnect unsuccesfull");
                        return;
                    }
                    else // disconnect successfull or client just closed the app
                    {
                        _evneRexAPI.ConnectionDead -= OnConnectionDied;
                        // Closing the port is started in the background and not awaited; the UI
                        // reset below does not wait for it.
                        Task.Run(() => _evneRexAPI!.ClosePort(disconnectReason, out _));
                        ChangeUIOnDisconnect();
                        if (disconnectReason == DisconnectReason.ConnectionLost)
                        {
                            ShowKeepAlivePopup();
                        }
                        Utilities.DisplayErrorMessage(error);
                        // Page cache is cleared so device pages are rebuilt against the next API
                        // instance instead of reusing ones bound to this one.
                        Utilities.ClearPageCache();
                    }
                });
            }
        }
        /// <summary>
        /// For ConnectionLost, Disconnect has no await, so its whole body, including the UI reset
        /// and popup, runs before the log line.
        /// </summary>
        public void OnConnectionDied(object sender, EventArgs e)
        {
            Disconnect(DisconnectReason.ConnectionLost);
            LoggerService.LogError("Connection died");
        }
        #endregion
        #region UI Controls
        private void ConnectionTypeSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // In debug mode each selection change appends another "DEBUG" entry and selects the
            // first one.
            if (_debug)
            {
                AvailableCOMPorts.Add("DEBUG");
                COMPortSelector.IsEnabled = true;
                COMPortSelector.SelectedIndex = 0;
            }
            else
            {
                // Index -1 occurs when ChangeUIOnDisconnect clears the selection; returning here
                // keeps the list and timer as they are.
                if (ConnectionTypeSelector.SelectedIndex == -1) { return; }
                if (ConnectionTypeSelector.SelectedItem.Equals("USB"))
                {
                    PopulateCOMPortComboBox();
                    // The timer was created in SetUpTimers without a handler, and the subscription
                    // is made here when USB is chosen.
                    _availableSerialPortsTimer.Elapsed += CheckSerialPorts;
                    _availableSerialPortsTimer.Start();
                    ConnectButton.Focus();
                }
                else
                {
                    PortLabel.Content = "LAN is not yet available";
                    COMPortSelector.IsEnabled = false;
                    AvailableCOMPorts.Clear();
                }
            }
        }
        /// <summary>
        /// async void; the list is cleared before the await, so the port selector is empty while
        /// device names are being fetched.
        /// </summary>
        private async void PopulateCOMPortComboBox()
        {
            COMPortSelector.IsEnabled = true;
            AvailableCOMPorts.Clear();
            var deviceInformations = await Utilities.GetDeviceNames();
            foreach (DeviceInformation di in deviceInformations)
            {
                if (Utilities.CheckDeviceType(di, out string device))
                {
                    // Only devices accepted by CheckDeviceType are added, using the name it
                    // returns, and duplicates are skipped.
                    AvailableCOMPorts.AddIfNotExists(device);
                }
            }
            if (AvailableCOMPorts.Count > 0)
            {
                COMPortSelector.Focus();

                COMPortSelector.SelectedIndex = 0;


                // Assigning 0 when the index is already 0 raises no SelectionChanged, so the
                // handler only runs again when the type selector had been cleared to -1.
                ConnectionTypeSelector.SelectedIndex = 0;  // Needs to be after COMportSelector.SelectedIndex => triggers SelectionChanged
                ConnectButton.Focus();
            }
            else
            {
                // With no ports the selector is disabled, and CanConnect stays false because
                // nothing is selected.
                COMPortSelector.IsEnabled = false;
            }
        }
        /// <summary>
        /// Handles clicks from both tabMenu and defaultTabsMenu; the sender's parent ListView
        /// decides which menu's selection to clear, so at most one list shows a selection.
        /// </summary>
        public void NavigateToTab(object sender, MouseButtonEventArgs e)
        { 
            ListView menu = ItemsControl.ItemsControlFromItemContainer((ListViewItem)sender) as ListView;
            if(menu == tabMenu)
            {
                defaultTabsMenu.SelectedIndex = -1;
            } else if (menu == defaultTabsMenu)
            {
                tabMenu.SelectedIndex = -1;  
            }
            // SelectedItem is cast straight to EvneRexTab. The handler assumes a selection exists
            // when the mouse button is released.
            if (Enum.TryParse(((EvneRexTab)menu.SelectedItem).ToString(), out EvneRexTab selectedTab))
            {
                // Block and unblock callbacks let child pages lock the connection controls and tab
                // list during long operations; only FlashingPage gets the disconnect callback.
                var blockUICallback = new Action(() => BlockUI());
                var unblockUICallback = new Action(() => UnblockUI());
                var disconnectCallback = new Action(() => Disconnect(DisconnectReason.ManualDisconnect));

                switch (selectedTab)
                {
                    case EvneRexTab.Info:
                        menuFrame.Navigate(Utilities.Navigate(new InfoPage(_evneRexAPI!)));
                        break;
                    case EvneRexTab.Commands:
                        menuFrame.Navigate(Utilities.Navigate(new CommandsPage(_evneRexAPI!, blockUICallback, unblockUICallback, _debug)));
                        break;
                    case EvneRexTab.Settings:
                        menuFrame.Navigate(Utilities.Navigate(new SettingsPage(_evneRexAPI!, blockUICallback, unblockUICallback)));
                        break;
                    case EvneRexTab.CommandsCH1:
                    case EvneRexTab.CommandsCH2:
                    case EvneRexTab.CommandsCH3:
                    case EvneRexTab.CommandsCH4:
                        // Splitting the tab name on the capital H yields the channel digit, for
                        // example "CommandsCH3" becomes ["CommandsC", "3"], so 3 - 1 gives channel
                        // value 2.
                        var commandsChannel = (ElectronicsChannel)(int.Parse(selectedTab.ToString().Split("H")[1]) - 1);
                        menuFrame.Navigate(Utilities.Navigate(new CommandsPage(_evneRexAPI!, blockUICallback, unblockUICallback, _debug, commandsChannel)));
                        break;

                    case EvneRexTab.SettingsCH1:
                    case EvneRexTab.SettingsCH2:
                    case EvneRexTab.SettingsCH3:
                    case EvneRexTab.SettingsCH4:
                        var settingsChannel = (ElectronicsChannel)(int.Parse(selectedTab.ToString().Split("H")[1]) - 1);
                        menuFrame.Navigate(Utilities.Navigate(new SettingsPage(_evneRexAPI!, blockUICallback, unblockUICallback, settingsChannel)));
                        break;
                    case EvneRexTab.Linearisation:
                        menuFrame.Navigate(Utilities.Navigate(new LinearisationPage(_evneRexAPI!)));
                        break;
                    case EvneRexTab.LinearisationCH1:
                    case EvneRexTab.LinearisationCH2:
                    case EvneRexTab.LinearisationCH3:
                    case EvneRexTab.LinearisationCH4:
                        var linearisationChannel = (ElectronicsChannel)(int.Parse(selectedTab.ToString().Split("H")[1]) - 1);
                        menuFrame.Navigate(Utilities.Navigate(new LinearisationPage(_evneRexAPI!, linearisationChannel)));
                        break;
                    case EvneRexTab.About:
                        // About and Flashing are the only pages built without the API object, so
                        // they open even when no device was ever connected.
                        menuFrame.Navigate(Utilities.Navigate(new AboutPage()));
                        break;
                    case EvneRexTab.Flashing:
                        menuFrame.Navigate(Utilities.Navigate(new FlashingPage(blockUICallback, unblockUICallback, disconnectCallback)));
                        break;
                    case EvneRexTab.Streaming:
                        menuFrame.Navigate(Utilities.Navigate(new StreamingPage(_evneRexAPI!, _channel)));
                        break;
                }
            }
        }
        private void ChangeUIOnConnectionAttempt()
        {
            loadingCanvas.Visibility = Visibility.Visible;
            _loadingAnimation.Resume();
            ConnectionTypeSelector.IsEnabled = false;
            COMPortSelector.IsEnabled = false;
        }
        private void ChangeUIOnConnectionSuccessfull()
        {
            StopLoadingAnimation();

            SetUpTabs();

            // The old Command binding is removed before binding to DisconnectCommand, so the same
            // button switches from connecting to disconnecting.
            BindingOperations.ClearBinding(ConnectButton, Button.CommandProperty);

            var binding = new Binding("DisconnectCommand");
            binding.Source = this;
            ConnectButton.SetBinding(Button.CommandProperty, binding);
            ConnectButton.Content = "Disconnect";
            ConnectionTypeSelector.IsEnabled = false;
            COMPortSelector.IsEnabled = false;
           
            _availableSerialPortsTimer.Stop();

        }
        private void ChangeUIOnConnectionFailed()
        {
            StopLoadingAnimation();
            ConnectionTypeSelector.IsEnabled = true;
            COMPortSelector.IsEnabled = true;
            // Clearing the selection makes CanConnect false; on the next timer tick
            // CheckSerialPorts sees an empty, enabled selector and repopulates the list, selecting
            // the first port again.
            COMPortSelector.SelectedIndex = -1;

            _availableSerialPortsTimer.Start();
        }
        private void ChangeUIOnDisconnect()
        {
            ConnectButton.Content = "Connect";
            ConnectionTypeSelector.IsEnabled = true;
            // Setting -1 raises SelectionChanged, which returns early, so the port list is not
            // rebuilt here.
            ConnectionTypeSelector.SelectedIndex = -1;
            COMPortSelector.SelectedIndex = -1;

            BindingOperations.ClearBinding(ConnectButton, Button.CommandProperty);

            var binding = new Binding("ConnectCommand");
            binding.Source = this;
            ConnectButton.SetBinding(Button.CommandProperty, binding);
            ResetTabsOnDisconnect();

            // The port selector is still disabled from the connected state, so the timer only
            // repopulates when CheckSerialPortsStatic returns true or the user picks a connection
            // type again.
            _availableSerialPortsTimer.Start();

        }
        private void StopLoadingAnimation()
        {
            loadingCanvas.Visibility = Visibility.Hidden;
            // Pausing rather than stopping keeps the storyboard at its position so
            // ChangeUIOnConnectionAttempt can Resume it.
            _loadingAnimation.Pause();
        }
        #endregion

        #region Commands
        /// <summary>
        /// Each call creates a new RelayCommand and stores it, replacing any earlier instance.
        /// </summary>
        public ICommand GetCloseCommand()    // The view asks for this
        {
            SetCloseCommand(new RelayCommand(param => OnClose()));
            return _closeCommand;
        }

        private void SetCloseCommand(ICommand value)
        {
            _closeCommand = value;
        }
        public ICommand ConnectCommand
        {
            get
            {
                if (_connectCommand == null)
                {
                    // The command can execute only while a COM port is selected, as decided by
                    // CanConnect.
                    _connectCommand = new RelayCommand(param => Connect(), param => CanConnect());
                }
                return _connectCommand;
            }
        }
        private bool CanConnect()
        {
            return COMPortSelector.SelectedIndex > -1;
        }

        public ICommand DisconnectCommand
        {
            get
            {
                if (_disconnectCommand == null)
                {
                    _disconnectCommand = new RelayCommand(param => Disconnect(DisconnectReason.ManualDisconnect));
                }
                return _disconnectCommand;
            }
        }
        private void ShowKeepAlivePopup()
        {
            KeepAlivePopup.IsOpen = true;
            // The five-second DispatcherTimer closes the popup on its first tick and stops itself,
            // so the popup is shown once per lost connection.
            _keepAliveTimer.Start();
        }

        private void KeepAliveTimerTick(object sender, EventArgs e)
        {
            KeepAlivePopup.IsOpen = false;
            _keepAliveTimer.Stop();
        }
        private void DisplayConnectionFailedMessageBox()
        {
            Utilities.DisplayErrorMessage("Error during connection attempt - Connection could not be established", "Connection Error");
        }
        /// <summary>
        /// Runs synchronously on the calling thread, unlike Disconnect; the IsValid check comes
        /// first in each condition so the API is never touched when it is null.
        /// </summary>
        private void OnClose()
        { 
            var result = EvneRexAPI_ErrorHandler.Check(new[] { _evneRexAPI != null }, new[] { API_Error.OBJECT_NULL });
            // Disconnect is used when the link is up or the port is open; then a port still open
            // is closed.
            if (result.IsValid && (_connected || _evneRexAPI.IsPortOpen()))
            {
                _evneRexAPI.Disconnect(out _);
            }
            // Checked again after Disconnect so a port left open is still closed before the
            // program ends.
            if (result.IsValid && _evneRexAPI.IsPortOpen())
            {
                _evneRexAPI.ClosePort(DisconnectReason.ManualDisconnect, out _);
            }

           LoggerService.LogMessage(LogLevel.Information, "Hardware was disconnecte and port was closed. Terminating program");
        }
        #endregion

        #region Helper Functions
        private void NavigateToLandingPage()
        {
                LandingPage landingPage = new LandingPage();
                menuFrame.Navigate(landingPage);
        }
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so UI state is read and the
        /// list repopulated through Dispatcher.Invoke.
        /// </summary>
        public void CheckSerialPorts(object sender, ElapsedEventArgs e)
        {
            // Repopulates when the static check returns true, or when nothing is selected while
            // the selector is enabled, for example after a failed connect.
            if (Utilities.CheckSerialPortsStatic()
                || Dispatcher.Invoke(() => (COMPortSelector.SelectedIndex < 0) && COMPortSelector.IsEnabled))
            {
                Dispatcher.Invoke(() => PopulateCOMPortComboBox());
            }
        }
        /// <summary>
        /// Clearing DeviceTabs removes device navigation while a child page runs a blocking
        /// operation; UnblockUI rebuilds the tabs.
        /// </summary>
        public void BlockUI()
        {
            ConnectionTypeSelector.IsEnabled = false;
            ConnectButton.IsEnabled = false;
            DeviceTabs.Clear();

        }

        public void UnblockUI()
        {
            // The type selector is re-enabled only while disconnected, matching the state
            // ChangeUIOnConnectionSuccessfull leaves it in.
            if (!_connected)
            {
                ConnectionTypeSelector.IsEnabled = true;
            }
            ConnectButton.IsEnabled = true;
            SetUpTabs();
        }
        /// <summary>
        /// Records the current tab, rebuilds the list and restores the selection; Landing is the
        /// fallback when nothing was selected.
        /// </summary>
        public void SetUpTabs()
        {
            EvneRexTab previousTab = EvneRexTab.Landing;
            if (tabMenu.SelectedIndex > -1)
            {
                previousTab = (EvneRexTab)tabMenu.SelectedItem;
            }


            DeviceTabs.Clear();

            if (_connected || _debug)
            {
                // all hardware related stuff
                DeviceTabs.Add(EvneRexTab.Info);

                // When the debug flag is set and there is no connection, this still needs an API
                // instance. Before the first connect _evneRexAPI is null.
                int numberOfChannels = _evneRexAPI.GetNumberOfChannels();


                if (numberOfChannels > 1)
                {
                    // Takes enum values in declaration order after the first five, three per
                    // channel; for two channels that is 6 values, for four channels 12.
                    var multiChannelTabs = Enum.GetValues<EvneRexTab>().Skip(5).Take(numberOfChannels * 3).ToList();
                    foreach (var tab in multiChannelTabs)
                    {
                        DeviceTabs.Add(tab);
                    }
                }
                else
                {
                    DeviceTabs.Add(EvneRexTab.Settings);
                    DeviceTabs.Add(EvneRexTab.Commands);
                    if(_inHouse)
                        DeviceTabs.Add(EvneRexTab.Linearisation);
                }

            }
            // Streaming is added in debug mode, or when an API exists, reports it can stream and
            // the in-house flag is set, independent of the connection check above.
            if (_debug || (_evneRexAPI != null && _evneRexAPI.CanStream() && _inHouse == true))
            {
                DeviceTabs.Add(EvneRexTab.Streaming);
            }

            tabMenu.SelectedItem = previousTab;
        }

        /// <summary>
        /// Keeps FlashingPage and AboutPage on screen after a disconnect since neither needs the
        /// device; any other page is replaced by the landing page.
        /// </summary>
        private void ResetTabsOnDisconnect()
        {
            EvneRexTab previousTab = EvneRexTab.Landing;
            if (tabMenu.SelectedIndex > -1)
            {
                previousTab = (EvneRexTab)tabMenu.SelectedItem;
            }
            DeviceTabs.Clear();

            // if we are still on a page when disconnecting, render landing page if it was not the flashing page
            Page currPage = (Page)menuFrame.Content;
            if(currPage != null && currPage.GetType() != typeof(FlashingPage) && currPage.GetType() != typeof(AboutPage))
            {
                NavigateToLandingPage();

                tabMenu.SelectedItem = previousTab;
            } else
            {
                tabMenu.SelectedItem = previousTab;
            }

        }
        /// <summary>
        /// Only creates and configures the timers; the port timer is started by the selection
        /// handler, and the keep-alive timer by ShowKeepAlivePopup.
        /// </summary>
        private void SetUpTimers()
        {
            _keepAliveTimer = new DispatcherTimer();
            _keepAliveTimer.Interval = TimeSpan.FromSeconds(5);
            _keepAliveTimer.Tick += KeepAliveTimerTick;

            // Polls every 1000 ms and repeats until stopped by Connect or a successful connection.
            _availableSerialPortsTimer = new Timer(1000);
            _availableSerialPortsTimer.AutoReset = true;
        }
        #endregion

    }
}
