/*
 * Streams values from a device and plots one chosen field live, optionally logging every field to
 * a CSV file. The field list and byte layout come from the API's streaming dictionary, loaded at
 * construction. StartStreaming starts the device and a plot reader on the visualization channel,
 * then awaits ReadStream, which decodes raw packets from the shared channel, forwards the selected
 * field to the plot and writes log rows. Both the Stop button and the API's stopped event cancel
 * streamingCTS; the cancellation ends ReadStream, after which StartStreaming restores the controls
 * and drains leftover packets.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;

using TalleZa;

using System.IO;
using System.Windows.Threading;
using System.Threading.Channels;

namespace aldaRio {
    public partial class StreamingPage : Page {

        #region Fields

        private EvneRexAPI _evneRexAPI;

        /// <summary>
        /// Raw packets arrive on this channel from the caller that passed it in; this page only
        /// reads it and drains it after a run.
        /// </summary>
        private Channel<Packet> _channel;
        private Channel<StreamingDataPacket> _visualizationChannel;
        private Channel<StreamingDataPacket[]> _loggingChannel;

        private CancellationTokenSource? streamingCTS;
        private string _currentlyStreamedValue = string.Empty;
        /// <summary>
        /// Maps each field name to a template packet carrying its type; the key order is also the
        /// order of the fields' bytes in each raw packet, which ReadStream relies on for offsets.
        /// </summary>
        private Dictionary<string, StreamingDataPacket> streamingInfoBlock;

        string[] streamableValues;
        float currentValue;


        private DataPlottingViewModel LivePlottingViewModel { get; set; }

        private ICommand _startStreamCommand { get; set; }
        private ICommand _stopStreamCommand { get; set; }
        private ICommand _loadFirmwareCommand { get; set; }

        #endregion

        #region Events
        /// <summary>
        /// Handed to the API in StartStreaming and wired to StopStreamingEvent in the constructor.
        /// </summary>
        private event EventHandler _streamingStopped;
        #endregion

        #region Constructors

        public StreamingPage(EvneRexAPI evnerexAPI, Channel<Packet> channel) {
            InitializeComponent();

            _evneRexAPI = evnerexAPI;
            _channel = channel;

            LivePlottingViewModel = new DataPlottingViewModel();
            this.DataContext = LivePlottingViewModel;

            _streamingStopped += StopStreamingEvent;

            // Capacity 11 with DropOldest means that if the plot reader falls behind, older
            // samples are discarded and the newest are kept.
            _visualizationChannel = Channel.CreateBounded<StreamingDataPacket>(new BoundedChannelOptions(11) { SingleWriter = true, FullMode = BoundedChannelFullMode.DropOldest });
            _loggingChannel = Channel.CreateBounded<StreamingDataPacket[]>(new BoundedChannelOptions(100000) { SingleWriter = true, FullMode = BoundedChannelFullMode.DropOldest });

            SetUpButtonBindings();
            SetupStreamingFormat();

            SetRadioButtonListeners();
            StopStreamButton.IsEnabled = false;
        }

        #endregion

        #region Streaming

        /// <summary>
        /// Fills the combo box with the dictionary keys and selects the first one, remembering it
        /// so PlotData can later tell whether the user picked a different field.
        /// </summary>
        private void SetupStreamingFormat() {
            API_Error error;

            streamingInfoBlock = _evneRexAPI.GetStreamingDictionary(out error);
            streamableValues = streamingInfoBlock.Keys.ToArray();

            streamableValuesComboBox.ItemsSource = streamableValues;
            streamableValuesComboBox.SelectedIndex = 0;

            _currentlyStreamedValue = (string)streamableValuesComboBox.SelectedItem;
        }

        /// <summary>
        /// The plot reader is started and the controls are locked before the device is asked to
        /// stream, so no sample sent to the visualization channel is missed.
        /// </summary>
        public async Task StartStreaming() {
            LivePlottingViewModel.ClearSeries();
            PlotData();

            ChangeUIForStreaming(true);

            if (_evneRexAPI.StartStreaming(_streamingStopped, out API_Error error)) {
                // Position of the chosen field in streamableValues, which is also its position in
                // the decode loop of ReadStream.
                var index = Array.IndexOf(streamableValues, (streamableValuesComboBox.SelectedItem));
                streamingCTS = new CancellationTokenSource();

                try {
                    var task1 = ReadStream(index, streamingCTS.Token);

                    await task1;
                }
                catch (OperationCanceledException) when (streamingCTS.Token.IsCancellationRequested) { 

                    // Only a cancellation from this run's own token lands here; the logging
                    // channel is completed and replaced, so the next run starts with a fresh one.
                    _loggingChannel.Writer.Complete();

                    _loggingChannel = Channel.CreateBounded<StreamingDataPacket[]>(new BoundedChannelOptions(100000) { SingleWriter = true, FullMode = BoundedChannelFullMode.DropOldest });
                }
                catch (Exception ex) {
                    System.Diagnostics.Trace.WriteLine(ex.Message);
                }
                finally {
                    ChangeUIForStreaming(false);

                    System.Diagnostics.Trace.WriteLine($"Channel still contains {_channel.Reader.Count} elements");

                    // Discards packets that arrived after reading stopped, so the next run does
                    // not begin with stale data.
                    while (_channel.Reader.TryRead(out _)) {}

                    System.Diagnostics.Trace.WriteLine($"Channel was emptied");
                }
            }

            else {
                LoggerService.LogError(EvneRexAPI_ErrorHandler.GetDescription(error));
                // Nothing streams, so the plot reader stops and the controls come back.
                LivePlottingViewModel.IsReading = false;
                ChangeUIForStreaming(false);
            }
        }

        /// <summary>
        /// Requires a prior StartStreaming, since streamingCTS is created there; cancelling it ends
        /// ReadStream, and StartStreaming's finally block then restores the controls.
        /// </summary>
        public void StopStreaming() {
            LivePlottingViewModel.IsReading = false;
            LivePlottingViewModel.Series[0].IsHoverable = true;
            streamingCTS!.Cancel();
            _evneRexAPI.StopStreaming();

            samplingRateNumericTextBox.IsEnabled = true;
        }

        /// <summary>
        /// Runs when the API raises the stopped event; unlike StopStreaming it does not call the
        /// API, and the controls come back through ChangeUIForStreaming in StartStreaming's finally
        /// block.
        /// </summary>
        private void StopStreamingEvent(object sender, EventArgs e) {
            LivePlottingViewModel.IsReading = false;
            streamingCTS!.Cancel();
        }

        /// <summary>
        /// The timestamp offset is the sum of the sizes of all fields listed before "timestamp"; if
        /// there is no such key, IndexOf returns -1, the loop does not run and the offset stays 0.
        /// </summary>
        private async Task ReadStream(int index, CancellationToken ct) {
            int timeStampListIndex = streamingInfoBlock.Keys.ToList().IndexOf("timestamp");
            int timeStampIndex = 0;
            for(int i = 0; i < timeStampListIndex; i++) {
                var temp = streamingInfoBlock.Values.ToArray()[i];

                timeStampIndex += StreamingDataPacket.GetPrimitiveSize(temp.t);
            }

            // The checkbox and path are read once here on the UI thread, so changes made during
            // the run do not apply; the file is created only when logging is checked and the
            // folder exists, and its header lists the field names separated by ';'.
            var loggingCheck = logToFileCheckBox.IsChecked;
            var location = FileLocationTextBox.Text;

            StreamWriter sw = null;
            if (loggingCheck != null && (bool) loggingCheck) {
                if (Directory.Exists(Path.GetDirectoryName(location))) {

                    sw = new StreamWriter(location);
                    sw.WriteLine(string.Join(';', streamableValues));
                }
            }

            _channel.Reader.ReadAllAsync(ct);

            StreamingDataPacket[] streamPacket = new StreamingDataPacket[streamableValues.Length];
            // Stopping cancels the loop with an exception; this using declaration still closes the
            // log file then.
            using var logFile = sw;
            // Each raw packet becomes one row, and the loop ends with an
            // OperationCanceledException when the token is cancelled.
            await foreach (var p in _channel.Reader.ReadAllAsync(ct)) {
                ct.ThrowIfCancellationRequested();

                long start = DateTime.Now.Ticks;

                int byteCounter = 0;
                // byteCounter advances by each field's size, so fields [float, bool, uint] are
                // read at offsets 0, 4 and 5.
                for (int i = 0; i < streamableValues.Length; i++) {
                    ct.ThrowIfCancellationRequested();

                    StreamingDataPacket temp = streamingInfoBlock[streamableValues[i]];

                    double timeStamp = BitConverter.ToUInt32(p.content, timeStampIndex);

                    switch (temp.t) {
                        case var _ when temp.t == typeof(float):
                            currentValue = BitConverter.ToSingle(p.content, byteCounter);
                            byteCounter += 4;
                            break;
                        case var _ when temp.t == typeof(uint):
                            currentValue = BitConverter.ToUInt32(p.content, byteCounter);
                            byteCounter += 4;
                            break;
                        case var _ when temp.t == typeof(int):
                            currentValue = BitConverter.ToInt32(p.content, byteCounter);
                            byteCounter += 4;
                            break;
                        case var _ when temp.t == typeof(bool):
                            // Converts the bool to 1 or 0 so it can be plotted and logged as a
                            // number.
                            currentValue = Convert.ToSingle(BitConverter.ToBoolean(p.content, byteCounter));
                            byteCounter += 1;
                            break;
                    }

                    temp.value = currentValue;
                    streamPacket[i] = temp;

                    // Only the selected field updates the text block and feeds the plot;
                    // Dispatcher.Invoke is needed because after the await this loop may run off
                    // the UI thread.
                    if (i == index) {
                        Dispatcher.Invoke(() => {
                            currentValueTextBlock.Text = currentValue.ToString();
                        });

                        temp.deltatime = (uint)timeStamp;
                        _visualizationChannel.Writer.TryWrite(temp);
                    }
                }

                // Written after all fields are decoded, so each row holds one full packet in
                // header order.
                if (loggingCheck != null && (bool) loggingCheck) {
                    LogStreamingPacketsToFile(sw, streamPacket);
                }
            }

            sw.Close();
            sw.Dispose();
        }

        #endregion

        #region ButtonBindings

        /// <summary>
        /// Created on first use; the Task returned by StartStreaming is not awaited by the command.
        /// </summary>
        public ICommand StartStreamCommand {
            get {
                if (_startStreamCommand == null) {
                    _startStreamCommand = new RelayCommand((param) => this.StartStreaming());
                }

                return _startStreamCommand;
            }
        }
        public ICommand StopStreamCommand {
            get {
                if (_stopStreamCommand == null) {
                    _stopStreamCommand = new RelayCommand((param) => this.StopStreaming());
                }
                return _stopStreamCommand;
            }
        }

        public ICommand ChooseFileLocationCommand {
            get {
                if (_loadFirmwareCommand == null) {
                    _loadFirmwareCommand = new RelayCommand((param) => this.ChooseFileButtonClicked());
                }
                return _loadFirmwareCommand;
            }
        }

        /// <summary>
        /// The binding sources are set to the page explicitly because DataContext is the plotting
        /// view model, which would otherwise be searched for these command properties.
        /// </summary>
        private void SetUpButtonBindings() {
            BindingOperations.ClearBinding(StartStreamButton, Button.CommandProperty);
            var binding = new Binding("StartStreamCommand");
            binding.Source = this;
            StartStreamButton.SetBinding(Button.CommandProperty, binding);

            BindingOperations.ClearBinding(StopStreamButton, Button.CommandProperty);
            var bindingStop = new Binding("StopStreamCommand");
            bindingStop.Source = this;
            StopStreamButton.SetBinding(Button.CommandProperty, bindingStop);

            BindingOperations.ClearBinding(ChooseFileLocationButton, Button.CommandProperty);
            var bindingChooseFile = new Binding("ChooseFileLocationCommand") {
                Source = this
            };
            ChooseFileLocationButton.SetBinding(Button.CommandProperty, bindingChooseFile);
        }
        #endregion

        #region UI

        private void SetRadioButtonListeners() {
            radioButtonAutoscale.Checked += RadioButtonAutoscale_Checked;
            radioButtonFixedscale.Checked += RadioButtonFixedscale_Checked;
        }

        /// <summary>
        /// Fixed scale is unchecked first, so SwitchYAxisScale passes null for both bounds and the
        /// plot autoscales.
        /// </summary>
        private void RadioButtonAutoscale_Checked(object sender, RoutedEventArgs e) {
            radioButtonFixedscale.IsChecked = false;
            textBoxMinValue.IsEnabled = textBoxMaxValue.IsEnabled = true;

            SwitchYAxisScale();
        }

        /// <summary>
        /// If the bounds are rejected, the radio buttons fall back to autoscale.
        /// </summary>
        private void RadioButtonFixedscale_Checked(object sender, RoutedEventArgs e) {
            if (SwitchYAxisScale()) {
                radioButtonAutoscale.IsChecked = textBoxMinValue.IsEnabled = textBoxMaxValue.IsEnabled = false;
            }

            else {
                radioButtonFixedscale.IsChecked = false;
                radioButtonAutoscale.IsChecked = true;
            }
        }

        /// <summary>
        /// Applies the currently selected Y-Axis scale mode to the plot
        /// </summary>
        /// <returns>true, if the the values are entered correctly; false, if the values entered are not correct</returns>
        private bool SwitchYAxisScale() {
            // A bound stays null unless fixed scale is checked and its text parses; min "5" with
            // max "abc" gives max null and is accepted, while min "5" with max "2" is rejected.
            double? min = (radioButtonFixedscale.IsChecked.Value && double.TryParse(textBoxMinValue.Text, out var val)) ? val : null;
            double? max = (radioButtonFixedscale.IsChecked.Value && double.TryParse(textBoxMaxValue.Text, out val)) ? val : null;

            if (min > max && (min is not null && max is not null)) {
                return false;
            }

            else {
                LivePlottingViewModel.SwitchYAxisScale(min, max);
                return true;
            }
        }
        #endregion


        /// <summary>
        /// A new view model is created when the selected field changed, so the old field's series
        /// is not mixed with the new one; the reader then runs on the thread pool.
        /// </summary>
        private void PlotData() {
            if (_currentlyStreamedValue != (string)streamableValuesComboBox.SelectedItem) {
                LivePlottingViewModel = new DataPlottingViewModel();
                this.DataContext = LivePlottingViewModel;
                _currentlyStreamedValue = (string)streamableValuesComboBox.SelectedItem;
            }

            LivePlottingViewModel.IsReading = true;
            Task.Run(() => LivePlottingViewModel.ReadData(_visualizationChannel.Reader));
        }

        #region ModifyPlot

        /// <summary>
        /// true locks the setup controls and enables Stop; false reverses that.
        /// </summary>
        private void ChangeUIForStreaming(bool value) {
            StartStreamButton.IsEnabled = !value;
            StopStreamButton.IsEnabled = value;

            logToFileCheckBox.IsEnabled = !value;
            FileLocationTextBox.IsEnabled = !value;
            streamableValuesComboBox.IsEnabled = !value;
            ChooseFileLocationButton.IsEnabled = !value;

            LivePlottingViewModel.Series[0].IsHoverable = !value;
            samplingRateNumericTextBox.IsEnabled = !value;
        }

        /// <summary>
        /// Text that does not parse is cleared instead of being applied.
        /// </summary>
        private void XAxisScaleNumericTextBox_LostFocus(object sender, RoutedEventArgs e) {
            if (sender is NumericTextBox tb) {
                if (double.TryParse(tb.Text, out var val)) {
                    LivePlottingViewModel.SwitchXAxisScale(val);
                }

                else {
                    ((TextBox) sender).Text = "";
                }
            }
        }
        private void LineThicknessNumericTextBox_LostFocus(object sender, RoutedEventArgs e) {
            if (sender is NumericTextBox tb) {
                if (double.TryParse(tb.Text, out var val)) {
                    // The value is truncated, so 2.7 becomes thickness 2.
                    LivePlottingViewModel.LineThickness = (int) val;
                }

                else {
                    ((TextBox) sender).Text = "";
                }
            }
        }

        private void SamplingRateNumericTextBox_LostFocus(object sender, RoutedEventArgs e) {
            if (sender is NumericTextBox tb) {
                // MaxLimit is negated, which treats the X-axis window as a negative value. The
                // rate multiplied by that window must stay under 100000. For example, rate 1000
                // with MaxLimit -50 gives 50000, which is accepted. The time axis has no fixed
                // MaxLimit (null), which counts as 0, so any number passes.
                if (double.TryParse(tb.Text, out var val) && val * ((LivePlottingViewModel.XAxes[0].MaxLimit ?? 0) * -1) < 100000) {
                    _evneRexAPI.SetStreamingSmaplingRate((int) val);

                    // After the rate changes, a new view model replaces the old one, dropping
                    // samples plotted at the previous rate.
                    LivePlottingViewModel = new DataPlottingViewModel();
                    this.DataContext = LivePlottingViewModel;
                    _currentlyStreamedValue = (string)streamableValuesComboBox.SelectedItem;
                }

                else {
                    ((TextBox) sender).Text = "";
                }
            }
        }
        #endregion

        #region Logging
        /// <summary>
        /// Does nothing without an open writer; each row is flushed at once, so the file stays
        /// current even if the run ends abruptly.
        /// </summary>
        private void LogStreamingPacketsToFile(StreamWriter sw, StreamingDataPacket[] item) {
            if (sw == null)
                return;

            var packetData = string.Join(";", item.Select(s => s.value));

            sw.WriteLine(packetData);
            sw.Flush();
        }

        private void ChooseFileButtonClicked() {
            // The default name is built from the current time with '/' and ':' replaced, since
            // those characters are not allowed in file names.
            var dialog = new SaveFileDialog {
                FileName = "Log " + DateTime.Now.ToString().Replace('/', '_').Replace(':', '_'),
                DefaultExt = ".csv",
                Filter = "CSV files (.csv)|*.csv"
            };

            if (dialog.ShowDialog() == true) {
                FileLocationTextBox.Text = dialog.FileName;
                // The logging checkbox is enabled only once a path has been chosen.
                logToFileCheckBox.IsEnabled = true;
            }
        }
        #endregion
    }

}
