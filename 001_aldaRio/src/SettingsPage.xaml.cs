using TalleZa;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Windows.Data;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Microsoft.Extensions.Logging;

namespace aldaRio
{
    public partial class SettingsPage : Page, IChannelBasedPage
    {
        public ElectronicsChannel channel { get; set; }
        // The channel's section of the description: "Settings" for Channel1, "Settings__ch" + its name otherwise.
        private string header => "Settings" + (channel == ElectronicsChannel.Channel1 ? "" : "__ch" + channel.ToString());
        private ICommand _updateCommand { get; set; }
        private ICommand _revertCommand { get; set; }
        private ICommand _saveAllToDiskCommand { get; set; }
        private ICommand _loadFromDiskCommand { get; set; }
        private ICommand _saveSelectedToDiskCommand { get; set; }
        private ICommand _selectAllSettingsCommand { get; set; }
        private EvneRexAPI _evneRexAPI;
        private List<Setting> _settings;
        private List<Setting> _initialSettings;
        private List<Setting> _settingsToSave;
        private ObservableCollection<Setting> _settingsObservable = new();
        private DispatcherTimer _timer;
        private bool _firstTime = true;
        private bool _haveSettingsChanged = false;
        private readonly bool _inHouse = false;
        private Action blockUI;
        private Action unblockUI;
        private API_Error error;
        private Storyboard _loadingAnimation;

        public SettingsPage(EvneRexAPI evnerexAPI, Action blockUI, Action unblockUI, ElectronicsChannel channel = ElectronicsChannel.Channel1)
        {
            this.channel = channel;

            LoggerService.LogMessage(LogLevel.Information, "Release mode", false);

            InitializeComponent();
            _evneRexAPI = evnerexAPI;

            // The API state is reset before reading, so the page starts from the last committed
            // settings.
            _evneRexAPI.ResetSettings(out error);
            if (error != API_Error.NO_ERROR) { Utilities.DisplayErrorMessage(error); }

            _settings = _evneRexAPI.GetSettings(out error, header);
            if (error != API_Error.NO_ERROR) { Utilities.DisplayErrorMessage(error); }

            _initialSettings = _evneRexAPI.GetInitialSettingList(out error, header);
            if (error != API_Error.NO_ERROR) { Utilities.DisplayErrorMessage(error); }

            _settingsToSave = new List<Setting>();

            _loadingAnimation = (Storyboard)Resources["LoadingAnimation"];
            loadingCanvas.Visibility = Visibility.Hidden;

            _evneRexAPI.HaveSettingsChangedEvent += new EvneRexAPI.HaveSettingsChangedEventHandler(_evneRexAPI_HaveSettingsChangedEvent);

            SetUpSettingsListView();
            SetUpButtonBindings();

            // When _inHouse is false, file loading and selective saving stay hidden. Only "Save
            // all settings" stays available.
            if (!_inHouse)
            {
                LoadFromDiskButton.Visibility = Visibility.Hidden;
                SelectAllSettingsButton.Visibility = Visibility.Hidden;
                SaveSelectedToDiskButton.Visibility = Visibility.Hidden;
            }

            _timer = new DispatcherTimer();
            // The checkmark or cross mark stays visible for five seconds after a commit.
            _timer.Interval = TimeSpan.FromSeconds(5);

            Loaded += Page_Loaded;

            this.blockUI = blockUI;
            this.unblockUI = unblockUI;
        }


        // This function compared the current settings to the initial settings that 
        // came from the EvneRex on app start up or when the refresh button on the Device
        // page was pressed. Every setting that differs is returned into a list
        private List<int> UpdateSettingsObservable(out API_Error error)
        {
            // The settings are re-read from the device and the bound collection is rebuilt, so any
            // row objects held from before are stale after this call.
            _settings = _evneRexAPI.GetSettings(out error, header);
            List<int> NotEqualSettingList = new();
            _settingsObservable = Utilities.ConvertSettingsListToSettingsObservable(_settings, _inHouse);

            // Check every setting for equality
            for (int i = 0; i < _settingsObservable.Count(); i++)
            {
                // The observable list can contain more rows than _settings, since Array
                // entries are split into sub-rows. The lookup by name maps each row back to its
                // setting, and a sub-row with an empty name falls back to the first setting.
                // Positions in _settings and _initialSettings are assumed to line up.
                int FoundIndex = FindIndex(_settingsObservable[i].Name, _settings);
                Setting actualSetting = _settings[FoundIndex];
                // The returned numbers are row indices into _settingsObservable, not indices into
                // _settings. ShowLoadDialog depends on this when it recolours the rows.
                if (!actualSetting.Values.SequenceEqual(_initialSettings[FoundIndex].Values)) { NotEqualSettingList.Add(i); }
            }

            return NotEqualSettingList;
        }



        // This function updates a specific setting if its value has been changed in the
        // UI. It manages all possible cardinalities of settings and updates the list of 
        // settings and the mirrored _settingsObservable object where its values where changed
        private void UpdateSettings(Setting update, int index)
        {
            // A row with an empty Name is a sub-row of an Array setting. Its Index is the
            // offset from the parent row, so index - update.Index points to the row that holds the
            // parent's name. For example, row 7 with Index 2 resolves through row 5.
            int FoundIndex = update.Name != "" ? FindIndex(update.Name, _settings) : FindIndex(_settingsObservable[index - update.Index].Name, _settings);

            if (_settings[FoundIndex].SettingCardinality == SettingCardinality.Singular)
            {
                if (double.TryParse(_settingsObservable[index].SelectedItem.ToString(), out double resultNum))
                {
                    (_settings[FoundIndex].Values)[0] = resultNum;
                }
                else
                {
                    (_settings[FoundIndex].Values)[0] = _settingsObservable[index].SelectedItem;
                }
            }
            else if (_settings[FoundIndex].SettingCardinality == SettingCardinality.Dropdown)
            {
                // For a Dropdown setting, the chosen item is swapped into slot 0 of the observable's
                // Values array and the old first item moves to the chosen slot. Slot 0 is
                // therefore the active value. For example, with [A, B, C] and C selected, the
                // array becomes [C, B, A].
                var moveIndex = Array.IndexOf(_settingsObservable[index].Values, _settingsObservable[index].SelectedItem);
                (_settingsObservable[index].Values)[moveIndex] = (_settingsObservable[index].Values)[0];
                (_settingsObservable[index].Values)[0] = _settingsObservable[index].SelectedItem;
            }
            else if (_settings[FoundIndex].SettingCardinality == SettingCardinality.Array)
            {
                List<object> valueList = new();
                for(int i = 0; i < _settings[FoundIndex].Values.Length; i++)
                {
                    // The parent row is at index - update.Index, and its i-th value is read from
                    // the row i positions below it. The rows of one Array must therefore stay
                    // contiguous and in the same order as _settings[FoundIndex].Values.
                    if (double.TryParse(_settingsObservable[index - update.Index + i].SelectedItem.ToString(), out double resultNum))
                    {
                        valueList.Add(resultNum);
                    }
                    else
                    {
                        valueList.Add(_settingsObservable[index - update.Index + i].SelectedItem);
                    }
                }

                // The Array setting is replaced as a whole with a new Setting rather than
                // edited in place, in _settingsToSave too when it is ticked for saving. The new
                // SelectedItem is the first value of the list.
                Setting arraySetting = new Setting(_settingsObservable[index - update.Index].Name, valueList.ToArray(), _settings[FoundIndex].Tags, SettingCardinality.Array, valueList[0]);
                int saveIndex = _settingsToSave.IndexOf(_settings[FoundIndex]);
                if (saveIndex > -1) { _settingsToSave[saveIndex] = arraySetting; }
                _settings[FoundIndex] = arraySetting;
            }

            // If a setting has changed, the buttons for the update and revert the settings get enabled,
            // so the user has at least the opportunity to revert the change.
            UpdateButton.IsEnabled = true;
            RevertButton.IsEnabled = true;

            // If the changed setting equals its initial setting, its text color changes back to normal,
            // otherwise the color will switch to yellow telling the user that the initial value
            // has been changed.
            bool isInitialSetting = CheckForInitialSettings(update, index);

            // When a sub-row changes, both the colour reset and the yellow highlight target the
            // parent row, index - update.Index. The second argument of ColorText is passed but not
            // used for colouring.
            if (isInitialSetting)
            {
                if (update.Index > -1) { RecolorRow(index - update.Index); }
                else { RecolorRow(index); }
            }
            else
            {
                if (update.Index > -1) { ColorText(index - update.Index, index); }
                else { ColorText(index, index); }
            }
        }


        // Check if the setting is identical to the initial setting it belongs to
        private bool CheckForInitialSettings(Setting update, int index)
        {
            // Check for equality
            bool isInitialSetting = true;
            // A sub-row (Index of 1 or more) is compared under its parent's name. Index 0 or -1
            // uses the row's own name.
            var uniqueID = update.Index < 1 ? update.Name : _settingsObservable[index - update.Index].Name;

            // Dropdown settings are compared by the item the user selected, not by the stored Values
            // array. This is because the swap above reorders that array without touching
            // _settings.
            if (update.SettingCardinality != SettingCardinality.Dropdown)
            {
                object[] initialValues = _initialSettings[FindIndex(uniqueID, _initialSettings)].Values;
                object[] currentValues = _settings[FindIndex(uniqueID, _settings)].Values;

                for (int i = 0; i < initialValues.Count(); i++)
                {
                    object initialValue = initialValues[i];
                    object currentValue = currentValues[i];
                    
                    // Whether a value is compared as a double is decided only by the type of the
                    // initial value. The current value is then cast to double, so it must already
                    // have been stored as a double by the parsing in UpdateSettings.
                    Type valueType = initialValue.GetType();
                    if (valueType == typeof(double))
                    {
                        isInitialSetting = Utilities.AreDoubleEqual((double)initialValue, (double)currentValue);
                    }
                    else
                    {
                        isInitialSetting = initialValue.Equals(currentValue);
                    }
                    // The first differing element ends the loop, so the result reflects whether
                    // the whole list equals its initial state.
                    if (!isInitialSetting) { break; }
                }

                return isInitialSetting;
            }
            else
            {
                var selectedObject = _initialSettings[FindIndex(uniqueID, _initialSettings)].SelectedItem;
                var updatedValue = update.SelectedItem;

                // Doubles are compared through Utilities.AreDoubleEqual. Any other type is
                // compared by its string form, because a selected item may arrive as a different
                // object than the stored one.
                return selectedObject is double dObj ? Utilities.AreDoubleEqual(dObj, (double)updatedValue) : selectedObject.ToString() == updatedValue.ToString();
            }
        }


        // This function gets called when the commit update button gets pressed.
        // It sends every setting that has been changed to the EvneRex and waits for a positive 
        // status from the EvneRex which tells that the settings have been applied.
        // If so, _initialSettings get assigned the new settings and the colors and buttons are reseted
        public async void CommitUpdate()
        {
            LoggerService.LogMessage(LogLevel.Information, "Committing settings update", false);
            blockUI();
            DisableSettingsTable();
            StartLoadingAnimation();

            // SetUpSettingsListView first stages the settings in the API. SendJson then transmits
            // them on a worker thread so the UI thread keeps running the spinner.
            _evneRexAPI.SetSettings(_settings, out API_Error error, header);

            if (error != API_Error.NO_ERROR) 
            { 
                Utilities.DisplayErrorMessage(error);
                // Nothing is sent; the UI, the table and the spinner are released as after a
                // failed send.
                unblockUI();
                EnableButtons();
                DisplayCrossAnimation();
                SettingsListDataGrid.IsEnabled = true;
                return; 
            }

            bool sent = await Task.Run(() => { return sent = _evneRexAPI.SendJson(out error); });

            Dispatcher.Invoke(() =>
            {
                unblockUI();
                EnableButtons();
                if (sent)
                {
                    LoggerService.LogMessage(LogLevel.Information, "Update commited successfull ", false);
                    // A successful send makes the device's current state the new baseline.
                    // Rebuilding the list afterwards clears every highlight.
                    _initialSettings = _evneRexAPI.GetInitialSettingList(out error, header);
                    SetUpSettingsListView();
                    DisplayCheckmarkAnimation();
                }
                else
                {
                    LoggerService.LogError("Committing update failed", consoleOutput: false);
                    Utilities.DisplayErrorMessage(error);
                    DisplayCrossAnimation();
                }

            });

            // This runs after the dispatcher block, which is already on the UI thread because the
            // await resumes there.
            SettingsListDataGrid.IsEnabled = true;
        }




        // This function reverts all changed settings back to the last committed state.
        // If resetting succeeded, the list of settings gets reloaded from the EvneRex
        public async void RevertChanges()
        {
            DisableSettingsTable();
            bool reset = false;
            // ResetSettings discards the uncommitted changes on the API side. The list is rebuilt
            // only if the reset reports success.
            await Task.Run(() => reset = _evneRexAPI.ResetSettings(out error));

            Dispatcher.Invoke(() =>
            {
                // DisplayErrorMessage is called even when the reset succeeds. It presumably
                // ignores API_Error.NO_ERROR.
                Utilities.DisplayErrorMessage(error);

                if (reset)
                {
                    SetUpSettingsListView();
                    EnableButtons();
                    RecolorAll();
                }

                EnableButtons();
            });

            SettingsListDataGrid.IsEnabled = true;
        }



        private List<int> SetUpSettingsListView()
        {
            // ItemsSource is cleared before the collection is replaced, so the grid drops its old
            // row containers.
            SettingsListDataGrid.ItemsSource = null;
            List<int> NotEqualSettings = UpdateSettingsObservable(out error);
            Utilities.DisplayErrorMessage(error);
            SettingsListDataGrid.ItemsSource = _settingsObservable;
            // The handler is removed before it is added, so a rebuild leaves it attached once.
            SettingsListDataGrid.SelectionChanged -= ComboBox_SelectionChanged;
            SettingsListDataGrid.SelectionChanged += new SelectionChangedEventHandler(ComboBox_SelectionChanged);

            foreach (DataGridColumn column in SettingsListDataGrid.Columns)
            {
                column.CellStyle = (System.Windows.Style)FindResource("SettingsListDataGridCell");

                // Hide the column when this aldaRio is an user setup.
                if (!_inHouse && column.Header != null && column.Header.ToString() == "Select")
                {
                    column.Visibility = Visibility.Hidden;
                }
            }

            return NotEqualSettings;
        }

        private void ModifySettingsToSave(object sender, RoutedEventArgs a)
        {
            bool state = (bool)(((CheckBox)sender).IsChecked);
            // Only checkboxes whose row DataContext is a Setting are handled. The exact-type check
            // also excludes subclasses.
            if(((CheckBox)sender).DataContext.GetType()==typeof(Setting))
            {
                try
                {
                    Setting settingCheckBox = (Setting)(((CheckBox)sender).DataContext);
                    Setting setting = _settings[FindIndex(settingCheckBox.Name, _settings)];

                    // _settingsToSave holds references into _settings. The Contains check prevents
                    // duplicates when the same box is toggled again.
                    if (state && !_settingsToSave.Contains(setting))
                    {
                        _settingsToSave.Add(setting);
                    }

                    else if (_settingsToSave.Contains(setting))
                    {
                        _settingsToSave.Remove(setting);
                    }
                }
                catch(Exception e)
                {
                    LoggerService.LogError(e.Message, consoleOutput: false);
                }
            }
        }

        private void SettingsDataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction == DataGridEditAction.Commit)
            {
                ContentPresenter CPresenter = e.EditingElement as ContentPresenter;
                if (CPresenter != null)
                {
                    Setting settingObservable = (Setting)CPresenter.Content;
                    Setting setting = (Setting)e.Row.Item;

                    DependencyObject Child = VisualTreeHelper.GetChild(CPresenter, 0);

                    if (Child is TextBox)
                    {
                        // A comma decimal separator is accepted and normalised to a dot before
                        // validation and storage.
                        if (Utilities.VerifyInputType(setting, ((TextBox)Child).Text.Replace(',', '.')))
                        {
                            // This compares the raw text, so an edit that differs only by comma
                            // versus dot still counts as a change.
                            if (settingObservable.SelectedItem.ToString() != ((TextBox)Child).Text)
                            {
                                settingObservable.SelectedItem = ((TextBox)Child).Text.Replace(',', '.');

                                UpdateSettings(settingObservable, e.Row.GetIndex());
                                ((TextBox)Child).Text = ((TextBox)Child).Text.Replace(',', '.');
                            }
                        }
                        else
                        {
                            ((TextBox)Child).Text = settingObservable.SelectedItem.ToString();
                            // For invalid input, the text box and the cell are restored to the
                            // row's previous value.
                            CPresenter.Content = setting.SelectedItem.ToString();
                        }
                    }
                }
            }
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        { 
            if (((DataGrid)sender).CurrentCell.Item.GetType() == typeof(Setting))
            {
                try
                {
                    Setting setting = (Setting)((DataGrid)sender).CurrentCell.Item;
                    // The event bubbles up from the ComboBox in the cell and from the grid's own
                    // row selection. A value change is acted on only when both a removed item and
                    // an added item are present and the row still shows the removed one.
                    if (e.RemovedItems.Count > 0 && e.AddedItems.Count > 0)
                    {
                        object selectedBefore = e.RemovedItems[0];
                        object selectedAfter = e.AddedItems[0];
                        if (selectedBefore != selectedAfter)
                        {
                            if (setting.SelectedItem == selectedBefore)
                            {
                                setting.SelectedItem = selectedAfter;

                                int dataGridIndex = -1;
                                // The search keeps the last row that matches the name, not the
                                // first.
                                for (int i = 0; i < _settingsObservable.Count; i++)
                                {
                                    if (_settingsObservable[i].Name == setting.Name)
                                    {
                                        dataGridIndex = i;
                                    }
                                }

                                UpdateSettings(setting, dataGridIndex);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    LoggerService.LogError(exception.Message, consoleOutput: false);
                }
            }
        }

        public ICommand UpdateCommand
        {
            get
            {
                if (_updateCommand == null)
                {
                    var command = new RelayCommand(param => this.CommitUpdate());
                    ICommand ButtonCommand = command;
                    _updateCommand = command;
                }
                return _updateCommand;
            }
        }
        public ICommand RevertCommand
        {
            get
            {
                if (_revertCommand == null)
                {
                    var command = new RelayCommand(param => this.RevertChanges());
                    ICommand ButtonCommand = command;
                    _revertCommand = command;
                }
                return _revertCommand;
            }
        }

        public ICommand SaveAllToDiskCommand
        {
            get
            {
                if (_saveAllToDiskCommand == null)
                {
                    var command = new RelayCommand(param => this.SaveAllSettings());
                    ICommand ButtonCommand = command;
                    _saveAllToDiskCommand = command;
                }
                return _saveAllToDiskCommand;
            }
        }

        public ICommand LoadFromDiskCommand
        {
            get
            {
                if (_loadFromDiskCommand == null)
                {
                    var command = new RelayCommand(param => this.ShowLoadDialog());
                    ICommand ButtonCommand = command;
                    _loadFromDiskCommand = command;
                }
                return _loadFromDiskCommand;
            }
        }

        public ICommand SaveSelectedToDiskCommand
        {
            get
            {
                if (_saveSelectedToDiskCommand == null)
                {
                    var command = new RelayCommand(param => this.SavePartialSettings());
                    ICommand ButtonCommand = command;
                    _saveSelectedToDiskCommand = command;
                }
                return _saveSelectedToDiskCommand;
            }
        }

        public ICommand SelectAllSettingsCommand
        {
            get
            {
                if (_selectAllSettingsCommand == null)
                {
                    var command = new RelayCommand(param => this.SelectAllSettings());
                    ICommand ButtonCommand = command;
                    _selectAllSettingsCommand = command;
                }
                return _selectAllSettingsCommand;
            }
        }

        private void SetUpButtonBindings()
        {
            BindingOperations.ClearBinding(UpdateButton, System.Windows.Controls.Button.CommandProperty);
            Binding updateBinding = new Binding("UpdateCommand") { Source = this };
            this.UpdateButton.SetBinding(System.Windows.Controls.Button.CommandProperty, updateBinding);

            BindingOperations.ClearBinding(RevertButton, System.Windows.Controls.Button.CommandProperty);
            Binding revertBinding = new Binding("RevertCommand") { Source = this };
            this.RevertButton.SetBinding(System.Windows.Controls.Button.CommandProperty, revertBinding);

            BindingOperations.ClearBinding(SaveAllToDiskButton, System.Windows.Controls.Button.CommandProperty);
            Binding saveAllToDiskBinding = new Binding("SaveAllToDiskCommand") { Source = this };
            this.SaveAllToDiskButton.SetBinding(System.Windows.Controls.Button.CommandProperty, saveAllToDiskBinding);

            BindingOperations.ClearBinding(LoadFromDiskButton, System.Windows.Controls.Button.CommandProperty);
            Binding loadFromDiskBinding = new Binding("LoadFromDiskCommand") { Source = this };
            this.LoadFromDiskButton.SetBinding(System.Windows.Controls.Button.CommandProperty, loadFromDiskBinding);

            BindingOperations.ClearBinding(SaveSelectedToDiskButton, System.Windows.Controls.Button.CommandProperty);
            Binding saveSelectedToDiskBinding = new Binding("SaveSelectedToDiskCommand") { Source = this };
            this.SaveSelectedToDiskButton.SetBinding(System.Windows.Controls.Button.CommandProperty, saveSelectedToDiskBinding);

            BindingOperations.ClearBinding(SelectAllSettingsButton, System.Windows.Controls.Button.CommandProperty);
            Binding selectAllSettingsBinding = new Binding("SelectAllSettingsCommand") { Source = this };
            this.SelectAllSettingsButton.SetBinding(System.Windows.Controls.Button.CommandProperty, selectAllSettingsBinding);
        }

        private void EnableButtons()
        {
            LoadFromDiskButton.IsEnabled = true;
            SaveAllToDiskButton.IsEnabled = true;
            SaveSelectedToDiskButton.IsEnabled = true;
            SelectAllSettingsButton.IsEnabled = true;
        }

        public void ColorText(int colorIndex, int compareIndex)
        {
            SettingsListDataGrid.UpdateLayout();

            // Scroll to the item if it's not visible because it goes off-screen
            SettingsListDataGrid.ScrollIntoView(SettingsListDataGrid.Items[colorIndex]);

            DataGridRow row = (DataGridRow)SettingsListDataGrid.ItemContainerGenerator.ContainerFromIndex(colorIndex);

            if (row != null)
            {
                // The highlight is applied only to the cell in column 0, the "Setting" name
                // column.
                DataGridCell cell = (DataGridCell)SettingsListDataGrid.Columns[0].GetCellContent(row).Parent;
                cell.Style = (System.Windows.Style)FindResource("YellowTextCellStyle");
            }
        }

        private void RecolorAll()
        {
            for (int i = 0; i < _settingsObservable.Count; i++)
            {
                RecolorRow(i);
            }
        }

        private void RecolorRow(int index)
        {
            // Rows without a realised container are skipped and keep their current style.
            DataGridRow row = (DataGridRow)SettingsListDataGrid.ItemContainerGenerator.ContainerFromIndex(index);
            if (row != null)
            {
                DataGridCell cell = (DataGridCell)SettingsListDataGrid.Columns[0].GetCellContent(row).Parent;
                cell.Style = (System.Windows.Style)FindResource("NormalTextCellStyle");
            }
        }

        public void DisplayCheckmark(Object sender, EventArgs e)
        {
            Checkmark.Visibility = Visibility.Hidden;
            _timer.Stop();
            _timer.Tick -= DisplayCheckmark;
        }

        public void DisplayCross(Object sender, EventArgs e)
        {
            Cross.Visibility = Visibility.Hidden;
            _timer.Stop();
            _timer.Tick -= DisplayCross;
        }

        private void StartLoadingAnimation()
        {
            Checkmark.Visibility = Visibility.Hidden;
            Cross.Visibility = Visibility.Hidden;
            _timer.Stop();
            loadingCanvas.Visibility = Visibility.Visible;
            _loadingAnimation.Begin();
        }

        private void StopLoadingAnimation()
        {
            loadingCanvas.Visibility = Visibility.Hidden;
            _loadingAnimation.Pause();
            RecolorAll();
        }

        private void DisplayCheckmarkAnimation()
        {
            StopLoadingAnimation();
            Checkmark.Visibility = Visibility.Visible;
            // The tick hides the mark, stops the timer and removes its handler. When
            // StartLoadingAnimation stops the timer first, the handler goes on the next tick.
            _timer.Tick += new EventHandler(DisplayCheckmark);
            _timer.Start();
        }

        private void DisplayCrossAnimation()
        {
            StopLoadingAnimation();
            Cross.Visibility = Visibility.Visible;
            _timer.Tick += new EventHandler(DisplayCross);
            _timer.Start();
        }
        private void DisableSettingsTable()
        {
            SettingsListDataGrid.IsEnabled = false;
            RevertButton.IsEnabled = false;
            UpdateButton.IsEnabled = false;
            LoadFromDiskButton.IsEnabled = false;
            SaveAllToDiskButton.IsEnabled = false;
            SaveSelectedToDiskButton.IsEnabled = false;
            SelectAllSettingsButton.IsEnabled = false;
        }

        public (bool,SaveFileDialog) ShowSaveDialog()
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.FileName = "Settings";
            saveFileDialog.DefaultExt = ".json";
            saveFileDialog.Filter = "Json documents (.json)|*.json";

            // ShowDialog returns a nullable bool. Casting it assumes a modal dialog always returns
            // true or false.
            return ((bool)saveFileDialog.ShowDialog(), saveFileDialog);
        }

        private void SavePartialSettings()
        {
            // At least one setting must be ticked before saving. Otherwise an argument error is
            // shown and no dialog opens.
            TalleZa.ValidationResult settingsDataResult = EvneRexAPI_ErrorHandler.Check(new[] { _settingsToSave.Count > 0 }, new[] { API_Error.EMPTY_PARAMETER }, false);
            if (!settingsDataResult.IsValid)
            {
                Utilities.DisplayErrorMessage(API_Error.EMPTY_PARAMETER);
                return;
            }

            var (resultOk, dialog) = ShowSaveDialog();

            if (resultOk)
            {
                File.WriteAllText(dialog.FileName, _evneRexAPI.ParseSettingsListToString(_settingsToSave, out error));
            }

            // error is the class field, so a cancelled dialog shows whatever error was left from
            // the previous call.
            Utilities.DisplayErrorMessage(error);
        }

        private void SelectAllSettings()
        {
            // The caption of the button holds the toggle state, so these strings must match the
            // caption set in the XAML.
            if ((string)SelectAllSettingsButton.Content == "Select all settings")
            {
                ModifyAllCheckboxes(SettingsListDataGrid, true);
                SelectAllSettingsButton.Content = "Deselect all settings";
            }
            else
            {
                ModifyAllCheckboxes(SettingsListDataGrid, false);
                SelectAllSettingsButton.Content = "Select all settings";
            }
            
        }

        private void ModifyAllCheckboxes(DependencyObject uiElement, bool value)
        {
            int visualChildrenCount = VisualTreeHelper.GetChildrenCount(uiElement);
            for (int i = 0; i < visualChildrenCount; i++)
            {
                DependencyObject visualChild = VisualTreeHelper.GetChild(uiElement, i);

                CheckBox checkbox = visualChild as CheckBox;

                if (checkbox != null)
                {
                    checkbox.IsChecked = value;
                    // Once a checkbox is found, the search stops for the rest of that parent's
                    // children, but it continues in sibling branches elsewhere. Each row template
                    // holds one checkbox, so every realised row is reached.
                    return;
                }

                ModifyAllCheckboxes(visualChild, value);
            }
        }

        private void SaveAllSettings()
        {
            var (resultOk, dialog) = ShowSaveDialog();

            if (resultOk)
            {
                File.WriteAllText(dialog.FileName, _evneRexAPI.GetJsonAsString(out API_Error error));

                if (error != API_Error.NO_ERROR) { Utilities.DisplayErrorMessage(error); }
            }
        }

        private void ShowLoadDialog()
        {
            OpenFileDialog openFileDialog = new();
            openFileDialog.DefaultExt = ".json";
            openFileDialog.Filter = "Json documents (.json)|*.json";

            List<int> NotEqualSettings;

            // Present file dialog for chosing user defined settings and parse data into _settings
            if ((bool)openFileDialog.ShowDialog())
            {
                string json = File.ReadAllText(openFileDialog.FileName);
                // The file's settings are merged by name into the API's list; the device's JSON
                // stays until Update, so Revert goes back to it. An empty list aborts.
                List<Setting> settings = _evneRexAPI.ParseJsonStringToSettingsList(json, "Settings", out API_Error error);
                if (settings.Count < 1)
                {
                    Utilities.DisplayErrorMessage(error);
                    return;
                }
                // The list is taken back from the API without the channel argument, so the default
                // channel is used.
                _settings = _evneRexAPI.GetSettings(out error);

                UpdateButton.IsEnabled = true;
                RevertButton.IsEnabled = true;
            }

            // The list is rebuilt even when the dialog is cancelled. NotEqualSettings then marks
            // every row that still differs from the baseline.
            NotEqualSettings = SetUpSettingsListView();

            Utilities.DisplayErrorMessage(error);

            // Every setting that has been loaded from the file gets colored
            foreach (int index in NotEqualSettings)
            {
                Setting setting = _settingsObservable[index];
                // UpdateSettings is replayed for each differing row only to apply the yellow
                // highlight and enable Update and Revert.
                UpdateSettings(setting, index);
            }
        }

        protected void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            double newHeight = e.NewSize.Height;

            SettingsListDataGrid.MaxHeight = newHeight * 0.9;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (_firstTime)
            {
                Window parentWindow = Window.GetWindow(this);

                if (parentWindow != null)
                {
                    double parentWindowActualHeight = parentWindow.ActualHeight;
                    SettingsListDataGrid.MaxHeight = parentWindowActualHeight * 0.9;
                }

                // The Value column is widened by 122 once. The _firstTime flag keeps this from
                // repeating on each Loaded event.
                DataGridLength width = new(SettingsListDataGrid.Columns[1].Width.Value + 122);

                SettingsListDataGrid.Columns[1].Width = width;
                SizeChanged += new SizeChangedEventHandler(OnWindowSizeChanged);

                _firstTime = false;
            }

            if (_haveSettingsChanged)
            {
                // Device-side changes signalled while the page was cached are applied here, the
                // next time it loads.
                UpdateSettingsObservable(out error);
                SettingsListDataGrid.ItemsSource = _settingsObservable;
                _haveSettingsChanged = false;
                Utilities.DisplayErrorMessage(error);
            }
        }

        /// <summary>
        /// Returns the position of the first setting whose Name matches exactly. When no setting
        /// matches, it returns 0 rather than -1, so callers read or overwrite the first setting
        /// instead of failing. Every caller relies on this, so a missing name never throws here.
        /// </summary>
        private int FindIndex(string name, List<Setting> settings)
        {
            for (int i = 0; i < settings.Count; i++)
            {
                if (settings[i].Name == name)
                {
                    return i;
                }
            }
            return 0;
        }

        private void _evneRexAPI_HaveSettingsChangedEvent(object sender, EventArgs e)
        {
            _haveSettingsChanged = true;
            Utilities.UncachePage(this);
            // An uncached page is built anew on the next visit, so this one lets go of the API.
            _evneRexAPI.HaveSettingsChangedEvent -= _evneRexAPI_HaveSettingsChangedEvent;
        }
    }
}
