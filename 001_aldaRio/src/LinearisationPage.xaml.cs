/*
 * Shows the instrument's linearisation tables in an editable grid, lets the user replace them from
 * a JSON file, and writes edited values back to the device. Loaded tables become the observable
 * _settings collection, which PopulateTable binds to a freshly built SettingsTable. The Update and
 * Load buttons are bound to lazily created commands. When the API reports changed settings, the
 * page marks itself stale, is removed from the page cache and drops its subscriptions, and a later
 * Loaded event reloads the tables and rebuilds the grid.
 */
using TalleZa;
using aldaRio.Views;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace aldaRio;

/// <summary>
/// Interaktionslogik für LinearisationPage.xaml
/// </summary>
public partial class LinearisationPage : Page, IChannelBasedPage
{

    private EvneRexAPI _evneRexAPI;

    private List<Setting>? _linearisationTables;


    private ObservableCollection<Setting> _settings;

    private readonly bool _inHouse = false;

    private bool _haveSettingsChanged = false;
    private bool _hasLinearisationDataChanged;

    public LinearisationPage(EvneRexAPI evneRexAPI, ElectronicsChannel channel = ElectronicsChannel.Channel1)
    {
        _evneRexAPI = evneRexAPI;
        this.channel = channel;
        InitializeComponent();
        // A load error is shown, and PopulateTable then still runs with whatever tables were
        // returned.
        LoadLinearisationTables(out API_Error e);
        Utilities.DisplayErrorMessage(e);

        PopulateTable();
        SetUpButtonBindings();
        // Both handlers stay attached until the first settings change, when
        // _evneRexAPI_HaveSettingsChangedEvent removes them.
        _evneRexAPI.HaveSettingsChangedEvent += RefreshLinearisationTable;

        LoggerService.LogMessage(LogLevel.Information, "Release mode");
        _evneRexAPI.HaveSettingsChangedEvent += _evneRexAPI_HaveSettingsChangedEvent;
        this.Loaded += LinearisationPage_Loaded;
    }

    /// <summary>
    /// A settings change only sets a flag; reloading waits until the page is shown again, and each
    /// reload replaces the table in the grid.
    /// </summary>
    private void LinearisationPage_Loaded(object sender, RoutedEventArgs e)
    {

        if (_haveSettingsChanged)
        {
            LoadLinearisationTables(out API_Error e2);
            PopulateTable();
            _haveSettingsChanged = false;
            // Called even when e2 is NO_ERROR.
            Utilities.DisplayErrorMessage(e2);
        }
    }

    #region Setting Loading
    /// <summary>
    /// Load the linearisation tables from the instrument
    /// </summary>
    private bool LoadLinearisationTables(out API_Error error)
    {
        // Check pairs each condition with the error reported when it fails, so a null API returns
        // false before any read.
        TalleZa.ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check([_evneRexAPI != null],
            [API_Error.OBJECT_NULL], out error);

        if (!validationResult.IsValid)
        {
            return false;
        }
        

        _linearisationTables = _evneRexAPI.GetLinearisationTables(out error);

        // _settings is rebuilt even when the read reported an error, from whatever list came back.
        _settings = Utilities.ConvertSettingsListToSettingsObservable(_linearisationTables, true);

        return error == API_Error.NO_ERROR;

    }

    private bool PopulateTable()
    {
        SettingsTable dataGrid = new SettingsTable();
        

        dataGrid.SettingsListDataGrid.Style = (Style)FindResource("SettingsListDataGrid");
        foreach (var column in dataGrid.SettingsListDataGrid.Columns) {

            column.CellStyle = (Style)FindResource("SettingsListDataGridCell");
            // Columns are matched by their header text, so only a header reading exactly "Select"
            // is hidden.
            if (column.Header != null && column.Header.ToString() == "Select") 
            {
                column.Visibility = Visibility.Hidden;
            }
            
        }

        // Any earlier table is removed first so that a reload leaves exactly one grid, placed as
        // the first child of parentGrid.
        foreach (SettingsTable oldTable in parentGrid.Children.OfType<SettingsTable>().ToList())
            parentGrid.Children.Remove(oldTable);
        parentGrid.Children.Insert(0, dataGrid);
        dataGrid.SettingsListDataGrid.ItemsSource = _settings;
        
        return true;
    }

    #endregion
    private ICommand _updateCommand {  get; set; }
    public ICommand UpdateCommand
    {
        get
        {
            // The command is created on first read and reused afterwards, and its parameter is
            // ignored.
            if(_updateCommand == null)
            {
                _updateCommand = new RelayCommand(param => this.CommitUpdate());
            }
            return _updateCommand;
        }
       
    }

    private ICommand _loadCommand { get; set; }
    public ICommand LoadCommand
    {
        get
        {
            if (_loadCommand == null)
            {
                _loadCommand = new RelayCommand(param => this.ShowLoadDialog());
            }
            return _loadCommand;
        }

    }
    public ElectronicsChannel channel { get; set; }
    /// <summary>
    /// Commits an update operation asynchronously.
    /// </summary>
    public async void CommitUpdate()
    {
        List<Setting> settings = new List<Setting>();
        Setting combinedSetting = null;
        // Rows are walked bottom-up to fold multi-value settings. The named row comes first, and
        // the rows after it have an empty Name and carry their array Index. For rows "Gain"(0),
        // ""(1), ""(2), the row with Index 2 is met first and sizes Values to 3. Index 1 then
        // fills slot 1, and "Gain" fills slot 0, takes the name and is emitted as one Array
        // setting.
        for (int i = _settings.Count - 1; i >= 0; i--)
        {
            Setting setting = _settings[i];

            // Setting is part of multi list and already have a combinedSetting
            if (setting.Name == "" && combinedSetting != null)
            {
                combinedSetting.Values[setting.Index] = Parsed(setting.SelectedItem);
                continue;
            }

            // Setting is part of multi list and haven't got a combinedSetting yet
            if (setting.Name == "" && combinedSetting == null)
            {
                // A new Setting, so the grid's own rows stay as they are for the next Update.
                combinedSetting = new Setting(setting.Name, setting.Values, setting.Tags, setting.SettingCardinality, setting.SelectedItem, setting.Index);
                // The first unnamed row met bottom-up has the highest Index, which sets the array
                // length.
                combinedSetting.Values = new object[setting.Index + 1];
                combinedSetting.Values[setting.Index] = Parsed(setting.SelectedItem);

                combinedSetting.SettingCardinality = SettingCardinality.Array;
                continue;
            }

            // Setting is part of of multi list and needs to be combined
            if (setting.Name != "" && combinedSetting != null)
            {

                combinedSetting.Name = setting.Name;

                combinedSetting.Values[0] = Parsed(setting.SelectedItem);

                settings.Add(combinedSetting);
                combinedSetting = null;
                continue;
            }
            // A named row with no pending group is a single-value setting and is sent unchanged.
            settings.Add(setting);
        }
        // Settings were collected bottom-up, so reversing the list restores the grid's row order.
        settings.Reverse();
        _evneRexAPI.UpdateLinearisation(settings, out API_Error error);

        if(error != API_Error.NO_ERROR)
        {
            Utilities.DisplayErrorMessage(error);
            return;
        }



        // Sending runs on a thread-pool thread so the UI stays responsive, and it is reached only
        // after UpdateLinearisation succeeded.
        bool sent = await Task.Run(() => _evneRexAPI.SendJson(out error));
    }

    /// <summary>
    /// A cell edited in the table holds text; numbers go back to the device as numbers.
    /// </summary>
    private static object Parsed(object value)
    {
        // Parsing uses the current culture's number format. Where the dot is the decimal
        // separator, "2.5" becomes the double 2.5, while text such as "off" and null are returned
        // as they are.
        return double.TryParse(value?.ToString(), out double number) ? number : value;
    }

    private void ShowLoadDialog()
    {

        OpenFileDialog openFileDialog = new OpenFileDialog();
        openFileDialog.DefaultExt = ".json";
        openFileDialog.Filter = "Json documents (.json)|*.json";
        if (openFileDialog.ShowDialog() == true)
        {
            string jsonString = File.ReadAllText(openFileDialog.FileName);

            List<Setting> settingsList = _evneRexAPI.ParseJsonStringToSettingsList(jsonString, "Linearisation__h_", out API_Error error);
            // An empty result shows the reported error and leaves the current tables and grid
            // unchanged.
            if (settingsList.Count < 1)
            {
                Utilities.DisplayErrorMessage(error);
                return;
            }
            _linearisationTables = settingsList;
        }
        // Refilling the existing collection, rather than replacing it, lets the bound grid update
        // in place. After a cancelled dialog, the rows are rebuilt from the current tables.
        _settings.Clear();
        foreach (var cell in Utilities.ConvertSettingsListToSettingsObservable(_linearisationTables, true))
        {
            _settings.Add(cell);
            
        }
        
    }

    private void SetUpButtonBindings()
    {
        // Each binding is cleared and set again with this page as Source, so the buttons use these
        // commands whatever their DataContext is.
        BindingOperations.ClearBinding(UpdateButton, Button.CommandProperty);
        Binding updateBinding = new Binding("UpdateCommand") { Source = this };
        UpdateButton.SetBinding(Button.CommandProperty, updateBinding);

        BindingOperations.ClearBinding(LoadFromDiskButton, Button.CommandProperty);
        Binding loadBinding = new Binding("LoadCommand") { Source = this };
        LoadFromDiskButton.SetBinding(Button.CommandProperty, loadBinding);
    }

    private void _evneRexAPI_HaveSettingsChangedEvent(object sender, EventArgs e)
    {
        _haveSettingsChanged = true;
        Utilities.UncachePage(this);
        // An uncached page is built anew on the next visit, so this one lets go of the API.
        _evneRexAPI.HaveSettingsChangedEvent -= RefreshLinearisationTable;
        _evneRexAPI.HaveSettingsChangedEvent -= _evneRexAPI_HaveSettingsChangedEvent;


    }

    private void RefreshLinearisationTable(object sender, EventArgs e)
    {
        // This only sets a flag and removes the page from the cache; the grid itself is not
        // touched here.
        _hasLinearisationDataChanged = true;
        Utilities.UncachePage(this);
    }
}
