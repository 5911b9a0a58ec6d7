/*
 * Drives the main window: it builds the File and Help menus, runs the save, save-as, save-all,
 * export, diagnostics, user guide and about commands, and shows modal user messages and timed
 * notifications. The constructor subscribes to messenger topics, so other view models reach this
 * class by topic name only. A "MainMessageServiceRequest" carrying a MessageStore picks a message
 * layout, and closing that message answers on "MainMessageServiceResponse". Copied well
 * assignments are held here between a "CopyingWells" publish and a later "RequestCopiedWells".
 * Changes to RunMenu's active run rebuild the File menu so its labels name that run.
 */
using Jaldevan.Core.License;
using Microsoft.Win32;
using Newtonsoft.Json;
using Obnodex.Core.DataClasses;
using Obnodex.Core.Logging;
using Obnodex.Core.Messenger;
using Obnodex.Core.Services;
using Obnodex.Reporting;
using Obnodex.Reporting.ViewModels;
using Obnodex.Reporting.Views;
using Obnodex.Wpf.Commands;
using Obnodex.Wpf.Services;
using Obnodex.Wpf.Stores;
using Obnodex.Wpf.Views;
using Obnodex.WellAssignments.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Resources;
using Jaldevan.Core.Data;
using Obnodex.Wpf.Properties;

namespace Obnodex.Wpf.ViewModels
{
    /// <summary>
    /// This is the ViewModel of the MainWindow View (UI)
    /// </summary>
    public partial class MainWindowViewModel : ViewModelBase
    {
        #region PrivateFields

        /// <summary>
        /// Opacity given to the window while a modal user message is open; OnCloseUserMessage
        /// restores it to 1.
        /// </summary>
        private readonly double _windowDimValue = 0.45;
        private double _windowOpacity = 1;
        private bool _isWindowEnabled = true;
        private string _userNotificationMessageText = "User Notification Message Text";
        private string _userMessageCaption = "User Message Label";
        private string _userMessageText = "User Message Text";
        private string _userResponseText = "User Response Text";
        private double _runViewModelOpacity = 1;
        /// <summary>
        /// Holds the content views that ChangeView switches between; MultiViewOn reads its
        /// MultiView flag.
        /// </summary>
        private ContentListViewModel _contentControlListViewModel = new ContentListViewModel();
        /// <summary>
        /// One-shot timer that closes the current notification when auto close is requested; it is
        /// created in OpenUserNotification and disposed in CloseUserNotification.
        /// </summary>
        private Timer _timer = null;
        /// <summary>
        /// Stays null until the first successful OnCopyingWells, and is then replaced by each later
        /// copy.
        /// </summary>
        private Tuple<List<WellGroupViewModel>, List<WellViewModel>, Dictionary<string, string>> _copiedWellAssignmentsData;
        #endregion
        #region PublicFields

        //string name of this application
        public string MainWindowTitle { get; set; } = "TITLE";

        //this apps version
        public string ProgramVersion { get; set; } = "0.0.0";

        public string AssemblyTitle { get; set; } = "Internal";

        //This apps Copyright data
        public string CopyRight { get; set; } = "© Copyright 2021 JaldeVan. All Rights Reserved";
        /// <summary>
        /// Source of the runs that the save and export commands act on; the constructor listens to
        /// its PropertyChanged to rebuild the File menu.
        /// </summary>
        public RunMenuViewModel RunMenu { get; set; } = new RunMenuViewModel();

        // the view data for user messaging
        private bool _isNotificatonMessageVisible;
        private bool _isUserMessageVisible;
        private bool _isUserMessengerCancelVisible;
        private bool _isMainWindowFocused;
        private bool _isRunMenuFocused;
        private bool _isUserResponseVisible;

        /// <summary>
        /// Bound menu list; its first entry is SaveMenuItems, which RunMenu_PropertyChanged removes
        /// and reinserts at index 0.
        /// </summary>
        private ObservableCollection<MenuItemViewModel> _menuItems;
        private MenuItemViewModel _saveMenuItems;
        #endregion

        #region Commands
        public ICommand CloseUserMessageCommand { get; private set; }
        public ICommand CloseNotificationMessageCommand { get; private set; }
        public ICommand ClosingCommand { get; private set; }
        public ICommand SaveDiagnosticInformationCommand { get; private set; }
        public ICommand SaveRunCommand { get; private set; }
        public ICommand SaveAsRunCommand { get; private set; }
        public ICommand SaveAllRunsCommand { get; private set; }
        public ICommand FileButtonClickedCommand { get; private set; }
        public ICommand ExportRunReportCommand { get; private set; }
        public ICommand ExportAllRunsReportCommand { get; private set; }
        public ICommand AboutCommand { get; private set; }
        public ICommand UserGuideCommand { get; private set; }
        #endregion

        #region Public Properties
        /// <summary>
        /// Raises no change notification, so the data reaches other view models through the
        /// "ServingCopiedWells" reply rather than through a binding.
        /// </summary>
        public Tuple<List<WellGroupViewModel>, List<WellViewModel>, Dictionary<string, string>> CopiedWellAssignmentsData
        {
            get => _copiedWellAssignmentsData;
            set
            {
                if (_copiedWellAssignmentsData != value)
                {
                    _copiedWellAssignmentsData = value;
                }
            }
        }

        public double WindowOpacity
        {
            get => _windowOpacity;
            set
            {
                if (_windowOpacity != value)
                {
                    _windowOpacity = value;
                    NotifyOnPropertyChanged(nameof(WindowOpacity));
                }
            }
        }
        public bool IsWindowEnabled
        {
            get => _isWindowEnabled;
            set
            {
                if (_isWindowEnabled != value)
                {
                    _isWindowEnabled = value;
                    NotifyOnPropertyChanged(nameof(IsWindowEnabled));
                }
            }
        }
        public bool IsNotificatonMessageVisible
        {
            get => _isNotificatonMessageVisible;
            set
            {
                if (_isNotificatonMessageVisible != value)
                {
                    _isNotificatonMessageVisible = value;
                    NotifyOnPropertyChanged(nameof(IsNotificatonMessageVisible));
                }
            }
        }
        public string UserNotificationMessageText
        {
            get => _userNotificationMessageText;
            set
            {
                if (_userNotificationMessageText != value)
                {
                    _userNotificationMessageText = value;
                    NotifyOnPropertyChanged(nameof(UserNotificationMessageText));
                }
            }
        }
        public bool IsUserMessageVisible
        {
            get => _isUserMessageVisible;
            set
            {
                if (_isUserMessageVisible != value)
                {
                    _isUserMessageVisible = value;
                    NotifyOnPropertyChanged(nameof(IsUserMessageVisible));
                }
            }
        }
        public bool IsUserMessengerCancelVisible
        {
            get => _isUserMessengerCancelVisible;
            set
            {
                if (_isUserMessengerCancelVisible != value)
                {
                    _isUserMessengerCancelVisible = value;
                    NotifyOnPropertyChanged(nameof(IsUserMessengerCancelVisible));
                }
            }
        }

        public bool IsMainWindowFocused
        {
            get => _isMainWindowFocused;
            set
            {
                if (_isMainWindowFocused != value)
                {
                    _isMainWindowFocused = value;
                    NotifyOnPropertyChanged(nameof(IsMainWindowFocused));
                }
            }
        }

        public bool IsRunMenuFocused
        {
            get => _isRunMenuFocused;
            set
            {
                if (_isRunMenuFocused != value)
                {
                    _isRunMenuFocused = value;
                    NotifyOnPropertyChanged(nameof(IsRunMenuFocused));
                }
            }
        }
        public string UserMessageCaption
        {
            get => _userMessageCaption;
            set
            {
                if (_userMessageCaption != value)
                {
                    _userMessageCaption = value;
                    NotifyOnPropertyChanged(nameof(UserMessageCaption));
                }
            }
        }
        public string UserMessageText
        {
            get => _userMessageText;
            set
            {
                if (_userMessageText != value)
                {
                    _userMessageText = value;
                    NotifyOnPropertyChanged(nameof(UserMessageText));
                }
            }
        }
        public string UserResponseText
        {
            get => _userResponseText;
            set
            {
                if (_userResponseText != value)
                {
                    _userResponseText = value;
                    NotifyOnPropertyChanged(nameof(UserResponseText));
                }
            }
        }
        public bool IsUserResponseVisible
        {
            get => _isUserResponseVisible;
            set
            {
                if (_isUserResponseVisible != value)
                {
                    _isUserResponseVisible = value;
                    NotifyOnPropertyChanged(nameof(IsUserResponseVisible));
                }
            }
        }
        public double RunViewModelOpacity
        {
            get => _runViewModelOpacity;
            set
            {
                if (_runViewModelOpacity != value)
                {
                    _runViewModelOpacity = value;
                    NotifyOnPropertyChanged(nameof(RunViewModelOpacity));
                }
            }
        }
        /// <summary>
        /// Raises no change notification, so replacing the collection after binding would not reach
        /// the view; menu changes are made in place with Remove and Insert instead.
        /// </summary>
        public ObservableCollection<MenuItemViewModel> MenuItems
        {
            get => _menuItems;
            set
            {
                if (_menuItems != value)
                {
                    _menuItems = value;
                }
            }
        }

        public MenuItemViewModel SaveMenuItems
        {
            get => _saveMenuItems;
            set
            {
                if (_saveMenuItems != value)
                {
                    _saveMenuItems = value;
                }
            }
        }
        /// <summary>
        /// Read-only pass-through with no notification of its own; it reflects
        /// ContentControlViewList.MultiView at the moment it is read.
        /// </summary>
        public bool MultiViewOn
        {
            get => ContentControlViewList.MultiView;
        }

        public ContentListViewModel ContentControlViewList
        {
            get => _contentControlListViewModel;
            set
            {
                if (_contentControlListViewModel != value)
                {
                    _contentControlListViewModel = value;
                    NotifyOnPropertyChanged(nameof(ContentControlViewList));
                }
            }
        }
        #endregion


        #region Constructor
        /// <summary>
        /// Commands must be created before the menu items below, because each menu item captures
        /// the command reference at construction; built in the other order, those items would hold
        /// null commands.
        /// </summary>
        public MainWindowViewModel()
        {
            // Any change to the active run rebuilds the File menu through RunMenu_PropertyChanged.
            RunMenu.PropertyChanged += RunMenu_PropertyChanged;

            CloseUserMessageCommand = new RelayCommand(CloseUserMessage);
            CloseNotificationMessageCommand = new RelayCommand(CloseNotificationMessage);
            ClosingCommand = new RelayCommand(Closing);
            SaveDiagnosticInformationCommand = new RelayCommandAsync(SaveDiagnosticInformationAsync);
            SaveRunCommand = new RelayCommandAsync(OnSaveRun);
            SaveAsRunCommand = new RelayCommand(OnSaveAsRun);
            SaveAllRunsCommand = new RelayCommandAsync(OnSaveAllRuns);
            ExportRunReportCommand = new RelayCommandAsync(OnExportRunReport);
            ExportAllRunsReportCommand = new RelayCommandAsync(OnExportAllRunsReport);
            AboutCommand = new RelayCommand(About);
            UserGuideCommand = new RelayCommand(UserGuide);

            // Each topic name must match what the publishers send exactly, since the messenger
            // matches on the string.
            MessengerService.Instance.Subscribe("MainMessageServiceRequest", OnMainMessageServiceRequest);
            MessengerService.Instance.Subscribe("LoadingRuns", OnLoadingRuns);
            MessengerService.Instance.Subscribe("CopyingWells", OnCopyingWells);
            MessengerService.Instance.Subscribe("RequestCopiedWells", OnRequestCopiedWells);
            MessengerService.Instance.Subscribe("ShowRun", OnShowingRun);

            // With no active run yet, the File menu starts with only the Open Runs entry.
            SaveMenuItems = new MenuItemViewModel
            {
                Header = "_File",
                SubItems = new ObservableCollection<MenuItemViewModel>
                {
                    new MenuItemViewModel { Header = "Open Runs", Icon="📂", Command = RunMenu.AddRunCommand },
                },
            };

            MenuItems = new ObservableCollection<MenuItemViewModel>(new List<MenuItemViewModel>
            {
                SaveMenuItems,
                new MenuItemViewModel { Header = "_Help", SubItems = new ObservableCollection<MenuItemViewModel>(new List<MenuItemViewModel>
                    {
                        new MenuItemViewModel { Header = "User Guide", Icon = "📚",Command = UserGuideCommand },
                        new MenuItemViewModel { Header = "Save Diagnostic", Icon = "🧰",Command = SaveDiagnosticInformationCommand },
                        new MenuItemViewModel { Header = "About", Icon = "ℹ️", Command = AboutCommand },
                    })
                },
            });


            // Notification for trial users
            if (License.Instance.LicenseType == LicenseType.Trial)
            {
                // Days left are rounded to a whole number with Math.Round's default to-even rule:
                // 4.6 days gives 5 and passes the check, 5.5 gives 6 and does not, 4.5 gives 4. An
                // expiry date already in the past gives zero or a negative count, which also
                // passes.
                DateTime licEndDate = License.Instance.TrialLicenseExpirationDate;
                DateTime now = DateTime.UtcNow;
                TimeSpan span = licEndDate.Subtract(now);
                double days = Math.Round(span.TotalDays, 0);
                if (days <= 5)
                {
                    MessageStore.Instance.SetCurrentMessage($"{days} days until Obnodex™️ Trial Expires!", null, MessageType.Notification, false, 5000);
                }
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Forwards the given run paths to RunMenu.AddNewRun and completes when that call does.
        /// </summary>
        public async Task AddRunFromMain(string[] runs)
        {
            await RunMenu.AddNewRun(runs);
        }

        /// <summary>
        /// Acts on the first run whose IsMenuCommandActive is set; with none, nothing happens. Runs
        /// flagged IsXponentFile always go through the save dialog, and other runs save in place.
        /// The "File Saved" message appears only when the chosen path reports success, so a
        /// cancelled dialog shows nothing.
        /// </summary>
        private async Task OnSaveRun(object obj)
        {
            var run = RunMenu.RunMenuRuns.Where(rm => rm.IsMenuCommandActive).FirstOrDefault();

            if (run != null)
            {
                var areRunsEqual = run.IsSavedStateEqual();
                bool saveSuccessful;
                if (run.IsXponentFile)
                {
                    saveSuccessful = SaveAsRun(run);
                }
                else
                {
                    saveSuccessful = await SaveRun(run);
                }

                if (saveSuccessful)
                {
                    await SetRunMessage("File Saved");
                }
            }
        }

        /// <summary>
        /// Always opens the save dialog for the first run with IsMenuCommandActive set; the result
        /// of SaveAsRun is not used, so no message follows.
        /// </summary>
        private void OnSaveAsRun(object obj)
        {
            var run = RunMenu.RunMenuRuns.Where(rm => rm.IsMenuCommandActive).FirstOrDefault();
            if (run != null)
            {
                var areRunsEqual = run.IsSavedStateEqual();
                SaveAsRun(run);
            }
        }

        /// <summary>
        /// Runs are handled one after another in menu order. A run with no LastLoadOrSaveFilePath
        /// opens a save dialog, and any other run saves in place. The completion message shows even
        /// if dialogs were cancelled or saves reported failure.
        /// </summary>
        private async Task OnSaveAllRuns(object obj)
        {
            foreach (var run in RunMenu.RunMenuRuns)
            {
                if (run != null)
                {
                    var areRunsEqual = run.IsSavedStateEqual();
                    if (run.Run.LastLoadOrSaveFilePath == null)
                    {
                        SaveAsRun(run);
                    }
                    else
                    {
                        await SaveRun(run);
                    }
                }
            }
            await SetRunMessage("Save All Complete");
        }

        /// <summary>
        /// Exports the report of the first run with IsMenuCommandActive set; with none, nothing
        /// happens.
        /// </summary>
        private async Task OnExportRunReport(object obj)
        {
            var run = RunMenu.RunMenuRuns.Where(rm => rm.IsMenuCommandActive).FirstOrDefault();
            if (run != null)
            {
                run.IsSavedStateEqual();
                await ExportRunReport(run);
            }
        }

        /// <summary>
        /// Each run opens its own export dialog in turn, and the next dialog waits until the
        /// previous export has finished.
        /// </summary>
        private async Task OnExportAllRunsReport(object obj)
        {
            foreach (var run in RunMenu.RunMenuRuns)
            {
                run.IsSavedStateEqual();
                await ExportRunReport(run);
            }
        }

        /// <summary>
        /// Looks for the guide under a Resources folder inside the application's execution path. A
        /// missing folder and a missing PDF both give the same error message, while a failure to
        /// launch is logged and gets a message about the PDF reader.
        /// </summary>
        private void UserGuide(object obj)
        {
            var appExecutionPath = EnvironmentService.Instance.GetAppExecutionPath();
            if (Directory.Exists(appExecutionPath + "\\Resources\\"))
            {
                // The first PDF whose full path contains "Obnodex" is taken, using a
                // case-sensitive match.
                var obnodexGuidePath = Directory.GetFiles(appExecutionPath + "\\Resources\\", "*.pdf").FirstOrDefault(f => f.Contains("Obnodex"));
                if (obnodexGuidePath != null)
                {
                    try
                    {
                        // Passes the PDF path to explorer, so the file opens in whatever program
                        // the system associates with PDFs.
                        Process.Start("explorer", obnodexGuidePath);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Failed to launch User Guide", ex);
                        MessageStore.Instance.SetCurrentMessage("Please ensure PDF reader installed and try again.", "Error Opening Obnodex User Guide!", MessageType.Error, true, 5000);
                    }
                }
                else
                {
                    MessageStore.Instance.SetCurrentMessage("User Guide Not Found! Please re-run Obnodex Launcher and Repair Installation.", "Error Opening Obnodex User Guide!", MessageType.Error, true, 5000);
                    return;
                }
            }
            else
            {
                MessageStore.Instance.SetCurrentMessage("User Guide Not Found! Please re-run Obnodex Launcher and Repair Installation.", "Error Opening Obnodex User Guide!", MessageType.Error, true, 5000);
            }
        }

        /// <summary>
        /// Shows license and version details in a modal dialog owned by the main window; the call
        /// blocks until the dialog closes.
        /// </summary>
        private void About(object obj)
        {

            AboutViewModel aboutVM = new AboutViewModel
            {
                LicenseStatus = License.Instance.LicenseStatus,
                LicenseType = License.Instance.LicenseType,
                LicenseExpirationDate = License.Instance.TrialLicenseExpirationDate,
                SoftwareVersion = ProgramVersion
            };
            AboutView view = new AboutView
            {
                DataContext = aboutVM,
            };
            Window main = Application.Current.MainWindow;
            view.Owner = main;
            view.ShowDialog();
        }

        /// <summary>
        /// Passes the command parameter on, so it becomes the reply sent to the message's
        /// requester.
        /// </summary>
        public void CloseUserMessage(object sender)
        {
            OnCloseUserMessage(sender);
        }

        /// <summary>
        /// The parameter is ignored; the same method also serves as the auto-close timer's
        /// callback, which passes null.
        /// </summary>
        public void CloseNotificationMessage(object sender)
        {
            CloseUserNotification();
        }
        /// <summary>
        /// Restores the window before replying. For an Input message the reply is the typed
        /// UserResponseText; for every other type it is the command parameter, as received.
        /// </summary>
        private void OnCloseUserMessage(object sender)
        {
            IsUserMessageVisible = false;
            WindowOpacity = 1;
            IsWindowEnabled = true;
            if (MessageStore.Instance.CurrentMessageType == MessageType.Input)
            {
                MessengerService.Instance.NotifyColleagues("MainMessageServiceResponse", UserResponseText);
            }
            else
            {
                MessengerService.Instance.NotifyColleagues("MainMessageServiceResponse", sender);
            }
        }

        /// <summary>
        /// Dims the window to _windowDimValue, 0.45, and disables it until OnCloseUserMessage
        /// undoes both.
        /// </summary>
        private void OpenUserMessage()
        {
            IsUserMessageVisible = true;
            WindowOpacity = _windowDimValue;
            IsWindowEnabled = false;
        }

        /// <summary>
        /// Disposing the timer cancels a pending auto close, so an older timer cannot hide a
        /// notification opened after it. "MessageStoreClosing" is published on every close, whether
        /// it came from the user, the timer or a newer notification.
        /// </summary>
        private void CloseUserNotification()
        {
            if (_timer != null)
            {
                _timer.Dispose();
            }
            IsNotificatonMessageVisible = false;
            MessengerService.Instance.NotifyColleagues("MessageStoreClosing", null);

        }

        /// <summary>
        /// The timer fires once after autoCloseLength milliseconds, for example 5000, because its
        /// period is Timeout.Infinite. Its callback runs on a thread-pool thread, not the UI
        /// thread. Without autoClose the notification stays until it is closed explicitly.
        /// </summary>
        private void OpenUserNotification(bool autoClose = false, int autoCloseLength = 5000)
        {
            IsNotificatonMessageVisible = true;
            if (autoClose)
            {
                _timer = new Timer(CloseNotificationMessage, null, autoCloseLength, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Builds a zip in memory from the newest error logs, the license file text and a hardware
        /// summary, then writes it in one step to the path the user picks.
        /// </summary>
        private async Task SaveDiagnosticInformationAsync(object obj)
        {
            // Suggests a name of the form "ObnodexDiagnostics_<yyyy-MM-dd_HHmmss>.zip" in UTC. A
            // cancelled dialog returns null, and then only the cursor reset at the end runs.
            string destinationFilePath = OSService.Instance.SaveFileDialog("Diagnostic File | *.zip", ".zip", "Save 'Obnodex Diagnostic' As", "ObnodexDiagnostics_" + DateTime.UtcNow.ToString("yyyy-MM-dd_HHmmss") + ".zip");
            if (destinationFilePath != null)
            {
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    var memoryFiles = new List<Tuple<string, string>>();
                    // A null LogLocation is passed on as an empty string. Any exception from here
                    // on is caught below and shown in an error dialog.
                    DirectoryInfo d = new DirectoryInfo(Logger.LogLocation ?? "");
                    // Keeps files whose names contain "error", matched case-sensitively, and
                    // orders them by name descending with case ignored, so the first entry is the
                    // one whose name sorts last.
                    var logFiles = d.GetFiles().Where(i => i.Name.Contains("error")).OrderByDescending(i => i.Name, StringComparer.OrdinalIgnoreCase);
                    List<FileInfo> errorFiles = new List<FileInfo>();
                    string month1 = "";
                    string month2 = "";

                    // Collects up to two groups. The first group is every log whose full path
                    // contains the first 11 characters of the top name. The second group uses the
                    // same rule for the first log lacking that prefix. For example, with prefixes
                    // P1 (three files), P2 (two) and P3 (one), five files are kept and P3 is
                    // dropped. A name shorter than 11 characters makes Substring throw, which the
                    // catch below handles.
                    if (logFiles.Count() > 0)
                    {
                        month1 = logFiles.ElementAt(0).Name.Substring(0, 11);
                        var firstMonthFiles = logFiles.Where(f => f.FullName.Contains(month1));
                        errorFiles.AddRange(firstMonthFiles);
                    }
                    if (logFiles.Count() > 1)
                    {
                        var otherMonthFile = logFiles.FirstOrDefault(f => !f.FullName.Contains(month1));
                        if (otherMonthFile != null)
                        {
                            month2 = otherMonthFile.Name.Substring(0, 11);
                            var secondMonthFiles = logFiles.Where(f => f.FullName.Contains(month2));
                            errorFiles.AddRange(secondMonthFiles);
                        }
                    }

                    // The hardware queries run on a thread-pool thread so the UI stays responsive.
                    // Each line is a label, the value and a CRLF.
                    var specsText = await Task.Run(() =>
                    {
                        var specsTxt = "";
                        specsTxt += "Computer Name :" + ComputerHardwareInformation.GetComputerName() + "\r\n";
                        specsTxt += "Processor Information: " + ComputerHardwareInformation.GetProcessorInformation() + "\r\n";
                        specsTxt += "Total RAM Size: " + ComputerHardwareInformation.GetPhysicalMemory() + "\r\n";
                        specsTxt += "No of RAM Slots: " + ComputerHardwareInformation.GetNoRamSlots() + "\r\n";
                        specsTxt += "Current Language: " + ComputerHardwareInformation.GetCurrentLanguage() + "\r\n";
                        specsTxt += "OS Information: " + ComputerHardwareInformation.GetOSInformation() + "\r\n";
                        specsTxt += "Hard Drive Make and Type: " + ComputerHardwareInformation.GetHDDModelType() + "\r\n";
                        specsTxt += "Hard Drive Serial: " + ComputerHardwareInformation.GetHDDSerialNo() + "\r\n";
                        return specsTxt;
                    });

                    // The license text is added only when the file exists, and it always gets the
                    // fixed entry name "bt-Obnodex.lic" whatever the file is called.
                    string licenseFilePath = License.Instance.LicenseFilePath;
                    if (File.Exists(licenseFilePath))
                    {
                        string licenseText = File.ReadAllText(licenseFilePath);
                        memoryFiles.Add(Tuple.Create($"{"bt-Obnodex.lic"}", licenseText));
                    }
                    foreach (var errorFile in errorFiles)
                    {
                        string fileName = Path.GetFileName(errorFile.FullName);
                        string fileText = "";
                        // FileShare.ReadWrite lets the log be read while another handle still has
                        // it open for writing.
                        using (FileStream fs = new FileStream(errorFile.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (StreamReader sr = new StreamReader(fs))
                        {
                            fileText = sr.ReadToEnd();
                        }
                        if (fileText != null)
                        {
                            memoryFiles.Add(Tuple.Create($"{fileName}", fileText));
                        }

                    }
                    // Entry order in the archive is license first, then the error logs, then
                    // SystemSpecs.txt.
                    memoryFiles.Add(Tuple.Create($"{"SystemSpecs.txt"}", specsText));
                    // The archive is built with leaveOpen set to true so the memory stream
                    // survives disposal of the archive. The archive writes its central directory
                    // only on disposal, which is why the copy to disk comes after the inner using
                    // block.
                    using (var stream = new MemoryStream())
                    {
                        using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                        {

                            for (int i = 0; i < memoryFiles.Count(); i++)
                            {
                                // A null entry name becomes an empty string. Each entry's text is
                                // written with StreamWriter's default UTF-8 encoding.
                                using (var entryStream = archive.CreateEntry(memoryFiles[i].Item1 ?? "").Open())

                                using (var streamWriter = new StreamWriter(entryStream))
                                {
                                    streamWriter.Write(memoryFiles[i].Item2);
                                }
                            }
                        }
                        // FileMode.Create overwrites a file already at the chosen path.
                        using (var fileStream = new FileStream(destinationFilePath, FileMode.Create))
                        {
                            // Writing the archive left the stream positioned at its end, so it
                            // must be rewound or nothing would be copied.
                            stream.Seek(0, SeekOrigin.Begin);
                            stream.CopyTo(fileStream);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The cursor is reset before the error dialog is awaited, so the wait cursor
                    // does not stay over the dialog; the reset at the end covers success and
                    // cancel.
                    Mouse.OverrideCursor = null;
                    await MessageStore.Instance.SetDialogMessage(ex.Message, "Error Saving Diagnostics", MessageType.Error);
                    Logger.LogError("Couldn't Save Diagnostics", ex);
                }
            }
            Mouse.OverrideCursor = null;
        }


        /// <summary>
        /// Only changes to CurrentActiveMenuRun matter. The File entry is rebuilt instead of edited
        /// so its labels embed the current run name, and it is reinserted at index 0 to stay the
        /// first menu. With an active run it adds save, save-as, save-all and export entries;
        /// without one it falls back to Open Runs alone.
        /// </summary>
        private void RunMenu_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(RunMenu.CurrentActiveMenuRun))
            {
                MenuItems.Remove(SaveMenuItems);
                if (RunMenu.CurrentActiveMenuRun != null)
                {
                    SaveMenuItems = new MenuItemViewModel
                    {
                        Header = "_File",
                        SubItems = new ObservableCollection<MenuItemViewModel>
                        {
                            new MenuItemViewModel { Header = "Open Run(s)", Icon="📂", Command = RunMenu.AddRunCommand },
                            new MenuItemViewModel { IsSeparator = true },
                            new MenuItemViewModel { Header = "_Save '" + RunMenu.CurrentActiveMenuRun + "'", InputGestureText = "Ctrl+S", Icon = "💾", Command = SaveRunCommand },
                            new MenuItemViewModel { Header = "Save '" + RunMenu.CurrentActiveMenuRun + "' As", Icon = "💽", Command = SaveAsRunCommand },
                            new MenuItemViewModel { Header = "Save All", InputGestureText = "Ctrl+Shift+S", Icon = "🗃", Command = SaveAllRunsCommand },
                            new MenuItemViewModel { IsSeparator = true },
                            new MenuItemViewModel { Header = "_Export '" + RunMenu.CurrentActiveMenuRun + "' Report", InputGestureText = "Ctrl+E", Icon = "📝", Command = ExportRunReportCommand },
                        },
                    };
                }
                else
                {
                    SaveMenuItems = new MenuItemViewModel
                    {
                        Header = "_File",
                        SubItems = new ObservableCollection<MenuItemViewModel>
                        {
                             new MenuItemViewModel { Header = "Open Runs", Icon="📂", Command = RunMenu.AddRunCommand },
                        },
                    };
                }
                MenuItems.Insert(0, SaveMenuItems);
            }
        }

        /// <summary>
        /// Returns false and does nothing for anything that is not a RunViewModelBase. In multi
        /// view, the index passed on is the position of the matching run among the active runs:
        /// with active runs A, B and C and RunData equal to B's run, the index is 1. In single
        /// view, or when no run matches, it stays -1.
        /// </summary>
        public bool ChangeView(object obj)
        {
            bool success = false;
            if (obj is RunViewModelBase baseClass)
            {
                int runToShowIndex = -1;
                if (ContentControlViewList.MultiView)
                {
                    // Deferred query, evaluated once by FirstOrDefault and again by ToList, in the
                    // same order both times.
                    var activeRuns = RunMenu.RunMenuRuns.Where(r => r.IsActive);
                    var runToShow = activeRuns.FirstOrDefault(r => r.Run == baseClass.RunData);
                    runToShowIndex = activeRuns.ToList().IndexOf(runToShow);
                }
                ContentControlViewList.ContentViewVisibilityHandler(baseClass, runToShowIndex);
                success = true;
            }
            return success;
        }

        #region Run Menu Tasks
        /// <summary>
        /// Returns false when the dialog is cancelled, leaving the run untouched. After writing the
        /// file, it updates the run's location, name, save time and comparison snapshot together,
        /// so all of them describe the new file.
        /// </summary>
        private bool SaveAsRun(RunMenuItemViewModel runToSave)
        {
            string strFileNameWithoutExtension = Path.GetFileNameWithoutExtension(runToSave.RunName);
            // The dialog opens in the run's current folder, suggests its current name without
            // extension, and forces the .obnodex extension.
            var directory = Path.GetDirectoryName(runToSave.RunFileLocation);
            // The dialog opens in the run's current folder, suggests its current name without
            // extension, and forces the .obnodex extension.
            string strFullPath = OSService.Instance.SaveFileDialog("Obnodex | *.obnodex", ".obnodex", "Save '" + runToSave.RunDisplayName + "' As", strFileNameWithoutExtension, directory);
            if (strFullPath != null)
            {
                string strFileName = Path.GetFileName(strFullPath);
                runToSave.Run.SaveToFile(strFullPath, true);
                runToSave.RunFileLocation = strFullPath;
                runToSave.RunName = strFileName;
                // The save time is read back from the file system in UTC rather than taken from
                // the clock.
                runToSave.RunSaveSessionTime = File.GetLastWriteTimeUtc(strFullPath);
                // Snapshot of the just-saved run as bytes, kept as the saved state for later
                // comparison.
                runToSave.RunCompareState = runToSave.Run.SaveToByteArray();
                string runMenuDisplayName = Path.GetFileNameWithoutExtension(strFullPath);
                // RunMenu_PropertyChanged reacts to this property, so once RunMenu reports the
                // change, the File menu labels show the new name.
                RunMenu.CurrentActiveMenuRun = runMenuDisplayName;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Suggests the report name "&lt;display name&gt;_&lt;yyyy-MM-dd_HHmmss&gt;" in UTC, inside
        /// the parent folder of the run's file. A cancelled dialog does nothing.
        /// </summary>
        private async Task ExportRunReport(RunMenuItemViewModel run)
        {
            var runToSave = run;
            string saveResultType = DateTime.UtcNow.ToString("yyyy-MM-dd_HHmmss");
            var parent = System.IO.Directory.GetParent(runToSave.RunFileLocation);
            // Stripping the ".xlsx" just added leaves the display name itself, so "Plate.1" stays
            // "Plate.1".
            string suggestedFileName = Path.GetFileNameWithoutExtension($"{parent}\\{runToSave.RunDisplayName}.xlsx");

            string filePath = OSService.Instance.SaveFileDialog("Excel | *.xlsx", ".xlsx", null, suggestedFileName + "_" + saveResultType, parent.ToString());


            if (filePath != null)
            {
                // A non-modal progress window is shown and the main window is disabled during the
                // export. The finally block re-enables the window, closes the progress window and
                // refocuses the main window even when the export throws. The error dialog
                // therefore appears after the progress window is gone.
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    var exportingViewModel = new ExportingViewModel();
                    var exportView = new ExportingView
                    {
                        Owner = Application.Current.MainWindow,
                        DataContext = exportingViewModel
                    };

                    exportView.Show();
                    try
                    {
                        IsWindowEnabled = false;
                        await exportingViewModel.ExportReportAsync(runToSave.Run, filePath);
                    }
                    finally
                    {
                        IsWindowEnabled = true;
                        exportView.Close();
                        Application.Current.MainWindow.Focus();
                    }
                }
                catch (Exception ex)
                {
                    await MessageStore.Instance.SetDialogMessage(ex.Message, "Error Exporting Report!", MessageType.Error);
                    Logger.LogError("Error Generating Excel Report", ex);
                }
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Shows the text in the run menu for messageDelay milliseconds, 1500 by default, then
        /// hides it.
        /// </summary>
        private async Task SetRunMessage(string message, int messageDelay = 1500)
        {
            RunMenu.IsRunMessageVisible = true;
            RunMenu.RunsMessageText = message;
            await Task.Delay(messageDelay);
            RunMenu.IsRunMessageVisible = false;
        }
        #endregion

        #region Message Handlers

        /// <summary>
        /// The content is read as a bool. False only clears IsMainWindowFocused. True raises
        /// IsMainWindowFocused and clears it again, then sets IsRunMenuFocused, with a
        /// WaitForAppIdle call after each change. Clearing the flag again matters because the
        /// setter notifies only on a change, so without the reset the next load could not raise it.
        /// </summary>
        public void OnLoadingRuns(object content)
        {
            if (!(bool)(content as bool?))
            {
                IsMainWindowFocused = false;
                OSService.Instance.WaitForAppIdle();
                return;
            }

            Application.Current.MainWindow.Focus();
            IsMainWindowFocused = true;
            OSService.Instance.WaitForAppIdle();
            IsMainWindowFocused = false;
            OSService.Instance.WaitForAppIdle();
            IsRunMenuFocused = true;
            OSService.Instance.WaitForAppIdle();
        }

        /// <summary>
        /// Ignores anything that is not a MessageStore. The response box is hidden first, so only
        /// Input shows it. Warning does nothing. A Notification first closes any open one,
        /// cancelling its timer, before opening the new one. Error hides the cancel button,
        /// Confirmation shows it, and Input leaves it as it was last set.
        /// </summary>
        public void OnMainMessageServiceRequest(object obj)
        {
            if (obj is MessageStore message)
            {
                IsUserResponseVisible = false;
                switch (message.CurrentMessageType)
                {
                    case MessageType.Warning:
                        break;
                    case MessageType.Notification:
                        CloseNotificationMessage(null);
                        UserNotificationMessageText = message.CurrentMessage;
                        OpenUserNotification(message.AutoClose, message.AutoCloseLength);
                        break;
                    case MessageType.Error:
                        IsUserMessengerCancelVisible = false;
                        UserMessageText = message.CurrentMessage;
                        UserMessageCaption = message.CurrentCaption;
                        OpenUserMessage();
                        break;
                    case MessageType.Confirmation:
                        IsUserMessengerCancelVisible = true;
                        UserMessageText = message.CurrentMessage;
                        UserMessageCaption = message.CurrentCaption;
                        OpenUserMessage();
                        break;
                    case MessageType.Input:
                        UserMessageText = message.CurrentMessage;
                        UserMessageCaption = message.CurrentCaption;
                        IsUserResponseVisible = true;
                        OpenUserMessage();
                        break;
                }
            }
        }

        /// <summary>
        /// Only the exact tuple type is stored. Anything else is serialized to JSON and logged with
        /// its type, and the stored data stays as it was.
        /// </summary>
        public void OnCopyingWells(object obj)
        {
            if (obj is Tuple<List<WellGroupViewModel>, List<WellViewModel>, Dictionary<string, string>> wellAssignmentsData)
            {
                CopiedWellAssignmentsData = wellAssignmentsData;
            }
            else
            {
                string dataStr = JsonConvert.SerializeObject(obj);
                Logger.LogError($"WellAssignments: Error copying: {obj?.GetType()}\r\n{dataStr}");
            }
        }

        /// <summary>
        /// Replies on "ServingCopiedWells" with whatever is stored, which is null if nothing has
        /// been copied yet.
        /// </summary>
        public void OnRequestCopiedWells(object obj)
        {
            MessengerService.Instance.NotifyColleagues("ServingCopiedWells", CopiedWellAssignmentsData);
        }


        /// <summary>
        /// Wraps ChangeView in a wait cursor, with a WaitForAppIdle call around each step;
        /// ChangeView's result is not used.
        /// </summary>
        public void OnShowingRun(object obj)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            OSService.Instance.WaitForAppIdle();
            ChangeView(obj);
            OSService.Instance.WaitForAppIdle();
            Mouse.OverrideCursor = null;
            OSService.Instance.WaitForAppIdle();
        }
        #endregion
        #endregion
    }
}
