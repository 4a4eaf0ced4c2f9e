/*
 * Lets the user pick a connection method and COM port, connects to the device through EvneRexAPI,
 * and loads per-feature pages into a frame from a tab menu. While disconnected, a one-second timer
 * polls the serial ports and refills the port list. Connect and Disconnect run the blocking API
 * call on a worker thread and then update the UI on the dispatcher. The same button is rebound
 * between ConnectCommand and DisconnectCommand as the state changes. _connected and _debug decide
 * which tabs SetUpTabs offers, and a ConnectionDead event from the API leads through Disconnect to
 * a popup that closes after five seconds.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

using CommunityToolkit.Diagnostics;

using TalleZa;

using Microsoft.Extensions.Logging;

using EvneRexError = TalleZa.API_Error;
using LoggerService = TalleZa.LoggerService;
using Timer = System.Timers.Timer;

namespace aldaRio {
    public partial class ConnectionTypeSelectorPage : Page {
        /// <summary>
        /// When true, the Flashing tab is added wherever the tab list is rebuilt, and SetUpTabs
        /// also adds Linearisation.
        /// </summary>
        private readonly bool _inHouse;
        /// <summary>
        /// _connected is written inside Task.Run lambdas and read on the UI thread; _debug follows
        /// the debug switch and makes SetUpTabs show the device tabs without a connection.
        /// </summary>
        private bool _connected, _debug;

        /// <summary>
        /// Replaced on every Connect and on each debug switch-on; each tab page receives the
        /// instance that is current when the page is built.
        /// </summary>
        private EvneRexAPI? _evneRexAPI;
        private readonly Storyboard _loadingAnimation;
        private DispatcherTimer? _keepAliveTimer;

        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so CheckSerialPorts
        /// reaches controls only through Dispatcher.Invoke.
        /// </summary>
        private Timer? _availableSerialPortsTimer;

        public string[] AvailableConnectionMethods { get; set; } = new string[] {
            "USB"
        };

        /// <summary>
        /// Bound list of port display names, filled only by PopulateCOMPortComboBox.
        /// </summary>
        public ObservableCollection<string> AvailableCOMPorts { get; set; } = new();

        /// <summary>
        /// Items are EvneRexTab values; NavigateToTab turns the selected item's string back into
        /// the enum, and ResetTabsOnDisconnect casts it directly.
        /// </summary>
        public ObservableCollection<EvneRexTab> Tabs { get; set; }

        /// <summary>
        /// Backing storage for the commands that the public properties further down create on first
        /// use.
        /// </summary>
        private ICommand? _connectCommand {
            get;
            set;
        }

        private ICommand? _disconnectCommand {
            get;
            set;
        }

        private ICommand? _startReadCommand {
            get;
            set;
        }

        private ICommand? _stopReadCommand {
            get;
            set;
        }

        private ICommand? _closeCommand {
            get;
            set;
        }

        /// <summary>
        /// Order matters here: SetUpTimers must run before SelectedIndex is set at the end, because
        /// that selection raises SelectionChanged, which uses the serial-port timer.
        /// </summary>
        public ConnectionTypeSelectorPage() {
            InitializeComponent();

            DataContext = this;

            // The returned flag is discarded here; CheckSerialPorts later uses the same call's
            // result to decide whether to refill the list.
            _=Utilities.CheckSerialPortsStatic();

            _loadingAnimation = (Storyboard)Resources["LoadingAnimation"];

            loadingCanvas.Visibility = Visibility.Hidden;

            // A storyboard has to be begun before Pause and Resume affect it, so it is started and
            // paused at once, and later phases only toggle it.
            _loadingAnimation.Begin();

            _loadingAnimation.Pause();

            SetUpTimers();

            Tabs = new ObservableCollection<EvneRexTab>();

            // Before any connection only the About tab is offered.
            Tabs.Add(EvneRexTab.About);

            LoggerService.LogMessage(LogLevel.Information, "Release mode");

            if(_debug) {
                _evneRexAPI = new EvneRexAPI("COM5", 8, _debug);
                _evneRexAPI.DebugConnect(out EvneRexError error);

                if(error == EvneRexError.NO_ERROR) {
                    SetUpTabs();
                } else {
                    Utilities.DisplayErrorMessage(error);
                }
            }

            if(_inHouse) {
                Tabs.Add(EvneRexTab.Flashing);
            }

            NavigateToLandingPage();

            // Selecting the first method ("USB") raises SelectionChanged, which fills the port
            // list and starts polling.
            ConnectionTypeSelector.SelectedIndex = 0;

        }

        async private void Connect() {

            EvneRexError error = EvneRexError.NO_ERROR;

            // ConnectCommand can only execute when a port is selected, so SelectedItem is set
            // here; ParsePort turns the display name into the port argument.
            string port = Utilities.ParsePort(COMPortSelector.SelectedItem.ToString());

            _evneRexAPI = new EvneRexAPI(port);

            _evneRexAPI.ConnectionDead += OnConnectionDied;

            ChangeUIOnConnectionAttempt();

            // The worker stops polling so the list is not refilled during the attempt; error is
            // captured by the lambda and read after the await.
            await Task.Run(() => {
                _availableSerialPortsTimer.Stop();

                _connected = _evneRexAPI.Connect(true, out error);
            });

            Dispatcher.Invoke(() => {
                if(_connected) {

                    ChangeUIOnConnectionSuccessfull();
                    LoggerService.LogMessage(LogLevel.Information, "Connected successfully to the hardware");
                } else {

                    ChangeUIOnConnectionFailed();

                    Utilities.DisplayErrorMessage(error);

                    EvneRexError closeError;

                    // On failure the port is closed with ManualDisconnect, and its error is shown
                    // separately from the connect error.
                    _evneRexAPI.ClosePort(DisconnectReason.ManualDisconnect, out closeError);

                    Utilities.DisplayErrorMessage(closeError);

                    DisplayConnectionFailedMessageBox();
                    LoggerService.LogError("Connection to the hardware failed");
                }
            });

        }

        async private void Disconnect(DisconnectReason disconnectReason) {
            EvneRexError error;

            // Runs only when an API object exists and the flag says connected; otherwise nothing
            // happens and error is never shown.
            if(EvneRexAPI_ErrorHandler.Check([_evneRexAPI != null], [EvneRexError.OBJECT_NULL], out error).IsValid && _connected) {

                await Task.Run(() => {
                    // Disconnect returns true on success, so _connected becomes false only if the
                    // device call succeeded.
                    _connected = !_evneRexAPI.Disconnect(out error);
                });

                Dispatcher.Invoke(() => {
                    // A failed manual disconnect only logs, and the UI stays connected; for
                    // ConnectionLost, cleanup goes ahead even if the device call failed.
                    if(_connected && disconnectReason != DisconnectReason.ConnectionLost) {
                        LoggerService.LogError("Disconnect unsuccesfull");
                    } else {
                        // Unsubscribing first keeps a repeated ConnectionDead from this instance
                        // from re-entering Disconnect.
                        _evneRexAPI.ConnectionDead -= OnConnectionDied;
                        _connected = false;

                        Utilities.DisplayErrorMessage(error);

                        _evneRexAPI.ClosePort(disconnectReason, out error);

                        Utilities.DisplayErrorMessage(error);

                        // Cached pages built over the old API instance are dropped, so later
                        // visits build new ones.
                        Utilities.ClearPageCache();

                        ChangeUIOnDisconnect();

                        if(disconnectReason == DisconnectReason.ConnectionLost) {
                            ShowKeepAlivePopup();
                        }
                    }
                }
                );
            }
        }

        private void StartRead() {
            Guard.IsTrue(_connected, nameof(_connected));
        }

        private void StopRead() {
            Guard.IsTrue(_connected, nameof(_connected));
        }

        private void OnClose() {
            EvneRexError error;

            // Skipped when no API object was ever created; the close is then only logged.
            if(EvneRexAPI_ErrorHandler.Check([_evneRexAPI != null], [EvneRexError.OBJECT_NULL]).IsValid) {

                // The device is told first, then a port still open is closed.
                if(_connected || _evneRexAPI.IsPortOpen()) {

                    _evneRexAPI.Disconnect(out error);
                }
                // Port state is read again after Disconnect instead of reusing the check above.
                if(_evneRexAPI.IsPortOpen()) {

                    _evneRexAPI.ClosePort(DisconnectReason.ManualDisconnect, out error);
                }
            }

            LoggerService.LogMessage(LogLevel.Information, "Hardware was disconnecte and port was closed. Terminating program");
        }

        /// <summary>
        /// Disconnect is async void, so this logs as soon as Disconnect reaches its first await,
        /// before its cleanup on the dispatcher has run.
        /// </summary>
        public void OnConnectionDied(object sender, EventArgs e) {

            Disconnect(DisconnectReason.ConnectionLost);

            LoggerService.LogError("Connection died");
        }

        private void ConnectionTypeSelector_SelectionChanged(object sender, SelectionChangedEventArgs e) {

            // ChangeUIOnDisconnect sets the index to -1, which raises this handler with nothing
            // selected.
            if(ConnectionTypeSelector.SelectedIndex == -1) return;

            if(ConnectionTypeSelector.SelectedItem.Equals("USB")) {

                PopulateCOMPortComboBox();

                // Polling starts only once USB is chosen; CheckSerialPorts then decides on each
                // tick whether to refill.
                _availableSerialPortsTimer.Elapsed += CheckSerialPorts;

                _availableSerialPortsTimer.Start();
            } else {

                PortLabel.Content = "LAN is not yet available";

                COMPortSelector.IsEnabled = false;

                AvailableCOMPorts.Clear();
            }
        }

        /// <summary>
        /// Builds the list from scratch: it keeps enabled devices whose display name contains "com"
        /// (case-insensitive) and whose instance id contains the ID pair below, and skips duplicate
        /// names.
        /// </summary>
        async private void PopulateCOMPortComboBox() {
            COMPortSelector.IsEnabled = true;

            PortLabel.Content = "Select the COM port of your EvneRex";

            AvailableCOMPorts.Clear();

            foreach(var device in await Utilities.GetDeviceNames()) {
                // bool.Parse throws unless the property's string is "True" or "False" in any
                // casing.
                if(bool.Parse(device.Properties["System.Devices.InterfaceEnabled"].ToString()) && device.Properties["System.ItemNameDisplay"].ToString().ToLower().Contains("com")) {
                    string id = device.Properties["System.Devices.DeviceInstanceId"].ToString();

                    string name = (string)device.Properties["System.ItemNameDisplay"];

                    if(id.Contains("VID_0483&PID_A4C7") && !AvailableCOMPorts.Contains(name)) {
                        AvailableCOMPorts.Add(name);
                    }
                }
            }

            // Preselecting the first port makes CanConnect true and stops CheckSerialPorts' second
            // condition from refilling on every tick.
            if(AvailableCOMPorts.Count > 0) {
                COMPortSelector.Focus();
                COMPortSelector.SelectedIndex = 0;

                ConnectionTypeSelector.SelectedIndex = 0;
            }else {
                // With no matching port the selector is disabled, so only a true result from
                // CheckSerialPortsStatic triggers the next refill.
                COMPortSelector.IsEnabled=false;
            }
        }

        public void NavigateToTab(object sender, MouseButtonEventArgs e) {

            if(tabMenu.SelectedIndex < 0) return;

            // Each list item is a EvneRexTab, so its ToString parses back to the enum. Every visit
            // builds a fresh page over the current _evneRexAPI.
            if(Enum.TryParse(tabMenu.SelectedItem.ToString(), out EvneRexTab tab)) {
                // Child pages get these callbacks to lock the connection controls and tab list
                // while they work; only FlashingPage also receives a manual disconnect.
                Action blockUI = () => {
                    BlockUI();
                };

                Action unblockUI = () => {
                    UnblockUI();
                };

                Action disconnect = () => {
                    Disconnect(DisconnectReason.ManualDisconnect);
                };

                switch(tab) {
                case EvneRexTab.Info:
                    menuFrame.Navigate(Utilities.Navigate(new InfoPage(_evneRexAPI)));
                    break;

                case EvneRexTab.Commands:
                    menuFrame.Navigate(Utilities.Navigate(new CommandsPage(_evneRexAPI, blockUI, unblockUI, _debug)));
                    break;

                case EvneRexTab.Settings:
                    menuFrame.Navigate(Utilities.Navigate(new SettingsPage(_evneRexAPI, blockUI, unblockUI)));
                    break;

                case EvneRexTab.Linearisation:
                    menuFrame.Navigate(Utilities.Navigate(new LinearisationPage(_evneRexAPI)));
                    break;

                case EvneRexTab.About:
                    menuFrame.Navigate(Utilities.Navigate(new AboutPage()));
                    break;

                case EvneRexTab.Flashing:
                    menuFrame.Navigate(Utilities.Navigate(new FlashingPage(blockUI, unblockUI, disconnect)));
                    break;
                }
            }
        }

        /// <summary>
        /// Shows the loading animation and locks both selectors until the success or failure
        /// handler runs.
        /// </summary>
        private void ChangeUIOnConnectionAttempt() {
            loadingCanvas.Visibility = Visibility.Visible;
            _loadingAnimation.Resume();
            ConnectionTypeSelector.IsEnabled = false;
            COMPortSelector.IsEnabled = false;
        }

        private void ChangeUIOnConnectionSuccessfull() {

            StopLoadingAnimation(); SetUpTabs();

            // The same button now runs DisconnectCommand; ChangeUIOnDisconnect swaps it back to
            // ConnectCommand.
            BindingOperations.ClearBinding(ConnectButton, ButtonBase.CommandProperty);

            Binding binding = new Binding("DisconnectCommand");

            binding.Source = this;

            ConnectButton.SetBinding(ButtonBase.CommandProperty, binding);

            ConnectButton.Content = "Disconnect";

            ConnectionTypeSelector.IsEnabled = false;

            COMPortSelector.IsEnabled = false;

            // Stopped here as well as inside Connect's worker, so polling stays off while
            // connected.
            _availableSerialPortsTimer.Stop();
        }

        /// <summary>
        /// The port selection is cleared and polling restarts, so on the next tick the condition
        /// "nothing selected and enabled" holds and the list is refilled.
        /// </summary>
        private void ChangeUIOnConnectionFailed() {
            StopLoadingAnimation();

            ConnectionTypeSelector.IsEnabled = true;

            COMPortSelector.IsEnabled = true;

            COMPortSelector.SelectedIndex = -1;

            _availableSerialPortsTimer.Start();
        }

        /// <summary>
        /// Resets the tab label, button text, binding and selections, restores the disconnected tab
        /// set and restarts port polling.
        /// </summary>
        private void ChangeUIOnDisconnect() {
            TabLabel.Content = "";

            ConnectButton.Content = "Connect";

            ConnectionTypeSelector.IsEnabled = true;

            ConnectionTypeSelector.SelectedIndex = -1;

            COMPortSelector.SelectedIndex = -1;

            BindingOperations.ClearBinding(ConnectButton, ButtonBase.CommandProperty);

            Binding binding = new Binding("ConnectCommand");

            binding.Source = this;

            ConnectButton.SetBinding(ButtonBase.CommandProperty, binding);

            ResetTabsOnDisconnect();

            _availableSerialPortsTimer.Start();
        }

        private void StopLoadingAnimation() {
            loadingCanvas.Visibility = Visibility.Hidden;
            _loadingAnimation.Pause();
        }

        /// <summary>
        /// Each call creates a new RelayCommand and replaces the previous one.
        /// </summary>
        public ICommand GetCloseCommand() {
            SetCloseCommand(new RelayCommand((param) => OnClose()));

            return _closeCommand;
        }

        private void SetCloseCommand(ICommand value) {
            _closeCommand = value;
        }

        /// <summary>
        /// Created on first access; CanConnect ties the button's enabled state to a selected port.
        /// </summary>
        public ICommand ConnectCommand => _connectCommand ?? (_connectCommand = new RelayCommand((param) => Connect(), (param) => CanConnect()));

        bool CanConnect() => COMPortSelector.SelectedIndex > -1;

        public ICommand DisconnectCommand => _disconnectCommand ?? (_disconnectCommand = new RelayCommand((param) => Disconnect(DisconnectReason.ManualDisconnect)));

        public ICommand StartReadCommand => _startReadCommand ?? (_startReadCommand = new RelayCommand((param) => StartRead()));

        public ICommand StopReadCommand => _stopReadCommand ?? (_stopReadCommand = new RelayCommand((param) => StopRead()));

        /// <summary>
        /// The popup closes on the keep-alive timer's next tick, five seconds later, as set in
        /// SetUpTimers.
        /// </summary>
        private void ShowKeepAlivePopup() {
            KeepAlivePopup.IsOpen = true;

            _keepAliveTimer.Start();
        }

        private void KeepAliveTimerTick(object? sender, EventArgs e) {
            KeepAlivePopup.IsOpen = false;

            _keepAliveTimer.Stop();
        }

        private void DisplayConnectionFailedMessageBox() {
            Utilities.DisplayErrorMessage("Error during connection attempt - Connection could not be established", "Connection Error");
        }

        private void NavigateToLandingPage() {
            LandingPage landingPage = new LandingPage();
            menuFrame.Navigate(landingPage);
        }

        /// <summary>
        /// Used only to number the trace messages; it is incremented on the timer thread.
        /// </summary>
        private int counter = 0;
        public void CheckSerialPorts(object? sender, ElapsedEventArgs e) {

            Trace.WriteLine("Checking SerialPorts for the " + counter++ + " time");

            // Short-circuit: when the static check returns true, the Invoke is skipped; otherwise
            // the list is refilled only if no port is selected and the selector is enabled, for
            // example right after a failed connect.
            if(Utilities.CheckSerialPortsStatic() || Dispatcher.Invoke(() => COMPortSelector.SelectedIndex < 0 && COMPortSelector.IsEnabled)) {

                Dispatcher.Invoke(() => {
                    PopulateCOMPortComboBox();
                });
            }
        }

        public void BlockUI() {

            ConnectionTypeSelector.IsEnabled = false;

            ConnectButton.IsEnabled = false;

            // Clearing the tabs prevents navigation while a child page has the UI blocked.
            Tabs.Clear();
        }

        public void UnblockUI() {

            if(!_connected) {
                // The method selector stays disabled while connected, matching
                // ChangeUIOnConnectionSuccessfull.
                ConnectionTypeSelector.IsEnabled = true;
            }

            ConnectButton.IsEnabled = true;

            SetUpTabs();
        }

        public void SetUpTabs() {

            TabLabel.Content = "TABS";

            // Rebuilt from empty so repeated calls never duplicate entries; order is Info,
            // Settings, Commands, About, then Linearisation and Flashing.
            Tabs.Clear();

            if(_connected || _debug) {
                Tabs.Add(EvneRexTab.Info);

                Tabs.Add(EvneRexTab.Settings);

                Tabs.Add(EvneRexTab.Commands);
            }

            Tabs.Add(EvneRexTab.About);

            if(_inHouse) {
                Tabs.Add(EvneRexTab.Linearisation);

                Tabs.Add(EvneRexTab.Flashing);
            }
        }

        private void ResetTabsOnDisconnect() {
            // Landing is kept when nothing is selected; otherwise the chosen tab is remembered so
            // it can be selected again after the list is rebuilt.
            EvneRexTab selectedTab = EvneRexTab.Landing;

            if(tabMenu.SelectedIndex > -1) {
                selectedTab = (EvneRexTab)tabMenu.SelectedItem;
            }

            Tabs.Clear();

            Tabs.Add(EvneRexTab.About);

            if(_inHouse) {
                Tabs.Add(EvneRexTab.Flashing);
            }

            var curPage = (Page)menuFrame.Content;

            // About and Flashing pages need no device and stay open; any other page is replaced by
            // the landing page.
            if(curPage != null && curPage.GetType() != typeof(FlashingPage) && curPage.GetType() != typeof(AboutPage)) {
                NavigateToLandingPage();

                tabMenu.SelectedItem = selectedTab;
            } else {
                tabMenu.SelectedItem = selectedTab;
            }
        }

        private void SetUpTimers() {
            _keepAliveTimer = new DispatcherTimer();

            _keepAliveTimer.Interval = TimeSpan.FromSeconds(5);

            _keepAliveTimer.Tick += KeepAliveTimerTick;

            // Fires every 1000 ms because AutoReset is true; its Elapsed handler is attached when
            // USB is selected.
            _availableSerialPortsTimer = new Timer(1_000);

            _availableSerialPortsTimer.AutoReset = true;
        }

        private void DebugSwitch_Checked(object sender, RoutedEventArgs e) {

            _debug = true;

            // A connection already open lets go of its port before it is replaced.
            if(_evneRexAPI != null) {
                _evneRexAPI.ConnectionDead -= OnConnectionDied;
                _evneRexAPI.ClosePort(DisconnectReason.ManualDisconnect, out EvneRexError _);
            }

            // The debug instance uses fixed arguments, and because _debug is true, SetUpTabs shows
            // the device tabs even without _connected.
            _evneRexAPI = new EvneRexAPI("COM5", 8, _debug);

            EvneRexError error;

            _evneRexAPI.DebugConnect(out error);

            SetUpTabs();

            // Clears pages cached over the replaced API instance.
            Utilities.ClearPageCache();
        }

        private void DebugSwitch_Unchecked(object sender, RoutedEventArgs e) {

            _debug = false;

            // Rebuilds the disconnected tab set and always returns to the landing page, whichever
            // page was open.
            Tabs.Clear();

            Tabs.Add(EvneRexTab.About);

            if(_inHouse) {
                Tabs.Add(EvneRexTab.Flashing);
            }

            Utilities.ClearPageCache();

            NavigateToLandingPage();
        }
    }
}
