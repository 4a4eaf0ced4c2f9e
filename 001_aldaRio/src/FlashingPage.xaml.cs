/*
 * Runs a WPF page that flashes an .elf firmware image onto a device. The user picks an image from
 * a recent list of up to five paths that is saved between runs. ExecuteFlashing takes the selected
 * path, copies the file into a working folder through PowerShell, and then runs a programmer
 * command-line tool with arguments built from the enabled STLinkCommand entries. Each output line
 * from the tool is matched against the response expected from the next enabled command, which
 * moves a progress bar forward; the run is stopped after a 60 second overall limit or a 20 second
 * stall, and the working copy is deleted afterwards. At construction, UpdateFirmware fetches the
 * latest GitHub release assets, downloads newer images, and records the newest version for each
 * device, so older selections raise a warning. The field firmwarePath is set at the start of each
 * run and is read by the script builders, the output handler and the deletion step.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WindowsCredentialManagerAPI;
using GithubReleaseChecker;
using System.Security.Policy;
using Version = GithubReleaseChecker.Version;


namespace aldaRio
{
    /// <summary>
    /// Interaction logic for FlashingPage.xaml
    /// </summary>
    public partial class FlashingPage : Page
    {
        /// <summary>
        /// Backing fields for the four commands. The public properties create them on first read,
        /// and SetButtonBindings binds the buttons to those properties by name.
        /// </summary>
        private ICommand _flashCommand { get; set; }
        private ICommand _loadFirmwareCommand { get; set; }
        private ICommand _increaseSerialNumberCommand { get; set; }
        private ICommand _decreaseSerialNumberCommand { get; set; }

        /// <summary>
        /// Folder that holds the recent-list file and the temporary copy of the image. The
        /// programmer writes from this copy, not from the path the user selected.
        /// </summary>
        private static readonly string workingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "\\zenvivia";

        /// <summary>
        /// Begins with a backslash so it can be appended directly to workingDirectory.
        /// </summary>
        private static readonly string _recentBinariesFileName = "\\recentBinaries.txt";

        /// <summary>
        /// The Documents folder itself. Local images are scanned here for their versions, and
        /// release assets are downloaded here.
        /// </summary>
        private static readonly string firmwareDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        /// <summary>
        /// Set from the combo box selection at the start of ExecuteFlashing. The copy, flash and
        /// delete steps and the output handler all derive the working copy's file name from it.
        /// </summary>
        private string firmwarePath = "";

        /// <summary>
        /// Percentage added for each accepted response: 100 divided by the number of enabled
        /// commands, using integer division. With 10 enabled commands each step is 10; with 7 it is
        /// 14, so seven accepts reach 98, and the bar is set to 100 when the run ends.
        /// </summary>
        private int progressBarStepSize;

        /// <summary>
        /// One-shot timer that closes the empty-serial-number popup five seconds after it opens.
        /// </summary>
        private DispatcherTimer _emptySerialNumberPopupTimer;

        /// <summary>
        /// Recent image paths, newest first. LoadFirmware caps the list at five entries.
        /// CurrentFirmwareComboBox_SelectionChanged replaces the collection with a new one, which
        /// is why ItemsSource is reassigned after each change.
        /// </summary>
        private ObservableCollection<string> _recentBinariesObservable = new ObservableCollection<string>();

        /// <summary>
        /// Order matters: it is the order the arguments are passed to the tool and the order in
        /// which the output handler expects their responses.
        /// </summary>
        private List<STLinkCommand> flashingCommands;

        /// <summary>
        /// Index, within the enabled commands only, of the command whose response is expected next.
        /// ExecuteFlashing resets it to 0 for each run.
        /// </summary>
        private int commandCounter = 0;

        /// <summary>
        /// BlockUi stores each control's current IsEnabled in Previous and sets Active to false;
        /// UnblockUi copies Previous back into Active.
        /// </summary>
        private List<UIMapping> uiMappings;

        /// <summary>
        /// Callbacks supplied by the owner of the page. terminateConnection is invoked before the
        /// programmer runs, and the block and unblock callbacks are called from BlockUi and
        /// UnblockUi.
        /// </summary>
        private Action blockConnectionUI;
        private Action unblockConnectionUI;
        private Action terminateConnection;

        /// <summary>
        /// Newest known version for each device. LoadRecentBinariesList seeds two entries with
        /// 0.0.0, and UpdateFirmware overwrites them with release versions. ExecuteFlashing and the
        /// selection handler compare the chosen image against these values.
        /// </summary>
        private Dictionary<FlashableDevice, Version> latestFirmwareVersions = new Dictionary<FlashableDevice, Version>();


        /// <summary>
        /// InitializeComponent must run first because every later step uses the named XAML
        /// controls. LoadRecentBinariesList seeds the version table before UpdateFirmware replaces
        /// its entries. CreateUIMappings runs after TickCheckboxes, so it captures enabled states
        /// after the defaults are applied. UpdateFirmware is async void and is not awaited, so the
        /// constructor returns while the release check is still running.
        /// </summary>
        public FlashingPage(Action blockUI, Action unblockUI, Action TerminateConnection)
        {
            InitializeComponent();
            SetButtonBindings();
            SetUpTimer();
            blockConnectionUI = blockUI;
            unblockConnectionUI = unblockUI;
            terminateConnection = TerminateConnection;
            LoadRecentBinariesList();
            TickCheckboxes();
            InitializeCommands();
            CreateUIMappings();
            UpdateFirmware();
        }

        /// <summary>
        /// Returns false and changes nothing if the dialog is cancelled. Otherwise the chosen path
        /// moves to the front of the list. For example, with [a,b,c,d,e], choosing f gives
        /// [f,a,b,c,d] and choosing c gives [c,a,b,d,e]. The list is then saved, and the flash
        /// button is enabled and turned green.
        /// </summary>
        private bool LoadFirmware()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.DefaultExt = ".elf";
            dialog.Filter = "elf files (.elf)|*.elf";

            if (dialog.ShowDialog() == true)
            {
                string s = dialog.FileName;
                if (!_recentBinariesObservable.Contains(s))
                {
                    if (_recentBinariesObservable.Count() < 1)
                    {
                        _recentBinariesObservable.Add(s);
                    }
                    else
                    {
                        _recentBinariesObservable.Insert(0, s);
                    }
                    while(_recentBinariesObservable.Count() > 5)
                    {
                        _recentBinariesObservable.RemoveAt(_recentBinariesObservable.Count() - 1);
                    }
                }
                else
                {
                    _recentBinariesObservable.Remove(s);
                    _recentBinariesObservable.Insert(0, s);
                }
                // Index 0 is now the file just chosen, so selecting it makes that file the current
                // image.
                CurrentFirmwareComboBox.ItemsSource = _recentBinariesObservable;
                CurrentFirmwareComboBox.SelectedIndex = 0;
                FlashButton.IsEnabled = true;
                FlashButton.Background = new SolidColorBrush(Colors.Green);
                SaveRecentBinariesList();
                return true;
            }
            else return false;
        }


        /// <summary>
        /// Concatenates GetCommand() of every enabled command, in list order, into one argument
        /// string for the programmer tool. Three kinds of command have their parameter filled from
        /// the current state just before this. The -w parameter becomes the quoted path of the
        /// working copy. The -w32 parameter gets the serial number in hexadecimal: for text "1234"
        /// it becomes "0x080FFFF0 0x4D2 ". UInt32.Parse throws on text that is not a number, so the
        /// serial box must hold digits when that command is enabled.
        /// </summary>
        private string SetUpFlashingScript()
        {
            string powershellCommand = "";

            int numCommandsEnabled = 0;

            foreach (STLinkCommand command in flashingCommands)
            {
                if (command.Enabled)
                {
                    numCommandsEnabled += 1;
                    if (command.Command == "-w")
                    {
                        command.Parameter = "\"" + workingDirectory + "\\" + Path.GetFileName(firmwarePath) + "\" ";
                    }
                    else if (command.Command == "-w32")
                    {
                        string hexValue = UInt32.Parse(SerialNumberTextBox.Text).ToString("X");
                        command.Parameter = "0x080FFFF0 0x" + hexValue + " ";
                    }
                    else if (command.Command.Contains("del"))
                    {
                        command.Parameter = workingDirectory + "\\" + Path.GetFileName(firmwarePath)
                                        + "\"  /s /q ";
                    }
                    powershellCommand += command.GetCommand();
                }
            }

            // Integer division. With 3 enabled commands each accepted response adds 33.
            progressBarStepSize = 100 / numCommandsEnabled;
            return powershellCommand;  
        }

        /// <summary>
        /// Copies the selected image into the working folder immediately with File.Copy,
        /// overwriting any earlier copy. It also returns a PowerShell Copy-Item command for the
        /// same source and destination, which the copying process runs later. Both paths are passed
        /// through QuotePowerShellLiteral so spaces and quotes in them stay literal.
        /// </summary>
        private string SetUpCopyingScript()
        {   
            string sourcePath = Path.GetFullPath(firmwarePath); // Path of the firmware selected
            string destinationFolderPath = workingDirectory + "\\" + Path.GetFileName(firmwarePath);
            File.Copy(sourcePath, destinationFolderPath, overwrite: true);
            // Create the PowerShell command
            string powershellCommand = $"Copy-Item -LiteralPath {QuotePowerShellLiteral(sourcePath)} -Destination {QuotePowerShellLiteral(destinationFolderPath)} -Force";
            return powershellCommand;
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles every single-quote character inside it, so
        /// PowerShell reads it as a literal string with no variable expansion. The curly and low
        /// single quotes are doubled as well because PowerShell also treats them as quote marks.
        /// For example, O'Neil.elf becomes 'O''Neil.elf'.
        /// </summary>
        private static string QuotePowerShellLiteral(string value)
        {
            StringBuilder builder = new StringBuilder(value.Length + 2);
            builder.Append('\'');
            foreach (char c in value)
            {
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
                {
                    builder.Append(c);
                }
                builder.Append(c);
            }
            builder.Append('\'');
            return builder.ToString();
        }

        /// <summary>
        /// -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
        /// produces. This means the script needs no further escaping on the command line.
        /// </summary>
        private static string EncodePowerShellCommand(string command)
        {
            return Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
        }

        /// <summary>
        /// Runs one complete flashing pass. It resets the progress bar, console and response
        /// counter. It then checks the serial number and the selection, and asks for confirmation
        /// if a newer version of the image is known. The copy and the flash then run one after the
        /// other on a background task, racing a 60 second limit. When that finishes, the UI is
        /// restored and marked red on timeout or fault, and finally the working copy is deleted.
        /// The early returns happen before any process is created, so nothing has to be deleted for
        /// them.
        /// </summary>
        private async Task ExecuteFlashing()
        {
            FlashingProgressBar.Foreground = new SolidColorBrush(Colors.Green);
            FlashingProgressBar.Value = 0;
            FlashingProcessConsole.Document.Blocks.Clear();
            commandCounter = 0;


            if (SerialNumberCheckBox.IsChecked.Value && SerialNumberTextBox.Text.Length < 1)
            {
                ShowEmptySerialNumberPopup("Please enter a serial number");
                return;
            }

            Trace.WriteLine("Executing process");

            // With nothing selected the method returns silently; no process has been built yet.
            if (CurrentFirmwareComboBox.SelectedIndex < 0)
            {
                return;
            }

            // Every later step of this run, including the output handler, reads firmwarePath.
            firmwarePath = CurrentFirmwareComboBox.SelectedItem.ToString();

            FlashableDevice device = GetDeviceFromFirmware(firmwarePath);
            // The version is read from the full path. ParseVersionNumber walks backwards from the
            // extension, so the folders in the path do not affect the result.
            Version firmwareVersion = new Version(ParseVersionNumber(firmwarePath).Split('.'));
            // Only EvneRexISC and EvneRex are seeded in LoadRecentBinariesList; a firmware mapped to
            // DORDANOR or Unknown has no upstream version and is flashed without asking.
            if(latestFirmwareVersions.TryGetValue(device, out Version latest) && latest.IsNewerThan(firmwareVersion))
            {
                MessageBoxResult result = MessageBox.Show("Die aktuelle ausgewählte Firmware ist nicht die aktuellste Version. Soll mit dem Flashen fortgefahren werden?", "Firmware Version veraltet", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if(result == MessageBoxResult.No)
                {
                    return;
                }
            }

            using Process copyingProcess = CreateCopyingProcess(SetUpCopyingScript());
            using Process flashingProcess = CreateSTMTool(SetUpFlashingScript());

            // Shared between the background task and the output handler. It is restarted before
            // flashing and after each accepted response, so its elapsed time measures how long
            // since the last progress, which the handler compares with its 20 second limit.
            Stopwatch stopwatch = new Stopwatch();
            SetOutputDataReceived(flashingProcess, stopwatch);

            try
            {
                // The existing connection is closed and the controls are locked before any process
                // starts.
                terminateConnection.Invoke();
                BlockUi();
                // One limit covers the copy and the flash together, not each step separately.
                TimeSpan timeout = TimeSpan.FromSeconds(60);
                
                // Both processes are waited on with blocking WaitForExit calls, so this runs on a
                // thread-pool thread to keep the UI responsive.
                Task processTask = Task.Run(() =>
                {
                    stopwatch.Start();
                    copyingProcess.Start();

                    copyingProcess.WaitForExit();
                    Trace.WriteLine(copyingProcess.ExitCode);
                    Trace.WriteLine(copyingProcess.StandardError);
                    Trace.WriteLine(copyingProcess.StandardOutput);

                    // PowerShell exits with 0 on success and 1 when the copy failed. Flashing
                    // starts only when the copy succeeded.
                    if (copyingProcess.ExitCode == 0) 
                    {
                        stopwatch.Restart();
                        flashingProcess.Start();
                        // BeginOutputReadLine must be called after Start. From then on, each line
                        // the tool writes reaches the handler registered in SetOutputDataReceived.
                        flashingProcess.BeginOutputReadLine();
                        flashingProcess.WaitForExit();
                    } 
                    else 
                    {
                        // This runs inside Task.Run, off the UI thread, so the console is written
                        // through the dispatcher.
                        Dispatcher.Invoke(() => AppendColoredText(FlashingProcessConsole, "File can not be accessed\n", Colors.Red, false));
                    }
                });

                // Whichever finishes first wins. On timeout the copy and the programmer are
                // stopped, so neither runs on after the UI is unlocked and the copy is deleted.
                var completedTask = await Task.WhenAny(processTask, Task.Delay(timeout));
                // Process.Kill throws InvalidOperationException for a process that was never
                // started, such as the programmer when the copy is the step that timed out. That
                // exception is swallowed so the other process is still killed.
                if (!ReferenceEquals(completedTask, processTask))
                {
                    foreach (Process process in new[] { copyingProcess, flashingProcess })
                        try { process.Kill(); } catch (InvalidOperationException) { }
                }

                // The bar is set to 100 whatever the outcome, and the controls are unlocked. On
                // timeout, or when the background task faulted, the bar turns red and the
                // exception message, or a generic one, is written to the console.
                Dispatcher.Invoke(() =>
                {
                    FlashingProgressBar.Value = 100;
                    UnblockUi();

                    if (!ReferenceEquals(completedTask, processTask) || completedTask.Status == TaskStatus.Faulted)
                    {
                        this.FlashingProgressBar.Foreground = new SolidColorBrush(Colors.Red);
                        string message = completedTask.Exception != null ?
                                        completedTask.Exception.Message : "An error occured during the flashing process";
                        this.AppendColoredText(this.FlashingProcessConsole, message, Colors.Red, true);
                    }
                    else
                    {
                    }
                });
            }
            catch(Exception ex)
            {
                // Task.WhenAny does not throw when the task it completes with faulted, so failures
                // inside the background work show up as the Faulted status above rather than here.
                // This catch handles errors raised on the calling side, such as in the callbacks
                // or BlockUi.
                UnblockUi();
                Trace.WriteLine(ex.ToString());
            }

            using Process deletingProcess = CreateDeletingProcess();
            deletingProcess.Start();
            deletingProcess.WaitForExit();
        }


        /// <summary>
        /// Only configures the process; ExecuteFlashing starts it. Output and error are redirected,
        /// which requires UseShellExecute to be false, so the copy runs with no visible console. On
        /// an exception it returns null after tracing the message.
        /// </summary>
        private Process CreateCopyingProcess(string powershellCommand)
        {
            try
            {
                Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = $"-NoProfile -EncodedCommand {EncodePowerShellCommand(powershellCommand)}",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                return process;
            }
            catch(Exception ex)
            {
                Trace.WriteLine(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds a Remove-Item command for the working copy, using the file name from firmwarePath
        /// at the time this is called. Unlike the other two processes it uses shell execution and
        /// does not redirect output. It returns null on an exception.
        /// </summary>
        private Process CreateDeletingProcess()
        {
            try
            {

                Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = "-NoProfile -EncodedCommand " + EncodePowerShellCommand(
                                        "Remove-Item -LiteralPath "
                                        + QuotePowerShellLiteral(workingDirectory + "\\" + Path.GetFileName(firmwarePath))
                                        + " -Force"),
                        RedirectStandardOutput = false,
                        UseShellExecute = true,
                        CreateNoWindow = false
                    }
                };
                return process;
            } 
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs the programmer command-line executable from a fixed install path, with the argument
        /// string from SetUpFlashingScript. Only standard output is redirected, because the
        /// progress tracking reads its lines; standard error is not captured.
        /// </summary>
        private Process CreateSTMTool(string cmdToExec)
        {
            try
            {
                Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "C:\\Program Files\\STMicroelectronics\\STM32Cube\\STM32CubeProgrammer\\bin\\STM32_Programmer_CLI.exe",
                        Arguments = cmdToExec,
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };
                return process;
            }
            catch(Exception ex)
            {
                Trace.WriteLine(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Registers the handler that tracks progress from the tool's output lines. Lines arrive on
        /// a background thread, so each one is handled on the application dispatcher. From how its
        /// result is used, EvaluateResponse counts a positive value as accepted, which advances the
        /// counter and the bar and restarts the stall clock. A result of -1, or 20 seconds without
        /// progress, writes the line on a red background, deletes the working copy, turns the bar
        /// red and kills the tool.
        /// </summary>
        private void SetOutputDataReceived(Process proc, Stopwatch stopwatch)
        {
            proc.OutputDataReceived += (sender, args) =>
            {
                if (!string.IsNullOrEmpty(args.Data))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // commandCounter indexes the enabled commands, the ones sent. It advances by
                        // one for each accepted response; lines after the last one are only shown.
                        var enabledCommands = flashingCommands.Where(command => command.Enabled).ToList();
                        // The enabled list is rebuilt from flashingCommands for each line, using
                        // the same Enabled filter as SetUpFlashingScript, so the index lines up
                        // with the order of the arguments that were sent.
                        var accepted = commandCounter < enabledCommands.Count ? enabledCommands[commandCounter].EvaluateResponse(args.Data) : 0;
                        if (accepted > 0)
                        {
                            commandCounter += 1;
                            stopwatch.Restart();
                            FlashingProgressBar.Value += progressBarStepSize;
                        }
                        //Every action should not take more than 20 seconds. debounce for others
                        if(stopwatch.Elapsed.TotalSeconds >= 20 || accepted == -1)
                        {
                            AppendColoredText(FlashingProcessConsole, args.Data + "\n", Colors.Red, false);
                            File.Delete(workingDirectory + "\\" + Path.GetFileName(firmwarePath));
                            this.FlashingProgressBar.Foreground = new SolidColorBrush(Colors.Red);
                            // Killing the tool lets WaitForExit in the background task return, so
                            // the run ends without waiting for the 60 second limit.
                            proc.Kill();
                        }
                        else
                        {
                            // Normal lines are shown in white text; only failures use a colored
                            // background.
                            AppendColoredText(FlashingProcessConsole, args.Data + "\n", Colors.White, true);
                        }
                        
                    });
                }
            };
        }

        private bool CopyFile()
        {
            return true;
        }

        /// <summary>
        /// Reads the semicolon-separated list written by SaveRecentBinariesList. The trailing
        /// separator produces an empty last item, which the length check skips, and paths whose
        /// files no longer exist are dropped. No five-entry cap is applied while loading.
        /// </summary>
        private void LoadRecentBinariesList()
        {
            string fileName = workingDirectory + _recentBinariesFileName;
            if (File.Exists(fileName))
            {
                string list = File.ReadAllText(fileName);
                var arr = list.Split(';');
                foreach (var item in arr)
                {
                    if (item.Length >= 1 && File.Exists(item))
                    {
                        _recentBinariesObservable.Add(item);
                    }
                }
            }

            CurrentFirmwareComboBox.ItemsSource = _recentBinariesObservable;

            // Seeding both keys means the dictionary indexer in
            // CurrentFirmwareComboBox_SelectionChanged finds an entry even before UpdateFirmware
            // finishes or if it fails.
            latestFirmwareVersions[FlashableDevice.EvneRexISC] = new Version("0.0.0".Split('.'));
            latestFirmwareVersions[FlashableDevice.EvneRex] = new Version("0.0.0".Split('.'));

        }

        /// <summary>
        /// Rewrites the whole file, writing each entry followed by a semicolon, for example
        /// "a.elf;b.elf;". The working folder is created first when the file is missing, since
        /// StreamWriter does not create folders.
        /// </summary>
        private void SaveRecentBinariesList()
        {
            string fileName = workingDirectory + _recentBinariesFileName;
            if (!File.Exists(fileName))
            {
                Directory.CreateDirectory(workingDirectory);
            }


            using (StreamWriter writer = new StreamWriter(fileName, append: false))
            {
                foreach (string item in _recentBinariesObservable)
                {
                    writer.Write(item + ";");
                }
            }
        }

        /// <summary>
        /// Binds each button's Command to a property of this page by name, with the page itself as
        /// the binding source rather than the DataContext. Any existing binding is cleared first.
        /// The strings must match the ICommand property names declared below.
        /// </summary>
        private void SetButtonBindings()
        {
            BindingOperations.ClearBinding(FlashButton, Button.CommandProperty);
            Binding commandBinding = new Binding("FlashCommand") { Source = this };
            FlashButton.SetBinding(Button.CommandProperty, commandBinding);


            BindingOperations.ClearBinding(LoadFirmwareButton, Button.CommandProperty);
            Binding loadFirmwareBinding = new Binding("LoadFirmwareCommand") { Source = this };
            LoadFirmwareButton.SetBinding(Button.CommandProperty, loadFirmwareBinding);


            BindingOperations.ClearBinding(IncreaseSerialNumberButton, Button.CommandProperty);
            Binding increaseCommandBinding = new Binding("IncreaseSerialNumberCommand") { Source = this };
            IncreaseSerialNumberButton.SetBinding(Button.CommandProperty, increaseCommandBinding);


            BindingOperations.ClearBinding(DecreaseSerialNumberButton, Button.CommandProperty);
            Binding decreaseCommandBinding = new Binding("DecreaseSerialNumberCommand") { Source = this };
            DecreaseSerialNumberButton.SetBinding(Button.CommandProperty, decreaseCommandBinding);
        }

        /// <summary>
        /// The Tick handler closes the popup and stops the timer, so it fires only once for each
        /// time the popup is shown.
        /// </summary>
        private void SetUpTimer()
        {
            _emptySerialNumberPopupTimer = new DispatcherTimer();
            _emptySerialNumberPopupTimer.Interval = TimeSpan.FromSeconds(5);
            _emptySerialNumberPopupTimer.Tick += EmptySerialNumberTimerTick;
        }

        /// <summary>
        /// Captures each control with its current IsEnabled value. It runs after TickCheckboxes so
        /// the snapshot reflects the default checkbox states.
        /// </summary>
        private void CreateUIMappings()
        {
            this.uiMappings = new List<UIMapping>
            {
                new UIMapping(FlashButton, FlashButton.IsEnabled),
                new UIMapping(LoadFirmwareButton, LoadFirmwareButton.IsEnabled),
                new UIMapping(SerialNumberCheckBox, SerialNumberCheckBox.IsEnabled),
                new UIMapping(ReadProtectedCheckBox, ReadProtectedCheckBox.IsEnabled),
                new UIMapping(FullEraseCheckBox, FullEraseCheckBox.IsEnabled),
                new UIMapping(SerialNumberTextBox, SerialNumberTextBox.IsEnabled),
                new UIMapping(CurrentFirmwareComboBox, CurrentFirmwareComboBox.IsEnabled),
                new UIMapping(IncreaseSerialNumberButton, IncreaseSerialNumberButton.IsEnabled),
                new UIMapping(DecreaseSerialNumberButton, DecreaseSerialNumberButton.IsEnabled)
            };
        }

        /// <summary>
        /// The connection controls are locked through the callback, the flash button is greyed, and
        /// each mapping records the control's current state before it is deactivated, so UnblockUi
        /// can restore it.
        /// </summary>
        private void BlockUi()
        {
            blockConnectionUI.Invoke();
            FlashButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#424242"));

            for (int i = 0; i < uiMappings.Count(); i++)
            {
                UIMapping mapping = uiMappings[i];
                mapping.Previous = mapping.Element.IsEnabled;
                mapping.Active = false;
                uiMappings[i] = mapping;
            }
        }

        /// <summary>
        /// Restores what BlockUi recorded. Each mapping is written back into the list after being
        /// changed, which keeps the update in place even if UIMapping is a value type.
        /// </summary>
        private void UnblockUi()
        {
            unblockConnectionUI.Invoke();
            FlashButton.Background = new SolidColorBrush(Colors.Green);

            for (int i = 0; i < uiMappings.Count(); i++)
            {
                UIMapping mapping = uiMappings[i];
                mapping.Active = mapping.Previous;
                uiMappings[i] = mapping;
            }
        }

        /// <summary>
        /// Defines the commands in the order they are sent. Each entry carries the response text
        /// the output handler waits for. The -e, -w32 and final -ob entries are also given a
        /// checkbox. The empty -w parameter and the partial -w32 parameter are filled in by
        /// SetUpFlashingScript. -ob appears twice, with different rdp values, at the start and at
        /// the end.
        /// </summary>
        private void InitializeCommands()
        {
            this.flashingCommands = new List<STLinkCommand>
            {
                new STLinkCommand("-c", new List<string> { "SWD freq", "Connect mode", "BL Version" }, "port=SWD", true),
                new STLinkCommand("-ob", new List<string> { "Time elapsed during option Bytes configuration" }, "rdp=0xaa", true),
                new STLinkCommand("-e", new List<string> { "Mass erase successfully achieved" }, FullEraseCheckBox, "all", true),
                new STLinkCommand("-w", new List<string> { "File download complete" }, "", true),
                new STLinkCommand("-w32", new List<string> { "32-bit data download complete" }, SerialNumberCheckBox, "0x080FFFF0 0x", true),
                new STLinkCommand("-v", new List<string> { "Download verified successfully" }, "", true),
                new STLinkCommand("-hardRST", new List<string> { "Hard reset is performed" }, "", true),
                new STLinkCommand("-rst", new List<string> { "Software reset is performed" }, "", true),
                new STLinkCommand("--start", new List<string> { "Start operation achieved successfully" }, "", true),
                new STLinkCommand("-ob", new List<string> { "Time elapsed during option Bytes configuration" }, ReadProtectedCheckBox, "rdp=0xbb", true)


            };
        }

        /// <summary>
        /// Created once, on first read by the binding. The Task returned by ExecuteFlashing is not
        /// awaited by the command.
        /// </summary>
        public ICommand FlashCommand
        {
            get
            {
                if (_flashCommand == null)
                {
                    _flashCommand = new RelayCommand(param => this.ExecuteFlashing());
                }
                return _flashCommand;
            }
        }

        /// <summary>
        /// Uses the same lazy creation as FlashCommand; the three properties below follow the same
        /// pattern for their own methods.
        /// </summary>
        public ICommand LoadFirmwareCommand
        {
            get
            {
                if (_loadFirmwareCommand == null)
                {
                    _loadFirmwareCommand = new RelayCommand(param => this.LoadFirmware());
                }
                return _loadFirmwareCommand;
            }
        }

        public ICommand IncreaseSerialNumberCommand
        {
            get
            {
                if (_increaseSerialNumberCommand == null)
                {
                    _increaseSerialNumberCommand = new RelayCommand(param => this.IncreaseSerialNumber());
                }
                return _increaseSerialNumberCommand;
            }
        }

        public ICommand DecreaseSerialNumberCommand
        {
            get
            {
                if (_decreaseSerialNumberCommand == null)
                {
                    _decreaseSerialNumberCommand = new RelayCommand(param => this.DecreaseSerialNumber());
                }
                return _decreaseSerialNumberCommand;
            }
        }

        /// <summary>
        /// Text that does not parse, such as an empty box, is left unchanged. The value stops at
        /// UInt32.MaxValue instead of wrapping; for example, 41 becomes 42.
        /// </summary>
        private void IncreaseSerialNumber()
        {
            if (UInt32.TryParse(SerialNumberTextBox.Text, out UInt32 value))
            {
                if (value < UInt32.MaxValue)
                {
                    SerialNumberTextBox.Text = (value + 1).ToString();
                }
            }
        }

        /// <summary>
        /// Floors at zero, so 0 stays 0 instead of wrapping to UInt32.MaxValue.
        /// </summary>
        private void DecreaseSerialNumber()
        {
            if (UInt32.TryParse(SerialNumberTextBox.Text, out UInt32 value))
            {
                SerialNumberTextBox.Text = (value > 0 ? value - 1 : 0).ToString();
            }
        }

        /// <summary>
        /// By default, a full erase, the serial number write and the read-protection step are all
        /// selected.
        /// </summary>
        private void TickCheckboxes()
        {
            FullEraseCheckBox.IsChecked = true;
            SerialNumberCheckBox.IsChecked = true;
            ReadProtectedCheckBox.IsChecked = true;
        }

        /// <summary>
        /// Enables the serial number editor and its two step buttons while the serial number write
        /// is selected.
        /// </summary>
        private void SerialNumberCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            IncreaseSerialNumberButton.IsEnabled = true;
            DecreaseSerialNumberButton.IsEnabled = true;
            SerialNumberTextBox.IsEnabled = true;
        }

        private void SerialNumberCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            IncreaseSerialNumberButton.IsEnabled = false;
            DecreaseSerialNumberButton.IsEnabled = false;
            SerialNumberTextBox.IsEnabled = false;
        }

        /// <summary>
        /// The popup closes itself through the timer five seconds later.
        /// </summary>
        private void ShowEmptySerialNumberPopup(string text)
        {
            PopUpTextBlock.Text = text;
            EmptySerialNumberPopup.IsOpen = true;
            _emptySerialNumberPopupTimer.Start();
        }

        private void EmptySerialNumberTimerTick(object sender, EventArgs e)
        {
            EmptySerialNumberPopup.IsOpen = false;
            _emptySerialNumberPopupTimer.Stop();
        }

        /// <summary>
        /// Inserts the text at the end of the document through an empty range placed there. The
        /// background is first made transparent, then the color is applied either to the text or to
        /// the background; failure lines use the background form to stand out. The surrounding
        /// scroll viewer is then moved to the bottom.
        /// </summary>
        private void AppendColoredText(RichTextBox rtb, string text, Color color, bool foreground)
        {
            TextRange range = new TextRange(rtb.Document.ContentEnd, rtb.Document.ContentEnd);
            range.Text = text;
            range.ApplyPropertyValue(TextElement.BackgroundProperty, new SolidColorBrush(Colors.Transparent));
            if (foreground)
            {
                range.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(color));
            }
            else
            {
                range.ApplyPropertyValue(TextElement.BackgroundProperty, new SolidColorBrush(color));
            }

            this.ConsoleScrollView.ScrollToBottom();
        }

        /// <summary>
        /// Space is rejected at the key level, in addition to the character check in
        /// NumberOnly_PreviewTextInput.
        /// </summary>
        private void SerialNumberTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            e.Handled = e.Key == Key.Space;
        }
        /// <summary>
        /// Pasting is allowed only for text that parses as a non-negative Int32. For example, "123"
        /// is accepted, while "-5", "12a" and anything beyond the Int32 range are cancelled, as is
        /// non-text clipboard data.
        /// </summary>
        private void SerialNumberTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                string clipboardText = (String)e.DataObject.GetData(typeof(String));
                if (!Int32.TryParse(clipboardText, out int clipboardValue))
                {
                    e.CancelCommand();
                }
                else
                {
                    if (clipboardValue < 0)
                    {
                        e.CancelCommand();
                    }
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Validates the text as it would look with the typed characters appended at the end. For
        /// example, "12" plus "3" passes, while "12" plus "a" is blocked.
        /// </summary>
        private void NumberOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            string s = ((TextBox)sender).Text;
            e.Handled = !UInt32.TryParse(s + e.Text, out _) || e.Text == " ";
        }

        /// <summary>
        /// Swaps the selected path with the first entry instead of moving it to the front; for
        /// example, [a,b,c] with c selected becomes [c,b,a]. The new collection replaces the old
        /// one and is saved, and the flash button is enabled. The selected image's version is then
        /// compared with the latest known version for the ISC or the other device, based on whether
        /// the name contains "isc", and the warning label is shown when a newer version exists.
        /// </summary>
        private void CurrentFirmwareComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ObservableCollection<string> newObservableCollection = new ObservableCollection<string>(_recentBinariesObservable);
            // When nothing was added, for example when the selection was cleared, the removed item
            // is used instead.
            string changedValue = e.AddedItems.Count > 0 ? e.AddedItems[0].ToString() : e.RemovedItems[0].ToString();
            int index = _recentBinariesObservable.IndexOf(changedValue);

            if (index < 0)
            {
                newObservableCollection.Prepend(changedValue);
                while (newObservableCollection.Count > 5)
                {
                    newObservableCollection.RemoveAt(newObservableCollection.Count - 1);
                }
            }
            else
            {
                newObservableCollection[index] = _recentBinariesObservable[0];
                newObservableCollection[0] = changedValue;
            }

            _recentBinariesObservable = newObservableCollection;
            CurrentFirmwareComboBox.ItemsSource = _recentBinariesObservable;
            SaveRecentBinariesList();
            FlashButton.IsEnabled = true;
            FlashButton.Background = new SolidColorBrush(Colors.Green);
            Version firmwareVersion = new Version(ParseVersionNumber(changedValue).Split('.'));

            if (changedValue.ToLower().Contains("isc"))
            {
                if (latestFirmwareVersions[FlashableDevice.EvneRexISC].IsNewerThan((firmwareVersion)))
                {
                    this.FirmwareVersionWarningLabel.Visibility = Visibility.Visible;
                } 
                else
                {
                    this.FirmwareVersionWarningLabel.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                if (latestFirmwareVersions[FlashableDevice.EvneRex].IsNewerThan((firmwareVersion)))
                {
                    this.FirmwareVersionWarningLabel.Visibility = Visibility.Visible;
                }
                else
                {
                    this.FirmwareVersionWarningLabel.Visibility = Visibility.Hidden;
                }
            }

        }

        /// <summary>
        /// Warns when the serial number has more than seven characters but keeps the text as
        /// entered.
        /// </summary>
        private void SerialNumberTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (SerialNumberTextBox.Text.Length > 7)
            {
                Utilities.DisplayErrorMessage("Die Seriennummer hat mehr als 7 Ziffern.", "Falsche Seriennummer");
            }
        }
        /// <summary>
        /// Runs unawaited from the constructor. It reads a stored credential, and only when its
        /// user name is "GitHub" uses the password as a token to list the latest release assets.
        /// For each category, if there is no local image or the local one is not newer by
        /// IsNewerThan, it records the release version, deletes the local file and downloads the
        /// asset; a local copy with the same version is therefore replaced too. Any exception shows
        /// a connection error message.
        /// </summary>
        private async void UpdateFirmware()
        {
            try
            {

                // 1. Get all firmware versions on disk
                Dictionary<string, GithubReleaseFile> currentVersions = GetLatestVersionPresent();

                // 2. Get latest Firmware on Github
                NetworkCredential? credentialsNew = WindowsCredentialManager.GetCredential("zenvivia.aldaRio.GitHub", CredentialType.Generic);

                // Without a matching credential nothing is fetched, and the seeded versions stay
                // in place.
                if(credentialsNew != null && credentialsNew.Username.Equals("GitHub"))
                {
                    string token = credentialsNew.Password;
                    GithubConnector connector = new GithubConnector(token);
                    List<GitHubAsset> assets = await connector.GetAssetsFromLatestRelease("zenvivia-dev", "EvneRex-Firmware");
                    Dictionary<string, GithubReleaseFile> upstreamVersion = GetLatestVersion(assets);

                    // 3. If there is a version online version which is newer than the local one, download it, and update version history
                    foreach (string key in upstreamVersion.Keys)
                    {
                        bool filePresentOnDisk = currentVersions.ContainsKey(key);
                        if (!filePresentOnDisk || !currentVersions[key].version.IsNewerThan(upstreamVersion[key].version))
                        {
                            if (key.ToLower().Contains("isc"))
                            {
                                latestFirmwareVersions[FlashableDevice.EvneRexISC] = upstreamVersion[key].version;
                            }
                            else
                            {
                                latestFirmwareVersions[FlashableDevice.EvneRex] = upstreamVersion[key].version;
                            }
                            // Delete old Version if file exists
                            if (filePresentOnDisk)
                            {
                                string oldPath = currentVersions[key].path;
                                if (File.Exists(oldPath))
                                    File.Delete(oldPath);
                            }

                            // Expected location of the downloaded asset, added to the recent list
                            // once the download succeeded.
                            string path = firmwareDirectory + "\\" + upstreamVersion[key].asset.Name;
                            // And Download Asset
                            bool success = await connector.DownloadAsset(upstreamVersion[key].asset, "zenvivia-dev", "EvneRex-Firmware", firmwareDirectory);
                            // The path is added only after a successful download. The list is
                            // changed in memory here and written to disk on the next save.
                            if (success && !_recentBinariesObservable.Contains(path))
                            {
                                _recentBinariesObservable.Insert(0, path);
                            }
                        }
                        else
                        {
                            if (key.ToLower().Contains("isc"))
                            {
                                latestFirmwareVersions[FlashableDevice.EvneRexISC] = upstreamVersion[key].version;
                            }
                            else
                            {
                                latestFirmwareVersions[FlashableDevice.EvneRex] = upstreamVersion[key].version;
                            }
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                Utilities.DisplayErrorMessage("Neuste EvneRex Firmware Version konnte nicht abgefragt werden. Bitte manuell prüfen.", "Verbindungsfehler");
            }

        }

        /// <summary>
        /// Scans only the top level of the Documents folder for .elf files and returns the newest
        /// local image for each category.
        /// </summary>
        private Dictionary<string, GithubReleaseFile> GetLatestVersionPresent()
        {
            return GetLatestVersion(Directory.EnumerateFiles(firmwareDirectory, "*.elf").ToArray());
        }

        /// <summary>
        /// Groups release assets into an "ISC" and an "EvneRex" category, depending on whether the
        /// name contains "isc". Within each category an entry is replaced only when a later asset
        /// is newer by IsNewerThan, so on equal versions the first one seen is kept. The stored
        /// path is where the asset lands in the Documents folder.
        /// </summary>
        private Dictionary<string, GithubReleaseFile> GetLatestVersion(List<GitHubAsset> assets)
        {
            Dictionary<string, GithubReleaseFile> versionHistory = new Dictionary<string, GithubReleaseFile>();
            foreach (var asset in assets)
            {
                string tmpPath = ParseVersionNumber(Path.GetFileName(asset.Name));
                string category = (Path.GetFileName(asset.Name).ToLower().Contains("isc")) ? "ISC" : "EvneRex";
                // One entry per category: the newest version is kept.
                Version version = new Version(tmpPath.Split('.'));
                if (versionHistory.TryGetValue(category, out GithubReleaseFile kept) && !version.IsNewerThan(kept.version))
                    continue;
                versionHistory[category] = new GithubReleaseFile()
                {
                    version = version,
                    path = Path.Combine(firmwareDirectory, asset.Name),
                    asset = asset
                };
            }
            return versionHistory;
        }

        /// <summary>
        /// EnumerateFiles returns full paths under an absolute folder, and Path.Combine returns its
        /// second argument when that argument is rooted, so the stored path equals the enumerated
        /// path. The check for 'V' is case-sensitive.
        /// </summary>
        private Dictionary<string,GithubReleaseFile> GetLatestVersion(string[] files)
        {
            Dictionary<string, GithubReleaseFile> versionHistory = new Dictionary<string, GithubReleaseFile>();
            foreach (var path in files)
            {
                // A file on disk with no 'V' version is not taken for a firmware, so it is never
                // replaced or deleted as an old one.
                if (!Path.GetFileName(path).Contains('V')) continue;
                string tmpPath = ParseVersionNumber(Path.GetFileName(path));
                string category = (Path.GetFileName(path).ToLower().Contains("isc")) ? "ISC" : "EvneRex";
                Version version = new Version(tmpPath.Split('.'));
                if (versionHistory.TryGetValue(category, out GithubReleaseFile kept) && !version.IsNewerThan(kept.version))
                    continue;
                versionHistory[category] = new GithubReleaseFile()
                {
                    version = version,
                    path = Path.Combine(firmwareDirectory, path)
                };
            }
            return versionHistory;
        }

        private string ParseVersionNumber(string fileName)
        {
            // Starts five characters from the end to skip the ".elf" extension, then walks
            // backwards until the first 'V'. Example: "fw_V1.2.3.elf" has length 13, index 8 is
            // '3', and the loop collects "1.2.3". A name with no 'V' before the extension gives
            // version "0".
            int index = fileName.Length - 5;
            // With a name shorter than five characters, the start index is negative, the loop is
            // skipped and "0" is returned.
            string version = "";
            while (index >= 0 && fileName[index] != 'V')
            {
                version = fileName[index] + version;
                index -= 1;
            }
            return index < 0 ? "0" : version;
        }

        /// <summary>
        /// Lowercases the name so the checks ignore case. The checks run in order, so a name
        /// containing "isc" maps to the ISC device even if it also contains one of the later
        /// substrings. A name matching none of them gives Unknown, which has no entry in the
        /// latest-version table.
        /// </summary>
        private FlashableDevice GetDeviceFromFirmware(string firmware)
        {
            firmware = firmware.ToLower();
            if (firmware.Contains("isc"))
            {
                return FlashableDevice.EvneRexISC;
            }
            else if (firmware.Contains("evnerex"))
            {
                return FlashableDevice.EvneRex;
            }
            else if (firmware.Contains("dordanor"))
            {
                return FlashableDevice.DORDANOR;
            } 
            else
            {
                return FlashableDevice.Unknown;
            }
        }
    }
}
