/*
 * Backs the main window: the File and Help menus, save, export and diagnostic commands, the modal
 * message overlay and the auto-closing notification banner, undo and redo, and a shared buffer of
 * copied well assignments. Requests reach it in two ways: bound commands, and messenger topics
 * subscribed in the constructor. Run state is kept by RunMenu, and the visible run views are kept
 * by ContentControlViewList. A MessageStore request sets the overlay text and visibility
 * properties, and the reply goes back out on "MainMessageServiceResponse" when the overlay is
 * closed. Save and export always act on the run whose IsMenuCommandActive is set, and the File
 * menu is rebuilt whenever RunMenu reports a new CurrentActiveMenuRun.
 */
using DevExpress.Mvvm;
using Jaldevan.Core.License;
using Obnodex.Core;
using LoggerExtensions = Obnodex.Core.LoggerExtensions;
using Obnodex.Core.DataClasses;
using Obnodex.Core.Messenger;
using Obnodex.Core.Services;
using Obnodex.Reporting;
using Obnodex.Reporting.ViewModels;
using Obnodex.Reporting.Views;
using Obnodex.Wpf.Commands;
using Obnodex.Wpf.Views;
using Obnodex.WellAssignments.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using License = Jaldevan.Core.License.License;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using Jaldevan.Core.Wpf.Services;
using Obnodex.Core.Stores;
using Newtonsoft.Json;
using Serilog;

namespace Obnodex.Wpf.ViewModels
{
    public class MainWindowViewModel : RunViewModelBase
    {
        /// <summary>
        /// Opacity given to the window while the modal user message is open. OpenUserMessage
        /// applies it and OnCloseUserMessage restores 1.
        /// </summary>
        private readonly double _windowDimValue = 0.45;
        /// <summary>
        /// Bound window opacity. It starts fully opaque and only changes through OpenUserMessage
        /// and OnCloseUserMessage.
        /// </summary>
        private double _windowOpacity = 1f;
        private bool _isWindowEnabled = true;
        private string _userNotificationMessageText = "User Notification Message Text";
        private string _userMessageCaption = "User Message Label";
        private string _userMessageText = "User Message Text";
        private string _userResponseText = "User Response Text";
        /// <summary>
        /// One-shot timer that hides an auto-closing notification. It is replaced on each
        /// auto-close notification and disposed by CloseUserNotification.
        /// </summary>
        private System.Threading.Timer _timer;
        /// <summary>
        /// Last set of wells and well groups published on "CopyingWells". It is returned unchanged
        /// to whoever asks on "RequestCopiedWells".
        /// </summary>
        private Tuple<List<WellGroupViewModel>, List<WellViewModel>, Dictionary<string, string>> _copiedWellAssignmentsData;

        /// <summary>
        /// Nullable so the bound menu state can take the value pushed in from "UpdateUndoRedoMenu".
        /// Both flags start as false, so undo and redo begin disabled.
        /// </summary>
        private bool? _isUndoCanEnable = false;
        private bool? _isRedoCanEnable = false;

        private bool _isNotificatonMessageVisible;
        private bool _isUserMessageVisible;
        private bool _isUserMessengerCancelVisible;
        private bool _isMainWindowFocused;

        private bool _isRunMenuFocused;
        private bool _isUserResponseVisible;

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

        public ICommand UndoLastActionCommand { get; private set; }
        public ICommand RedoLastActionCommand { get; private set; }

        /// <summary>
        /// Raises no property-changed event, because the buffer is only read back through the
        /// messenger and never bound.
        /// </summary>
        public Tuple<List<WellGroupViewModel>, List<WellViewModel>, Dictionary<string, string>> CopiedWellAssignmentsData { 
            get => _copiedWellAssignmentsData;
            set
            {
                if(_copiedWellAssignmentsData != value)
                {
                    _copiedWellAssignmentsData = value;
                }
            }
        }

        /// <summary>
        /// Each setter below raises PropertyChanged only when the value really changes, so setting
        /// the same value twice does not make the bound view refresh again.
        /// </summary>
        public double WindowOpacity
        {
            get
            {
                return _windowOpacity;
            }
            set
            {
                if (_windowOpacity != value)
                {
                    _windowOpacity = value;
                    NotifyOnPropertyChanged("WindowOpacity");
                }
            }
        }

        public string MainWindowTitle { get; set; } = "TITLE";
        public string ProgramVersion { get; set; } = "0.0.0";
        public string AssemblyTitle { get; set; } = "Internal";
        public string CopyRight { get; set; } = "© Copyright 2026 JaldeVan. All Rights Reserved";
        public bool IsWindowEnabled
        {
            get
            {
                return _isWindowEnabled;
            }
            set
            {
                if (_isWindowEnabled != value)
                {
                    _isWindowEnabled = value;
                    NotifyOnPropertyChanged("IsWindowEnabled");
                }
            }
        }

        /// <summary>
        /// True while the notification banner is shown. OpenUserNotification sets it and
        /// CloseUserNotification clears it.
        /// </summary>
        public bool IsNotificatonMessageVisible
        {
            get
            {
                return _isNotificatonMessageVisible;
            }
            set
            {
                if (_isNotificatonMessageVisible != value)
                {
                    _isNotificatonMessageVisible = value;
                    NotifyOnPropertyChanged("IsNotificatonMessageVisible");
                }
            }
        }
        public string UserNotificationMessageText
        {
            get
            {
                return _userNotificationMessageText;
            }
            set
            {
                if (_userNotificationMessageText != value)
                {
                    _userNotificationMessageText = value;
                    NotifyOnPropertyChanged("UserNotificationMessageText");
                }
            }
        }
        /// <summary>
        /// True while the modal message overlay is shown. While it is true, IsWindowEnabled is
        /// false and WindowOpacity is dimmed.
        /// </summary>
        public bool IsUserMessageVisible
        {
            get
            {
                return _isUserMessageVisible;
            }
            set
            {
                if (_isUserMessageVisible != value)
                {
                    _isUserMessageVisible = value;
                    NotifyOnPropertyChanged("IsUserMessageVisible");
                }
            }
        }

        /// <summary>
        /// Shows the second (cancel) button of the overlay. Confirmation messages set it to true,
        /// and error messages set it to false.
        /// </summary>
        public bool IsUserMessengerCancelVisible
        {
            get
            {
                return _isUserMessengerCancelVisible;
            }
            set
            {
                if (_isUserMessengerCancelVisible != value)
                {
                    _isUserMessengerCancelVisible = value;
                    NotifyOnPropertyChanged("IsUserMessengerCancelVisible");
                }
            }
        }

        /// <summary>
        /// Driven by OnLoadingRuns to take keyboard focus off the main window and put it back while
        /// runs are loading.
        /// </summary>
        public bool IsMainWindowFocused
        {
            get
            {
                return _isMainWindowFocused;
            }
            set
            {
                if (_isMainWindowFocused != value)
                {
                    _isMainWindowFocused = value;
                    NotifyOnPropertyChanged("IsMainWindowFocused");
                }
            }
        }

        /// <summary>
        /// Set by OnLoadingRuns after loading ends, so that the run menu takes focus and its
        /// buttons can be used again.
        /// </summary>
        public bool IsRunMenuFocused
        {
            get => _isRunMenuFocused;
            set
            {
                if (_isRunMenuFocused != value)
                {
                    _isRunMenuFocused = value;
                    NotifyOnPropertyChanged("IsRunMenuFocused");
                }
            }
        }

        public string UserMessageCaption
        {
            get
            {
                return _userMessageCaption;
            }
            set
            {
                if (_userMessageCaption != value)
                {
                    _userMessageCaption = value;
                    NotifyOnPropertyChanged("UserMessageCaption");
                }
            }
        }
        public string UserMessageText
        {
            get
            {
                return _userMessageText;
            }
            set
            {
                if (_userMessageText != value)
                {
                    _userMessageText = value;
                    NotifyOnPropertyChanged("UserMessageText");
                }
            }
        }

        /// <summary>
        /// Text typed in the overlay for Input messages. OnCloseUserMessage sends it back as the
        /// response in place of the command parameter.
        /// </summary>
        public string UserResponseText
        {
            get
            {
                return _userResponseText;
            }
            set
            {
                if (_userResponseText != value)
                {
                    _userResponseText = value;
                    NotifyOnPropertyChanged("UserResponseText");
                }
            }
        }

        /// <summary>
        /// Reset to false on every incoming message request, and set to true again only for Input
        /// messages.
        /// </summary>
        public bool IsUserResponseVisible
        {
            get
            {
                return _isUserResponseVisible;
            }

            set
            {
                if (_isUserResponseVisible != value)
                {
                    _isUserResponseVisible = value;
                    NotifyOnPropertyChanged("IsUserResponseVisible");
                }
            }
        }

        /// <summary>
        /// Set from "UpdateUndoRedoMenu": Item1 of the tuple feeds this flag and Item2 feeds
        /// IsRedoCanEnable.
        /// </summary>
        public bool? IsUndoCanEnable { get => _isUndoCanEnable;
            set
            {
                if(_isUndoCanEnable != value)
                {
                    _isUndoCanEnable = value;
                    NotifyOnPropertyChanged(nameof(IsUndoCanEnable));
                }
            }
        }

        public bool? IsRedoCanEnable { get => _isRedoCanEnable;
            set
            {
                if(_isRedoCanEnable != value)
                {
                    _isRedoCanEnable = value;
                    NotifyOnPropertyChanged(nameof(IsRedoCanEnable));
                }
            }
        }

        private double _runViewModelOpacity = 1f;
        /// <summary>
        /// Raises property-changed notifications, but nothing in this class sets it after its
        /// initial value of 1.
        /// </summary>
        public double RunViewModelOpacity
        {
            get
            {
                return _runViewModelOpacity;
            }
            set
            {
                if (_runViewModelOpacity != value)
                {
                    _runViewModelOpacity = value;
                    NotifyOnPropertyChanged("RunViewModelOpacity");
                }
            }
        }


        /// <summary>
        /// Holds the open runs and the current active run. The constructor subscribes to its
        /// PropertyChanged to keep the File menu headers in step.
        /// </summary>
        public RunMenuViewModel RunMenu { get; set; }

        private ObservableCollection<MenuItemViewModel> _menuItems;
        /// <summary>
        /// The setter raises no notification. Menu updates reach the view through changes to the
        /// collection itself, as in RunMenu_PropertyChanged.
        /// </summary>
        public ObservableCollection<MenuItemViewModel> MenuItems
        {
            get { return _menuItems; }
            set
            {
                if (_menuItems != value)
                {
                    _menuItems = value;
                }
            }
        }

        private MenuItemViewModel _saveMenuItems;
        /// <summary>
        /// The current File menu entry. It is swapped out as a whole, not edited, whenever the
        /// active run changes.
        /// </summary>
        public MenuItemViewModel SaveMenuItems
        {
            get { return _saveMenuItems; }
            set
            {
                if (_saveMenuItems != value)
                {
                    _saveMenuItems = value;
                }
            }
        }

        /// <summary>
        /// Reads straight through to the content list and raises no change notification of its own.
        /// </summary>
        public bool MultiViewOn => ContentControlViewList.MultiView;

        private ContentListViewModel _contentControlListViewModel = new ContentListViewModel();
        /// <summary>
        /// Made in the field initializer so that it exists before RunMenu is constructed.
        /// </summary>
        public ContentListViewModel ContentControlViewList
        {
            get
            {
                return _contentControlListViewModel;
            }
            set
            {
                if (_contentControlListViewModel != value)
                {
                    _contentControlListViewModel = value;
                    NotifyOnPropertyChanged("ContentControlViewList");
                }
            }
        }

        /// <summary>
        /// Wires the run menu, the commands, the messenger topics and the starting menus, and then
        /// shows a trial-expiry notice when the license is an evaluation license.
        /// </summary>
        public MainWindowViewModel() : base()
        {
            // Made after the content list (a field initializer): both handle "RemoveRun", and the
            // content list must read the run's children before the run menu clears them.
            RunMenu = new RunMenuViewModel();
            RunMenu.PropertyChanged += RunMenu_PropertyChanged;
            // Undo and redo started in any run view come back here to be dispatched.
            HistoryDispatcher = this;

            // Commands backed by async Task methods use RelayCommandAsync, and the synchronous
            // ones use RelayCommand.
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
            UndoLastActionCommand = new RelayCommand(UndoLastAction);
            RedoLastActionCommand = new RelayCommand(RedoLastAction);

            // Each topic is routed to one handler here. Closing subscribes to
            // "MainMessageServiceResponse" separately, and only for the time a dialog is open.
            MessengerService.Instance.Subscribe("MainMessageServiceRequest", OnMainMessageServiceRequest, LoggerExtensions.ThisCallSite(null, 0).file);
            MessengerService.Instance.Subscribe("LoadingRuns", OnLoadingRuns, LoggerExtensions.ThisCallSite(null, 0).file);
            MessengerService.Instance.Subscribe("CopyingWells", OnCopyingWells, LoggerExtensions.ThisCallSite(null, 0).file);
            MessengerService.Instance.Subscribe("RequestCopiedWells", OnRequestCopiedWells, LoggerExtensions.ThisCallSite(null, 0).file);
            MessengerService.Instance.Subscribe("UpdateUndoRedoMenu", OnUndoRedoMenu, LoggerExtensions.ThisCallSite(null, 0).file);
            MessengerService.Instance.Subscribe("ShowRun", OnShowingRun, LoggerExtensions.ThisCallSite(null, 0).file);
            // Starting File menu with only the open command. RunMenu_PropertyChanged replaces it
            // with the full save and export set once a run is active.
            SaveMenuItems = new MenuItemViewModel
            {
                Header = "_File",
                SubItems = new ObservableCollection<MenuItemViewModel>
                {
                    new MenuItemViewModel { Header = "Open Runs", Icon = "📂", Command = RunMenu.AddRunCommand }
                }
            };

            // File comes first and Help second. RunMenu_PropertyChanged keeps this order by
            // re-inserting File at index 0.
            MenuItems = new ObservableCollection<MenuItemViewModel>(new List<MenuItemViewModel> { SaveMenuItems,
                new MenuItemViewModel { Header = "_Help", SubItems = new ObservableCollection<MenuItemViewModel>(new List<MenuItemViewModel>
                    {
                        new MenuItemViewModel { Header = "User Guide", Icon = "📚",Command = UserGuideCommand },
                        new MenuItemViewModel { Header = "Save Diagnostic", Icon = "🧰",Command = SaveDiagnosticInformationCommand },
                        new MenuItemViewModel { Header = "About", Icon = "ℹ️", Command = AboutCommand },
                    })
                },
            });

            if (License.Instance.LicenseType == LicenseType.Evaluation)
            {
                DateTime expievedDate = License.Instance.TrialLicenseExpirationDate;
                DateTime now = DateTime.UtcNow;
                TimeSpan ts = expievedDate.Subtract(now);
                // The remaining time is rounded to whole days. For example, 4.6 days rounds to 5
                // and shows the notice, while 5.6 rounds to 6 and shows nothing. An expiry date
                // already in the past gives a negative count, which also passes the check below.
                double differedDays = Math.Round(ts.TotalDays, 0);

                if (differedDays <= 5)
                {
                    MessageStore.Instance.SetCurrentMessage($"{differedDays} days until Obnodex\u2122\ufe0f Trial Expires!");
                }
            }
        }
        /// <summary>
        /// Takes a Tuple&lt;bool, bool&gt; meaning (can undo, can redo) and copies it into the two
        /// bound flags.
        /// </summary>
        private void OnUndoRedoMenu(object obj)
        {
            var tobj = (Tuple<bool, bool>)obj;
            if(tobj != null)
            {
                IsUndoCanEnable = tobj.Item1;
                IsRedoCanEnable = tobj.Item2;
            }
        }

        /// <summary>
        /// Entry point for opening runs from outside the view model, such as the paths given when
        /// the app starts. It hands them straight to RunMenu.
        /// </summary>
        public async Task AddRunFromMain(string[] runs)
        {
            await RunMenu.AddNewRun(runs);
        }
        /// <summary>
        /// Saves the active run: the first run whose IsMenuCommandActive is set. If no run is
        /// active, nothing is done and no message is shown.
        /// </summary>
        private async Task OnSaveRun(object obj)
        {
            var currentRun = RunMenu.RunMenuRuns.Where(rm => rm.IsMenuCommandActive).FirstOrDefault();

            if (currentRun != null)
            {
                currentRun.IsSavedStateEqual();

                var saved = false;
                // Runs from that format always go through Save As, which asks for a .obnodex path
                // instead of writing back to RunFileLocation.
                if (currentRun.IsXponentFile)
                {
                    saved = SaveAsRun(currentRun);
                }
                else
                {
                    saved = await SaveRun(currentRun);
                }

                // The "File Saved" banner is shown only when a file was written. A cancelled Save
                // As dialog shows nothing.
                if (saved)
                {
                    await SetRunMessage("File Saved");
                }
            }
        }
        /// <summary>
        /// Same as OnSaveRun, but it always prompts for a path, whatever format the run came from.
        /// </summary>
        private void OnSaveAsRun(object obj)
        {
            var currentRun = RunMenu.RunMenuRuns.Where(rm => rm.IsMenuCommandActive).FirstOrDefault();

            if (currentRun != null)
            {
                currentRun.IsSavedStateEqual();

                SaveAsRun(currentRun);
            }
        }
        /// <summary>
        /// Saves every open run in menu order. A run that has been loaded or saved before is
        /// written in place, and any other run opens its own Save As dialog.
        /// </summary>
        private async Task OnSaveAllRuns(object obj)
        {
            foreach (var run in RunMenu.RunMenuRuns)
            {
                if (run != null)
                {

                    run.IsSavedStateEqual();
                    //Saves without prompting if a save file has been associated with the run, otherwise 
                    //Prompt the user request for a file save location/name.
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

            // Shown after the loop ends, even if some Save As dialogs were cancelled.
            await SetRunMessage("Save All Complete");
        }
        /// <summary>
        /// Exports the Excel report of the active run only. If no run is active, nothing is done.
        /// </summary>
        private async Task OnExportRunReport(object obj)
        {
            var currentRun = RunMenu.RunMenuRuns.Where(rm => rm.IsMenuCommandActive).FirstOrDefault();

            if (currentRun != null)
            {
                currentRun.IsSavedStateEqual();

                await ExportRunReport(currentRun);
            }
        }
        /// <summary>
        /// Exports the runs one after another. Each run opens its own file dialog and progress
        /// window before the next run starts.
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
        /// Opens the user guide PDF from the Resources folder under the app's execution path. A
        /// missing folder and a missing file give the same error message.
        /// </summary>
        private void UserGuide(object obj)
        {
            
            string path = EnvironmentService.Instance.GetAppExecutionPath();
            if (Directory.Exists(path + "\\Resources\\"))
            {
                // The first PDF in Resources whose full path contains "Obnodex" is chosen. The
                // test is case-sensitive and applies to the whole path, folders included.
                var filePath = Directory.GetFiles(path + "\\Resources\\", "*.pdf").FirstOrDefault(f => f.Contains("Obnodex"));
                if (filePath != null)
                {
                    try
                    {
                        // Passing the path to explorer opens the PDF with the system's default
                        // handler for .pdf files.
                        System.Diagnostics.Process.Start("explorer", filePath);
                    }
                    catch (Exception e)
                    {
                        Obnodex.Core.Logging.Logger.LogError("Failed to launch User Guide", e);
                        MessageStore.Instance.SetCurrentMessage("Please ensure PDF reader installed and try again.", "Error Opening Obnodex User Guide!", MessageType.Error, true);
                    }
                }
                else
                {
                    MessageStore.Instance.SetCurrentMessage("User Guide Not Found! Please re-run Obnodex Launcher and Repair Installation.", "Error Opening Obnodex User Guide!", MessageType.Error, true);
                    return;
                }
            }
            else
            {
                MessageStore.Instance.SetCurrentMessage("User Guide Not Found! Please re-run Obnodex Launcher and Repair Installation.", "Error Opening Obnodex User Guide!", MessageType.Error, true);
            }
        }
        /// <summary>
        /// Shows the About dialog with the current license status, type and trial expiry, plus
        /// ProgramVersion.
        /// </summary>
        private void About(object obj)
        {
            AboutViewModel aboutVM = new AboutViewModel();
            aboutVM.LicenseStatus = License.Instance.LicenseStatus;
            aboutVM.LicenseType = License.Instance.LicenseType;
            aboutVM.LicenseExpirationDate = License.Instance.TrialLicenseExpirationDate;
            aboutVM.SoftwareVersion = this.ProgramVersion;
            var aboutView = new AboutView() { DataContext = aboutVM };
            var owner = Application.Current.MainWindow;
            aboutView.Owner = owner;
            // ShowDialog is modal, so this call returns only after the About window is closed.
            aboutView.ShowDialog();
        }

        /// <summary>
        /// Handles a request to close the main window. If any run has unsaved changes, a
        /// confirmation dialog listing them decides whether closing goes on. Otherwise the window
        /// is allowed to close and every run is disposed straight away.
        /// </summary>
        public async void Closing(object obj)
        {
            // Builds a comma-separated list of display names of runs that differ from their saved
            // state. For example, two unsaved runs A and B give "A, B".
            var unsavedRuns = "";

            foreach (var run in RunMenu.RunMenuRuns)
            {
                if (!run.IsSavedStateEqual(true))
                {
                    if (unsavedRuns.Length > 0)
                    {
                        unsavedRuns += ", ";
                    }

                    unsavedRuns += run.RunDisplayName;
                }
            }

            if (unsavedRuns.Length > 0)
            {
                // Subscribed before the dialog is shown, so the reply from OnCloseUserMessage
                // cannot arrive before there is a listener for it. The reply is cast to bool,
                // where true means cancel the close.
                MessengerService.Instance.Subscribe("MainMessageServiceResponse", (obj) =>
                {
                    var cancelClosing = (bool)obj;
                    // Unsubscribes on the first reply, so a later message overlay does not send
                    // its answer into this close handler.
                    MessengerService.Instance.Unsubscribe("MainMessageServiceResponse");

                    if (!cancelClosing)
                    {
                        NotifyOnWindowClosing(new CancelEventArgs(cancelClosing));
                        if (!cancelClosing)
                        {
                            // Runs are disposed only after the window has been told to close, and
                            // never when the close is cancelled.
                            foreach (var run in RunMenu.RunMenuRuns) { run.Run.Dispose();  }
                        }
                    }
                    else
                    {
                        NotifyOnWindowClosing(new CancelEventArgs(cancelClosing));
                    }

                }, LoggerExtensions.ThisCallSite(null, 0).file);

                // The unsaved run names become the dialog text. The Confirmation type shows the
                // cancel button in OnMainMessageServiceRequest.
                await MessageStore.Instance.SetDialogMessage(unsavedRuns, "Unsaved Changes!", MessageType.Confirmation);
            }
            else
            {
                // When nothing is unsaved, the close goes ahead with no prompt: the
                // CancelEventArgs is not cancelled and every run is disposed.
                NotifyOnWindowClosing(new CancelEventArgs(false));
                foreach (var run in RunMenu.RunMenuRuns) { run.Run.Dispose(); }
            }
        }

        public void CloseUserMessage(object sender)
        {
            OnCloseUserMessage(sender);
        }

        public void CloseNotificationMessage(object sender)
        {
            CloseUserNotification();
        }

        /// <summary>
        /// Restores the window, then publishes the user's answer. Input messages answer with the
        /// typed text. Every other type answers with the command parameter, which the Closing
        /// handler expects to be a bool.
        /// </summary>
        private void OnCloseUserMessage(object sender)
        {
            IsUserMessageVisible = false;
            WindowOpacity = 1f;
            IsWindowEnabled = true;

            // The type is read from the shared MessageStore, so it reflects the message that
            // opened this overlay.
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
        /// Shows the overlay, dims the window to _windowDimValue and disables it, so only the
        /// overlay can be used until OnCloseUserMessage runs.
        /// </summary>
        private void OpenUserMessage()
        {
            IsUserMessageVisible = true;
            WindowOpacity = _windowDimValue;
            IsWindowEnabled = false;
        }

        /// <summary>
        /// Stops any pending auto-close timer and hides the banner. It then announces
        /// "MessageStoreClosing" so that listeners know the notification is gone.
        /// </summary>
        private void CloseUserNotification()
        {
            if (_timer != null)
            {
                _timer.Dispose();
            }

            IsNotificatonMessageVisible = false;
            MessengerService.Instance.NotifyColleagues("MessageStoreClosing");
        }

        /// <summary>
        /// Shows the banner. When autoClose is set, a one-shot timer hides it after autoCloseLength
        /// milliseconds; for example, the default of 5000 hides it after five seconds.
        /// </summary>
        private void OpenUserNotification(bool autoClose = false, int autoCloseLength = 5000)
        {
            IsNotificatonMessageVisible = true;

            if (autoClose)
            {
                // With a period of Timeout.Infinite, the timer fires only once, and its callback
                // is CloseNotificationMessage.
                _timer = new System.Threading.Timer(CloseNotificationMessage, null, autoCloseLength, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Builds a diagnostic zip with recent error logs, the license file text and a hardware
        /// summary, and writes it to a path the user picks. Any failure is reported in an error
        /// dialog and logged.
        /// </summary>
        private async Task SaveDiagnosticInformationAsync(object obj)
        {
            // The suggested file name carries a UTC timestamp. A cancelled dialog returns null,
            // and the method then only resets the cursor.
            var fileName = OSService.Instance.SaveFileDialog("Diagnostic File | *.zip", ".zip", "Save 'Obnodex Diagnostic' As", $"ObnodexDiagnostics_{DateTime.UtcNow.ToString("yyyy-MM-dd_HHmmss")}.zip");
            if (fileName != null)
            {
                try
                {
                    // The wait cursor is cleared both in the catch block and at the end of the
                    // method, so it is reset whether the save succeeds or fails.
                    Mouse.OverrideCursor = Cursors.Wait;
                    var memoryFiles = new List<Tuple<string, string>>();
                    var d = new DirectoryInfo(Obnodex.Core.Logging.Logger.LogLocation??"");
                    // Error logs are the files whose name contains "error". They are sorted by
                    // name in descending order, ignoring case, and the first 11 characters of a
                    // name are used below as its group key.
                    var errorLogs = d.GetFiles().Where(i => i.Name.Contains("error")).OrderByDescending(i => i.Name, StringComparer.OrdinalIgnoreCase);
                    var errorFiles = new List<FileInfo>();
                    string month1 = "";
                    string month2 = "";

                    if (errorLogs.Count() > 0)
                    {
                        //filter on first error to get just errors from the 'same month'.
                        //this will also clip off some of the final growth limit exception 
                        //which will prevent zipping
                        month1 = errorLogs.ElementAt(0).Name.Substring(0, 11);
                        // Takes every file in the group of the first sorted log, matched against
                        // the full path. For example, if the sorted keys run A, A, B, C, the two A
                        // files are taken here.
                        var errors = errorLogs.Where(f => f.FullName.Contains(month1));
                        errorFiles.AddRange(errors);
                    }

                    if (errorLogs.Count() > 1)
                    {
                        //get the second month if needed to avoid to use the last log
                        //the last log could be the catastrophic log which is also the last written.
                        //this log could be too large to add and could be the reason the user has to send a diagnostic.
                        FileInfo firstD = errorLogs.FirstOrDefault(f => !f.FullName.Contains(month1));
                        if (firstD != null)
                        {
                            // Continuing the example, the second group is the B file. C and any
                            // later groups are left out of the zip.
                            month2 = firstD.Name.Substring(0, 11);
                            var errors = errorLogs.Where(f => f.FullName.Contains(month2));
                            errorFiles.AddRange(errors);
                        }
                    }

                    // Gathers the hardware details on a thread-pool thread, so the UI thread is
                    // not blocked while they are collected.
                    var hardWareInformationTask = Task.Run(() =>
                    {
                        var hInfo = "" +
     "Computer Name :" + ComputerHardwareInformation.GetComputerName() + "\r\n" +
     "Processor Information: " + ComputerHardwareInformation.GetProcessorInformation() + "\r\n" +
     "Total RAM Size: " + ComputerHardwareInformation.GetPhysicalMemory() + "\r\n" +
     "No of RAM Slots: " + ComputerHardwareInformation.GetNoRamSlots() + "\r\n" +
     "Current Language: " + ComputerHardwareInformation.GetCurrentLanguage() + "\r\n" +
     "OS Information: " + ComputerHardwareInformation.GetOSInformation() + "\r\n" +
     "Hard Drive Make and Type: " + ComputerHardwareInformation.GetHDDModelType() + "\r\n" +
     "Hard Drive Serial: " + ComputerHardwareInformation.GetHDDSerialNo() + "\r\n";

                        return hInfo;
                    });

                    string hardwareInformation = await hardWareInformationTask;

                    //Prepare a license file from current license used.
                    var liscenseObject = Jaldevan.Core.License.License.Instance;

                    var liscenseFilePath = liscenseObject.LicenseFilePath;
                    // The license file is added only if it exists on disk. It is stored in the zip
                    // as text under a fixed entry name.
                    if (File.Exists(liscenseFilePath))
                    {
                        string liscenseString = File.ReadAllText(liscenseFilePath);
                        memoryFiles.Add(Tuple.Create("bt-Obnodex.lic", liscenseString));
                    }

                    foreach (var f in errorFiles)
                    {
                        string name = Path.GetFileName(f.FullName);
                        string data = "";

                        // Opened with FileShare.ReadWrite so that a log file the logger still has
                        // open for writing can be read anyway.
                        using (var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var stream = new StreamReader(fs))
                        {
                            data = stream.ReadToEnd();
                        }

                        if (data != null)
                        {
                            memoryFiles.Add(Tuple.Create(name, data));
                        }
                    }

                    memoryFiles.Add(Tuple.Create("SystemSpecs.txt", hardwareInformation));

                    // The whole archive is built in memory first, and the target file is created
                    // only after all entries are written.
                    using (Stream mZipMemory = new MemoryStream())
                    {
                        // leaveOpen is true, so the memory stream stays usable after the archive
                        // is disposed. Disposing the archive writes its central directory, which
                        // must happen before the copy below.
                        using (var zipArchive = new ZipArchive(mZipMemory, ZipArchiveMode.Create, true))
                        {
                            //for loop iterating over entries and open stream for writing them in ZipArchive  
                            for (int i = 0; i < memoryFiles.Count(); i++)
                            {
                                using (var zipFileStream = zipArchive.CreateEntry(memoryFiles[i].Item1 ?? "").Open())
                                {
                                    using (var streamWriter = new StreamWriter(zipFileStream))
                                    {
                                        streamWriter.Write(memoryFiles[i].Item2);
                                    }
                                }
                            }
                        }
                        // FileMode.Create overwrites any existing file at the chosen path.
                        using (var fileStream = new FileStream(fileName, FileMode.Create))
                        {
                            // Rewinds to the start, because writing the archive left the stream
                            // position at its end.
                            mZipMemory.Seek(0, SeekOrigin.Begin);
                            mZipMemory.CopyTo(fileStream);
                        }
                    };
                }
                catch (Exception e)
                {
                    // The cursor is cleared before the error dialog is awaited, so the dialog is
                    // not shown with the wait cursor.
                    Mouse.OverrideCursor = null;

                    await MessageStore.Instance.SetDialogMessage(e.Message, "Error Saving Diagnostics",
                       MessageType.Error);
                    Obnodex.Core.Logging.Logger.LogError("Couldn't Save Diagnostics", e);
                }
            }

            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Rebuilds the File menu when the active run changes. With an active run, the menu gets
        /// Save, Save As, Save All and Export entries whose headers name that run. With no active
        /// run, it is cut back to the open command.
        /// </summary>
        private void RunMenu_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentActiveMenuRun")
            {
                // The entry is removed and a new one is built, rather than being edited, because
                // the headers include the run name. Re-inserting it at index 0 keeps File ahead of
                // Help.
                MenuItems.Remove(SaveMenuItems);
                if (RunMenu.CurrentActiveMenuRun != null)
                {
                    SaveMenuItems = new MenuItemViewModel
                    {
                        Header = "_File",
                        SubItems = new ObservableCollection<MenuItemViewModel>
                        {
                            new MenuItemViewModel { Header = "Open Run(s)", Icon = "📂", Command = RunMenu.AddRunCommand },
                            new MenuItemViewModel { IsSeparator = true },
                            new MenuItemViewModel { Header = "_Save '" + RunMenu.CurrentActiveMenuRun + "'", InputGestureText = "Ctrl+S", Icon = "💾", Command = SaveRunCommand },
                            new MenuItemViewModel { Header = "Save '" + RunMenu.CurrentActiveMenuRun + "' As", Icon = "💽", Command = SaveAsRunCommand },
                            new MenuItemViewModel { Header = "Save All", InputGestureText = "Ctrl+Shift+S", Icon = "🗃", Command = SaveAllRunsCommand },
                            new MenuItemViewModel { IsSeparator = true },
                            new MenuItemViewModel { Header = "_Export '" + RunMenu.CurrentActiveMenuRun + "' Report", InputGestureText = "Ctrl+E", Icon = "📝", Command = ExportRunReportCommand }
                        }
                    };
                }
                else
                {
                    SaveMenuItems = new MenuItemViewModel
                    {
                        Header = "_File",
                        SubItems = new ObservableCollection<MenuItemViewModel>
                        {
                            new MenuItemViewModel { Header = "Open Runs", Icon = "📂", Command = RunMenu.AddRunCommand },
                        }
                    };
                }

                // Inserting into the ObservableCollection is what tells the bound menu about the
                // new entry, since the MenuItems setter raises no notification.
                MenuItems.Insert(0, SaveMenuItems);
            }
        }
        /// <summary>
        /// Switches the visible content to the given run view model. It returns false only for
        /// null, and true after handing the view to the content list.
        /// </summary>
        public bool ChangeView(object obj)
        {
            var retValue = false;


            
            if (obj != null)
            {
                var baseClass = (RunViewModelBase)obj;
                var index = -1;
                // In multi-view mode, the index is the run's position among active runs, matched
                // on the run data. Otherwise, and when no active run matches, the index stays -1.
                if (ContentControlViewList.MultiView)
                {
                    var runs = RunMenu.RunMenuRuns.Where(r => r.IsActive).ToList();
                    var activeRun = runs.FirstOrDefault(r => r.Run == baseClass.RunData);
                    index = runs.IndexOf(activeRun);
                }

                ContentControlViewList.ContentViewVisibilityHandler(baseClass, index);

                retValue = true;
            }

            return retValue;
        }

        /// <summary>
        /// Asks for a .obnodex path, starting in the run's current folder with its current name.
        /// Returns false when the dialog is cancelled, leaving the run's location and name
        /// unchanged.
        /// </summary>
        private bool SaveAsRun(RunMenuItemViewModel runToSave)
        {

            var filename = Path.GetFileNameWithoutExtension(runToSave.RunName);
            var path = Path.GetDirectoryName(runToSave.RunFileLocation);

            var fileName = OSService.Instance.SaveFileDialog("Obnodex | *.obnodex", ".obnodex", $"Save '{runToSave.RunDisplayName}' As", filename, path);
            if (fileName != null)
            {
                var fileSaveName = Path.GetFileName(fileName);
                // The file is written first, and only after that are the run's location, name and
                // compare state updated to point at the new file.
                runToSave.Run.SaveToFile(fileName, true);
                runToSave.RunFileLocation = fileName;
                runToSave.RunName = fileSaveName;
                // The session time comes from the file's last-write time in UTC, not from the
                // clock, so it matches what was actually written.
                runToSave.RunSaveSessionTime = File.GetLastWriteTimeUtc(fileName);
                // Stores a byte snapshot of the run as just saved. IsSavedStateEqual compares
                // against this snapshot to decide whether the run has unsaved changes.
                runToSave.RunCompareState = runToSave.Run.SaveToByteArray();
                var fName = Path.GetFileNameWithoutExtension(fileName);
                // The active run name is set without its extension. The File menu headers are
                // rebuilt from it when RunMenu reports the change.
                RunMenu.CurrentActiveMenuRun = fName;

                return true;
            }

            return false;
        }
        /// <summary>
        /// Writes the run back to its current RunFileLocation with no prompt, then refreshes the
        /// save time and compare snapshot as SaveAsRun does. It returns true unless SaveToFile
        /// throws, in which case the exception goes to the caller.
        /// </summary>
        private async Task<bool> SaveRun(RunMenuItemViewModel runToSave)
        {
            string path = runToSave.RunFileLocation;
            string name = runToSave.RunName;

            runToSave.Run.SaveToFile(path, true);
            runToSave.RunSaveSessionTime = File.GetLastWriteTimeUtc(path);
            runToSave.RunCompareState = runToSave.Run.SaveToByteArray();

            return true;
        }
        /// <summary>
        /// Asks for an .xlsx path in the run file's folder and exports the report while a progress
        /// window is shown.
        /// </summary>
        private async Task ExportRunReport(RunMenuItemViewModel run)
        {
            var currentXprun = run;
            var now = DateTime.UtcNow.ToString("yyyy-MM-dd_HHmmss");
            string parentFolder = Directory.GetParent(currentXprun.RunFileLocation).ToString();
            // The default file name is the display name plus a UTC timestamp. For example, the
            // display name "Run7" becomes "Run7_" followed by the timestamp.
            var name = Path.GetFileNameWithoutExtension($"{parentFolder}\\{currentXprun.RunDisplayName}.xlsx");
            var fileName = OSService.Instance.SaveFileDialog("Excel | *.xlsx", ".xlsx", null, $"{name}_{now}", parentFolder);
            if (fileName != null)
            {
                Mouse.OverrideCursor = Cursors.Wait;

                try
                {
                    var exportViewModel = new ExportingViewModel();
                    var exportView = new ExportingView();
                    exportView.Owner = Application.Current.MainWindow;
                    exportView.DataContext = exportViewModel;
                    exportView.Show();


                    // The inner finally block re-enables the window, closes the progress window
                    // and gives focus back to the main window. The outer catch then shows the
                    // error, so the window is usable again before the dialog appears.
                    try
                    {
                        // Disable the application while the user waits for the excel file to be created/saved to the harddrive
                        IsWindowEnabled = false;
                        await exportViewModel.ExportReportAsync(currentXprun.Run, fileName);
                    }
                    finally
                    {
                        IsWindowEnabled = true;
                        exportView.Close();
                        //return focus to the main window after exporting the excel document
                        Application.Current.MainWindow.Focus();
                    }
                }
                catch (Exception e)
                {
                    await MessageStore.Instance.SetDialogMessage(e.Message, "Error Exporting Report!",
                        MessageType.Error);
                    Obnodex.Core.Logging.Logger.LogError("Error Generating Excel Report", e);
                }
                // Cleared after both a successful and a failed export, but reached only when a
                // file name was chosen.
                Mouse.OverrideCursor = null;
            }
        }
        /// <summary>
        /// Shows a short status line in the run menu, then hides it after messageDelay
        /// milliseconds; with the default of 1500, that is one and a half seconds. It is awaited,
        /// so callers resume only once the message is hidden.
        /// </summary>
        private async Task SetRunMessage(string message, int messageDelay = 1500)
        {
            RunMenu.IsRunMessageVisible = true;
            RunMenu.RunsMessageText = message;
            await Task.Delay(messageDelay);
            RunMenu.IsRunMessageVisible = false;
        }

        /// <summary>
        /// Dispatches an undo or redo state. An int, a string[] or a Tuple&lt;string, object&gt;
        /// goes to RunMenu first. A null result, or any other type, goes on to the content list,
        /// and whatever that returns is the result.
        /// </summary>
        public override object HistoryAction(object state)
        {
            object results = null;

            //Changing the number of runs is always Main VM function and the main view basically nothing else will change since updates to the rest of the running are 
            //done via messenger
            if (state.GetType() == typeof(int) || state.GetType() == typeof(string[]) || state.GetType() == typeof(Tuple<string, object>))
            {
                results = RunMenu.HistoryAction(state);

            }
            if (results == null)
            {
                //Most of the rest of the undo redo response is sent to the ContentListViewModel (which handles the ContentViewModels)
                //The list view ONLY deals with Content View History Action.
                results = _contentControlListViewModel.HistoryActionHelper(state);
            }

            return results;
        }
        /// <summary>
        /// Shows a wait cursor around the base undo. If the base call throws, the cursor is not
        /// reset.
        /// </summary>
        private void UndoLastAction(object obj)
        {
            OSService.Instance.SetMouseCursor(Cursors.Wait);
            base.UndoLastAction(obj);
            OSService.Instance.SetMouseCursor(null);
        }

        /// <summary>
        /// Same wrapper as UndoLastAction, but for redo, and public.
        /// </summary>
        public void RedoLastAction(object obj)
        {
            OSService.Instance.SetMouseCursor(Cursors.Wait);
            base.RedoLastAction(obj);
            OSService.Instance.SetMouseCursor(null);
        }

        /// <summary>
        /// Handles "LoadingRuns" with a bool: false when loading starts and true when it ends.
        /// </summary>
        public void OnLoadingRuns(object content)
        {
            //Remove Focus from the main window when attidempting to disable all buttons
            //Messaging / looping is not reliable enough to get rid of the small amount of time required to remove focus.
            //By Removing Focus, the buttons will stay disabled until window is reactivated 
            if (!(content as bool?).Value)
            {
                IsMainWindowFocused = false;
                OSService.Instance.WaitForAppIdle();
                return;
            }

            // Focus moves to the main window and then off it, with the UI flushed after each step,
            // before the run menu is focused.
            Application.Current.MainWindow.Focus();
            IsMainWindowFocused = true;
            OSService.Instance.WaitForAppIdle();
            IsMainWindowFocused = false;
            OSService.Instance.WaitForAppIdle();

            //Focusing on the RunMenu will enable the buttons so the user interacts with user notification
            IsRunMenuFocused = true;
            OSService.Instance.WaitForAppIdle();
        }

        /// <summary>
        /// Shows a MessageStore request in the notification banner or the modal overlay, depending
        /// on its type. Any other payload, or an unknown type, is ignored.
        /// </summary>
        public void OnMainMessageServiceRequest(object obj)
        {
            var store = obj as MessageStore;
            if (store != null)
            {
                IsUserResponseVisible = false;
                switch (store.CurrentMessageType)
                {
                    // Closes any earlier banner first, so that its auto-close timer cannot hide
                    // the new one too early.
                    case MessageType.Notification:
                        CloseNotificationMessage(null);
                        UserNotificationMessageText = store.CurrentMessage;
                        OpenUserNotification(store.AutoClose, store.AutoCloseLength);
                        break;
                    case MessageType.Error:
                        IsUserMessengerCancelVisible = false;
                        UserMessageText = store.CurrentMessage;
                        UserMessageCaption = store.CurrentCaption;
                        OpenUserMessage();
                        break;
                    case MessageType.Confirmation:
                        IsUserMessengerCancelVisible = true;
                        UserMessageText = store.CurrentMessage;
                        UserMessageCaption = store.CurrentCaption;
                        OpenUserMessage();
                        break;
                    // Input shows the response box but does not set IsUserMessengerCancelVisible,
                    // so the cancel button keeps whatever state it was last given.
                    case MessageType.Input:
                        UserMessageText = store.CurrentMessage;
                        UserMessageCaption = store.CurrentCaption;
                        IsUserResponseVisible = true;
                        OpenUserMessage();
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Stores wells copied from a well assignment view. Any payload other than the expected
        /// tuple is logged and leaves the buffer unchanged.
        /// </summary>
        public void OnCopyingWells(object obj)
        {
            var copiedData = obj as Tuple<List<WellGroupViewModel>, List<WellViewModel>, Dictionary<string, string>>;
            if(copiedData != null)
            {
                CopiedWellAssignmentsData = copiedData;
            }
            else
            {
                var copiedDataType = JsonConvert.SerializeObject(copiedData);
                Obnodex.Core.Logging.Logger.LogError($"WellAssignments: Error copying: {copiedDataType.GetType()}\r\n{copiedDataType}");
            }
                
        }

        /// <summary>
        /// Replies on "ServingCopiedWells" with the buffer, which is null until something has been
        /// copied.
        /// </summary>
        public void OnRequestCopiedWells(object obj)
        {
            MessengerService.Instance.NotifyColleagues("ServingCopiedWells", CopiedWellAssignmentsData);
        }

        /// <summary>
        /// Switches to the requested run view under a wait cursor. WaitForAppIdle runs between
        /// steps so that each cursor change is rendered before the next step.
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
    }
}
