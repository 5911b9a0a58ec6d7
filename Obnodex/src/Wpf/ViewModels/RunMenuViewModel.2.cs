/*
 * Manages the run menu tree for a WPF view. It loads run files that are picked in a file dialog or
 * dropped onto the view, wraps each run in a RunMenuItemViewModel, and keeps the selected, active
 * and menu-command flags on parents and children consistent. Loading goes from OnAddNewRun or
 * OnFilesDrop into AddRunsFromFilesAsync, which parses files through
 * ExtractFileDataAndAddConvertToRun and then selects a view through SelectNewRunMenuChildView and
 * SetNewActiveChild; SetNewActiveChild publishes "ShowRun". Other views drive this class through
 * messenger subscriptions for expand, close, multi-view response and remove, and the class
 * broadcasts loading, reorder and multi-view messages in turn. The state these methods share is
 * _runMenuRuns, _expectedView, _multiView and the per-item flags.
 */
using Jaldevan.Core.Data;
using Obnodex.Core.DataClasses;
using Obnodex.Core.DataService;
using Obnodex.Core.LuminexCsv.Models;
using Obnodex.Core.Logging;
using Obnodex.Core.Messenger;
using Obnodex.Wpf.Behaviours;
using Obnodex.Wpf.Commands;
using Obnodex.Wpf.Helpers;
using Obnodex.Wpf.Services;
using Obnodex.Wpf.Stores;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Obnodex.Wpf.ViewModels
{
    /// <summary>
    /// Implements IFilesDrop so that a drop behaviour can hand file paths to OnFilesDrop.
    /// </summary>
    public class RunMenuViewModel : ViewModelBase, IFilesDrop
    {
        /// <summary>
        /// Read and cleared in TreeViewMouseLeftButtonUp; while it is true, a mouse-up does not
        /// select a child view.
        /// </summary>
        private bool _dragged;
        /// <summary>
        /// Cap on parents flagged IsActive at the same time. IsActiveLimitReached checks it, and it
        /// also caps how many newly loaded runs are queued for selection.
        /// </summary>
        private int _activeMaxLimit = 4;
        /// <summary>
        /// Cap on entries in the run menu. The check inside the loading loop stops adding runs once
        /// the count reaches this value.
        /// </summary>
        private int _runMenuMaxLimit = 50;
        private bool _isRunMessageVisible = false;
        private object _expectedView;
        /// <summary>
        /// Progress text shown while runs load; it is restored to this value when a load ends or
        /// fails.
        /// </summary>
        private string _runsMessageText = "Loading ...";
        /// <summary>
        /// When true, SelectNewRunMenuChildView keeps the other runs active instead of resetting
        /// the menu. MultiViewChange flips this field directly.
        /// </summary>
        private bool _multiView;
        /// <summary>
        /// Display name of the run whose IsMenuCommandActive flag is set, or null when no run has
        /// it.
        /// </summary>
        private string _currentActiveMenuRun;
        private FullyObservableCollection<RunMenuItemViewModel> _runMenuRuns = new FullyObservableCollection<RunMenuItemViewModel>();

        // ICommands defined within RunMenuViewModel
        public ICommand AddRunCommand { get; private set; }
        public ICommand CollapseAllRunsCommand { get; private set; }
        public ICommand ExpandAllRunsCommand { get; private set; }
        public ICommand MouseDragReOrderRunCommand { get; private set; }
        public ICommand MultiViewChangeCommand { get; private set; }
        public ICommand MultiViewOrientationCommand { get; private set; }
        public ICommand TreeViewMouseLeftButtonUpCommand { get; private set; }

        // ViewModel Properties
        public bool IsRunMessageVisible
        {
            get => _isRunMessageVisible;
            set { _isRunMessageVisible = value; base.NotifyOnPropertyChanged(nameof(IsRunMessageVisible)); }
        }

        public string RunsMessageText
        {
            get => _runsMessageText;
            set { _runsMessageText = value; base.NotifyOnPropertyChanged(nameof(RunsMessageText)); }
        }

        public object ExpectedView
        {
            get => _expectedView;
            set
            {
                // For an object-typed property this is a reference comparison, so a notification
                // is raised only when a different instance is assigned. OnCloseContentView and
                // OnExpandContent write _expectedView directly and raise no notification.
                if (_expectedView != value)
                {
                    _expectedView = value;
                    base.NotifyOnPropertyChanged(nameof(ExpectedView));
                }
            }
        }

        public bool MultiView
        {
            get => _multiView;
            set { _multiView = value; base.NotifyOnPropertyChanged(nameof(MultiView)); }
        }

        // Run Data
        public RunData SelectedRunModel { get; internal set; } = null;

        public string CurrentActiveMenuRun
        {
            get => _currentActiveMenuRun;
            set
            {
                if (_currentActiveMenuRun != value)
                {
                    _currentActiveMenuRun = value;
                    base.NotifyOnPropertyChanged(nameof(CurrentActiveMenuRun));
                }
            }
        }

        // ViewModel Collections
        public FullyObservableCollection<RunMenuItemViewModel> RunMenuRuns
        {
            get => _runMenuRuns;
            // MakeCopyAndRefreshTreeFromCopy assigns a new collection here. The notification makes
            // the bound tree rebind to the new instance.
            set { _runMenuRuns = value; base.NotifyOnPropertyChanged(nameof(RunMenuRuns)); }
        }

        // Constructor
        public RunMenuViewModel()
        {
            // Collapse, expand and tree mouse-up can run only while at least one run is loaded.
            // The orientation command needs more than one run.
            AddRunCommand = new RelayCommandAsync(OnAddNewRun);
            CollapseAllRunsCommand = new RelayCommand(CollapseAllRuns, AnyRunItems);
            ExpandAllRunsCommand = new RelayCommand(ExpandAllRuns, AnyRunItems);
            MouseDragReOrderRunCommand = new RelayCommand(MouseDragReorderRun);
            MultiViewChangeCommand = new RelayCommand(MultiViewChange);
            MultiViewOrientationCommand = new RelayCommand(MultiViewOrientationChange, MultiViewSelectable);
            TreeViewMouseLeftButtonUpCommand = new RelayCommand(TreeViewMouseLeftButtonUp, AnyRunItems);

            // Messenger
            MessengerService.Instance.Subscribe("ExpandContentView", OnExpandContent);
            // The handlers cast their payloads: ExpandContentView and CloseContentView carry a
            // RunMenuChildItemViewModel, MultiViewResponse carries a RunViewModelBase or null, and
            // RemoveRun carries a RunMenuItemViewModel.
            MessengerService.Instance.Subscribe("MultiViewResponse", OnMultiViewOff);
            MessengerService.Instance.Subscribe("CloseContentView", OnCloseContentView);
            MessengerService.Instance.Subscribe("RemoveRun", OnRemoveRun);
        }

        // Command
        private async Task OnAddNewRun(object obj)
        {
            var files = GetFileFromUserPrompt();
            await AddNewRun(files);
        }

        /// <summary>
        /// Add new get file(s) and add to run menu.
        /// </summary>
        /// <param name="files"></param>
        public async Task AddNewRun(string[] files)
        {
            // Add Runs to application
            try
            {
                await AddRunsFromFilesAsync(files);
            }
            catch (Exception e)
            {
                // Any exception that escapes AddRunsFromFilesAsync aborts the rest of the batch.
                // The loading indicator and progress text are reset here, because the normal reset
                // at the end of AddRunsFromFilesAsync is skipped.
                MessageStore.Instance.SetCurrentMessage($"Aborting Adding Runs. Critical Error Loading.\r\n\r\n{e.Message}", $"Error Adding Runs!", MessageType.Error, true, 5000);
                Logger.LogError("Error Loading Runs", e);
                this.IsRunMessageVisible = false;
                MessengerService.Instance.NotifyColleagues("LoadingRuns", false);
                this.RunsMessageText = $"Loading ...";
            }
        }

        // Command
        private void CollapseAllRuns(object obj)
        {
            // Collapse all Run Menu Items
            foreach (var r in RunMenuRuns)
            {
                // After every parent is collapsed, the first selected parent, or null when none is
                // selected, goes to ClearIsSelectedFromRunMenu so that hidden children lose their
                // selection. A null parent takes the copy-and-rebuild path.
                r.IsExpanded = false;
            }

            // Get selected
            var selectedParentRun = RunMenuRuns.FirstOrDefault(r => r.IsSelected);

            // Set all non Selected Children to Null
            ClearIsSelectedFromRunMenu(selectedParentRun);
        }

        /// <summary>
        /// Only opens the tree nodes; selection and active flags are left unchanged.
        /// </summary>
        private void ExpandAllRuns(object obj)
        {
            foreach (var r in RunMenuRuns)
            {
                r.IsExpanded = true;
            }
        }

        /// <summary>
        /// The payload is a Tuple whose first item is the dragged run and whose second item is the
        /// drop target.
        /// </summary>
        private void MouseDragReorderRun(object obj)
        {
            // Run Menu Item
            var tuple = (Tuple<object, object>)obj;
            var dragDropItem = (RunMenuItemViewModel)tuple.Item1;
            var itemTarget = (RunMenuItemViewModel)tuple.Item2;

            var fromIndex = RunMenuRuns.IndexOf(dragDropItem);
            var targetIndex = RunMenuRuns.IndexOf(itemTarget);
            // The target index is read before the removal, so the dragged run lands at the
            // target's old index. With runs [A,B,C,D], dragging A onto C gives targetIndex 2, the
            // list becomes [B,C,D] after removal, and inserting gives [B,C,A,D]. Dragging D onto B
            // gives [A,D,B,C].
            RunMenuRuns.Remove(dragDropItem);
            RunMenuRuns.Insert(targetIndex, dragDropItem);

            // Content View
            var contentTargetNames = new Tuple<string, string>(dragDropItem.RunName, itemTarget.RunName);
            // The content view is told the dragged and target run names, in that order, so it can
            // match the new menu order.
            MessengerService.Instance.NotifyColleagues("ReOrderContentView", contentTargetNames);
        }

        private void MultiViewChange(object obj)
        {
            // Flips the multi-view flag and broadcasts the new value to any listeners.
            _multiView = !_multiView;
            MessengerService.Instance.NotifyColleagues("MultiViewSelect", _multiView);
        }

        private void MultiViewOrientationChange(object obj)
        {
            // The payload is null; only the message itself signals the orientation change.
            MessengerService.Instance.NotifyColleagues("MultiViewOrientationChange", null);
        }

        private void TreeViewMouseLeftButtonUp(object obj)
        {
            if (obj == null) return;

            if (!_dragged)
            {
                var objType = obj.GetType();
                // Only an exact RunMenuChildItemViewModel opens a view. A click on a parent node
                // does nothing here, and _dragged is cleared after every call whose argument is
                // not null.
                if (!_dragged && objType == typeof(RunMenuChildItemViewModel))
                {
                    SelectNewRunMenuChildView(obj);
                }
            }
            _dragged = false;
        }

        #region Run Menu Filters

        private bool MultiViewSelectable(object obj)
        {
            // Orientation switching needs at least two loaded runs.
            return _runMenuRuns.Count > 1;
        }
        private bool AnyRunItems(object obj)
        {
            return RunMenuRuns.Count > 0;
        }

        #endregion

        #region Run Menu Selected Methods

        /// <summary>
        /// Check if number of Runs displayed is less than the maximum.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private bool IsActiveLimitReached(object obj = null)
        {
            // If 4 Runs Displayed - disable Selection
            int runsDisplayedCount = RunMenuRuns.Where(r => r.IsActive).Count();
            // Counts parents flagged IsActive. With the limit of 4, four active runs already block
            // further activation.
            if (runsDisplayedCount >= _activeMaxLimit)
            {
                return true;
            }
            return false;
        }

        private void OnRemoveRun(object obj)
        {
            // The flags are cleared before the run is removed, so nothing still bound to the item
            // reports it as active or selected.
            var rmItem = (RunMenuItemViewModel)obj;
            rmItem.IsActive = false;
            rmItem.IsSelected = false;
            var rmCItem = rmItem.Children.FirstOrDefault(c => c.IsActive);

            // Remove Run From Menu
            bool removeMenuRun = RunMenuRuns.Remove(rmItem);

            // New Setup
            if (rmItem.IsMenuCommandActive)
            {
                rmItem.IsMenuCommandActive = false;
                CurrentActiveMenuRun = null;

                // Set to new Active Run
                var activeRuns = RunMenuRuns.Where(rm => rm.Children.Any(rmc => rmc.IsActive));

                // When the removed run held the menu-command role, the role moves to the first
                // remaining run that has an active child. If no such run exists,
                // CurrentActiveMenuRun stays null.
                if (activeRuns.Count() > 0)
                {
                    activeRuns.First().IsMenuCommandActive = true;
                    CurrentActiveMenuRun = activeRuns.First().RunDisplayName;
                }
                else
                {
                    CurrentActiveMenuRun = null;
                }
            }

            if (removeMenuRun)
            {
                // The references are cleared only when Remove found the item, which detaches the
                // run data and children from the removed item.
                rmItem.Run = null;
                foreach (var child in rmItem.Children)
                {
                    child.RunItemViewModel = null;
                }
                rmItem.Children = null;
                rmItem = null;
            }
        }

        /// <summary>
        /// Close Content View Handler
        /// </summary>
        /// <param name="obj"></param>
        private void OnCloseContentView(object obj)
        {
            var rmcItem = (RunMenuChildItemViewModel)obj;
            // The child stays selected but is no longer active.
            rmcItem.IsSelected = true;
            rmcItem.IsActive = false;

            // Check if closed item was also selected and de-select from tree
            if (_expectedView == rmcItem.RunItemViewModel)
            {
                // The expected view is cleared only when the closed child's view is the current
                // one.
                _expectedView = null;
            }

            // First needs a parent whose RunName equals the child's RunItemParentName; if there is
            // none, it throws InvalidOperationException.
            var rmItem = _runMenuRuns.First(rmr => rmr.RunName == rmcItem.RunItemParentName);
            rmItem.IsActive = false;
            rmItem.IsSelected = false;

            // Clear selected of tree nodes
            ClearIsSelectedFromRunMenu(rmItem);
        }

        private void OnExpandContent(object obj)
        {
            // Reset Run Menu
            ResetRunMenu();

            // ResetRunMenu has already cleared every flag, so this child and its parent become the
            // only active and selected items, which gives a single expanded view. No active-limit
            // check is made on this path.
            var rmcItem = (RunMenuChildItemViewModel)obj;
            rmcItem.IsSelected = true;
            rmcItem.IsActive = true;

            _expectedView = rmcItem.RunItemViewModel;

            var rmItem = _runMenuRuns.First(rmr => rmr.RunName == rmcItem.RunItemParentName);
            rmItem.IsActive = true;
            rmItem.IsSelected = true;
            ClearIsSelectedFromRunMenu(rmItem);
        }

        /// <summary>
        /// Multi view must be set to false by a user selecting a single view content
        /// </summary>
        /// <param name="obj"></param>
        private void OnMultiViewOff(object obj)
        {
            // A null payload is ignored.
            if (obj != null)
            {
                var vmb = (RunViewModelBase)obj;

                string modelName = vmb.RunName;
                RunMenuItemViewModel run = _runMenuRuns.FirstOrDefault(rmr => rmr.RunName == modelName);

                // Check If there are any other active After View is closed
                if (!RunMenuRuns.Any(rmr => rmr.IsActive))
                {
                    // When no run is active any more, the view is hidden and the menu is left as
                    // it is.
                    vmb.IsVisible = false;
                    return;
                }

                if (run != null)
                {
                    // The run that owns the view is re-activated directly rather than through
                    // SetNewActiveChild. No ShowRun message is sent, and IsMenuCommandActive is
                    // not changed.
                    ResetRunMenu();
                    var runChild = run.Children.FirstOrDefault(c => c.RunItemViewModel == vmb);
                    if (runChild != null)
                    {
                        runChild.IsActive = true;
                        runChild.IsSelected = true;
                        run.IsActive = true;
                        ClearIsSelectedFromRunMenu(run);
                    }
                }
                else
                {
                    if (_runMenuRuns.Count > 0)
                    {
                        // Without a matching run, the fallback re-shows the active child of the
                        // run that holds the menu-command role. This path goes through
                        // SetNewActiveChild, so ShowRun is published.
                        var parentRun = _runMenuRuns.FirstOrDefault(rmr => rmr.IsMenuCommandActive);
                        if (parentRun != null)
                        {
                            // Filtering the collection for parentRun and taking the first element
                            // yields parentRun itself.
                            var runChild = _runMenuRuns.Where(rm => rm == parentRun).ToList()[0].Children.Where(rc => rc.IsActive).FirstOrDefault();
                            if (runChild != null)
                            {
                                // The active child is looked up before this reset, because the
                                // reset clears the IsActive flag that the lookup depends on.
                                ResetRunMenu();
                                SetNewActiveChild(ref parentRun, ref runChild);
                            }
                        }
                    }
                }
            }

        }
        #endregion

        #region Files Dropping

        public void OnFilesDrop(string[] files)
        {
            // Dropped paths enter the same loading path as the Add Run command, but at
            // AddRunsFromFilesAsync rather than AddNewRun.
            AddRunsFromFilesAsync(files);
        }

        private async Task AddRunsFromFilesAsync(string[] files)
        {
            // This gate only blocks a batch when the menu is already over the limit. The per-run
            // check below then stops at 50. With 48 runs loaded and 5 files, two runs are added,
            // the third reaches the else branch, and the loop breaks.
            if (_runMenuRuns.Count <= _runMenuMaxLimit)
            {
                // Files are parsed, and duplicates and unsupported files are reported, before the
                // loading indicator appears.
                var runModels = await ExtractFileDataAndAddConvertToRun(files);

                // An empty file array returns here without showing the indicator. If files were
                // given but none loaded, the indicator is shown and then hidden again.
                if (files.Length > 0)
                {
                    this.IsRunMessageVisible = true;
                    MessengerService.Instance.NotifyColleagues("LoadingRuns", true);
                }
                else
                    return;

                // Add Loaded Runs to Run Menu View
                double totalRuns = runModels.Count;
                // Doubles make the percentage a fractional division. With 3 runs the text shows
                // 33, 67 and then 100, after rounding by N0.
                double runsCount = 0;

                // Holds up to _activeMaxLimit newly created items that are to be selected after
                // the loop.
                List<RunMenuItemViewModel> viewModelsToSet = new List<RunMenuItemViewModel>();
                // Reassigned by each type branch below. It feeds the item constructor and the file
                // time lookup.
                string runAbsoluteFilePath = "";
                foreach (var run in runModels)
                {
                    if (_runMenuRuns.Count < _runMenuMaxLimit)
                    {
                        try
                        {                            
                            // Each loaded object is either a RunModel or a RunData and is checked
                            // by exact type. Any other type leaves runData null, and that run is
                            // skipped without a message.
                            RunData runData = null;
                            string runName = "";

                            // Create Run Data based on run type.
                            if (run.GetType() == typeof(RunModel))
                            {
                                var runModel = run as RunModel;

                                // A RunModel is wrapped in a new RunData. The run name comes from
                                // the file name in its metadata, and the path comes from
                                // AbsoluteFilePath.
                                runData = new RunData(run as RunModel);

                                runName = Path.GetFileName(runModel.RunMetaData.FileName);
                                runAbsoluteFilePath = runModel.RunMetaData.AbsoluteFilePath;
                            }
                            else if (run.GetType() == typeof(RunData))
                            {
                                // A RunData is used as it is; both the name and the path come from
                                // LastLoadOrSaveFilePath.
                                runData = (RunData)run;
                                runName = Path.GetFileName(runData.LastLoadOrSaveFilePath);
                                runAbsoluteFilePath = runData.LastLoadOrSaveFilePath;
                            }

                            if (runData != null)
                            {
                                // Handle File Modified Edge Cases
                                if (runData.InfoData.SystemData.CsvFileWasModifiedOutsideProgram == true && run.GetType() == typeof(RunModel))
                                {
                                    // The warning is shown only for RunModel input, not for a
                                    // reloaded RunData.
                                    MessageStore.Instance.SetCurrentMessage("Run File(s) Modified After Instrument Export. Please Refer to Run Information ➜ System / File Information for more details!", "Run File Open Warning!", MessageType.Notification, true, 5000);
                                }

                                // Building the menu item and setting the run on every child run on
                                // a worker task. The menu collection is only changed after the
                                // await returns.
                                var runIVM = await Task.Run(() =>
                                {
                                    var model = new RunMenuItemViewModel(runName, runData, runAbsoluteFilePath);
                                    // RunSaveSessionTime is set to the file's last write time in
                                    // UTC.
                                    DateTime fileModifiedTime = File.GetLastWriteTimeUtc(runAbsoluteFilePath);
                                    model.RunSaveSessionTime = fileModifiedTime;

                                    foreach (var child in model.Children)
                                    {
                                        child.RunItemViewModel.SetRun(runData);
                                    }
                                    
                                    return model;
                                });

                                // Set max of 4 Views
                                if (viewModelsToSet.Count < _activeMaxLimit)
                                {
                                    // Only the first _activeMaxLimit successfully created items
                                    // are queued for selection.
                                    viewModelsToSet.Add(runIVM);
                                }

                                // Add to Run Menu
                                _runMenuRuns.Add(runIVM);

                                // Each run is announced as soon as it is added. Afterwards its
                                // serialized bytes are stored in RunCompareState as the initial
                                // state for later comparison.
                                MessengerService.Instance.NotifyColleagues("NewRunsAdded", runIVM);

                                // Save Initial Run State
                                runIVM.RunCompareState = runIVM.Run.SaveToByteArray();
                            }
                        }
                        catch (Exception e)
                        {
                            // A failure in one run is logged and shown in an awaited dialog, and
                            // the loop then moves on to the next run. The location text falls back
                            // to "run" for other types.
                            string fileLocation = "run";
                            if (run.GetType() == typeof(RunModel))
                            {
                                fileLocation = (run as RunModel).RunMetaData.AbsoluteFilePath;
                            }
                            else if (run.GetType() == typeof(RunData))
                            {
                                fileLocation = (run as RunData).LastLoadOrSaveFilePath;
                            }

                            Logger.LogError($"Error Setting RunData\r\nfile: {fileLocation}", e);
                            await MessageStore.Instance.SetDialogMessage($"Loading '{fileLocation}' failed.\r\n{e.Message}", "Error Loading Run!", MessageType.Error);
                        }

                        // Failed runs also advance the counter, so the progress text still reaches
                        // 100%.
                        runsCount++;
                        this.RunsMessageText = $"Runs Loading ... {(runsCount / totalRuns * 100).ToString("N0")}%";
                    }
                    else
                    {
                        // Reaching the menu limit stops the loop, and the remaining loaded runs
                        // are not added.
                        string msg_2 = "Max Runs Loaded!";
                        string title_2 = "Run Loading Error!";
                        MessageStore.Instance.SetCurrentMessage(msg_2, title_2, MessageType.Error, true, 5000);

                        break;
                    }
                }


                if (viewModelsToSet.Count > 0)
                {
                    // In multi-view mode, each queued run's first child is tried in turn, and the
                    // loop stops on the first true result. With 2 runs active and 3 new runs, the
                    // first two are activated (false each time), and the third gets "Max Runs
                    // Displayed!". In single view only the first new run is shown.
                    if (MultiView)
                    {
                        for (int i = 0; i < viewModelsToSet.Count; i++)
                        {
                            if (this.SelectNewRunMenuChildView(viewModelsToSet[i].Children[0]))
                            {
                                break;
                            }
                        }
                    }
                    else
                    {SelectNewRunMenuChildView(viewModelsToSet[0].Children[0]); }
                }

                // Clears the loading indicator and resets the progress text for the next load.
                this.IsRunMessageVisible = false;
                MessengerService.Instance.NotifyColleagues("LoadingRuns", false);
                this.RunsMessageText = $"Loading ...";
            }
            else
            {
                // The message reports the limit, the current count and the number of files in the
                // rejected batch.
                string msg_2 = $"A Maximum of {_runMenuMaxLimit} Runs Can Be Loaded.\r\n{_runMenuRuns.Count} Runs Already Loaded. Attemping to Load {files.Length} Additional Run(s).\r\nClose Open Runs or Reduce Number of Runs Attempting to Load.\r\n";
                string title_2 = "Run Loading Error!";
                MessageStore.Instance.SetCurrentMessage(msg_2, title_2, MessageType.Error, true, 5000);
            }
        }

        private string[] GetFileFromUserPrompt()
        {
            // Add Supported Filters
            var filter = "Supported Files|*csv;*.obnodex|xPonent csv files|*.csv|Obnodex files|*.obnodex";
            // Shows the OS file dialog with the csv and obnodex filters and returns the chosen
            // paths.
            var files = OSService.Instance.OpenFileDialog(filter, true);
            return files;
        }

        private bool RunExists(string absoluteFileName)
        {
            // Compares only file names, ignoring case, against each RunName. "C:\a\Run1.csv"
            // therefore counts as already open when "RUN1.CSV" from another folder is loaded.
            var fileName = Path.GetFileName(absoluteFileName);
            return RunMenuRuns.Any(r => r.RunName.Equals(fileName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Runs async sub tasks to add runs to app and show messages
        /// </summary>
        /// <param name="files">File names to load</param>        
        private async Task<List<object>> ExtractFileDataAndAddConvertToRun(string[] files)
        {
            // Collects RunModel or RunData objects in file order. Problems are gathered as text
            // and shown together in one dialog at the end.
            List<object> runModels = new List<object>();

            string fileNotSupported = "";
            string fileExists = "";
            string errorMessage = "";

            foreach (var file in files)
            {
                string fileName = Path.GetFileName(file);
                // Load File and send back to Main Shell for adding to Run Menu
                if (!String.IsNullOrEmpty(file))
                {
                    // Null or empty paths are skipped without a message.
                    try
                    {
                        // Duplicates are checked only against runs already in the menu.
                        if (!RunExists(file))
                        {
                            object newRun = null;
                            string fileExtension = Path.GetExtension(file);
                            // Extensions are compared ignoring case, so ".CSV" and ".Obnodex" are
                            // accepted.
                            if (fileExtension.Equals(".csv", StringComparison.OrdinalIgnoreCase))
                            {
                                newRun = await LuminexDataFileService.CreateAsync(file);
                            }
                            else if (fileExtension.Equals(".obnodex", StringComparison.OrdinalIgnoreCase))
                            {
                                // The loaded run comes back through the out parameter.
                                JData.LoadFromFile<RunData>(file, out RunData loadedRun);
                                newRun = loadedRun;
                            }

                            // Any other extension, and a load that returns null, lands here. The
                            // service's Errors are listed for every such file, including .obnodex
                            // files.
                            if (newRun != null)
                            {
                                runModels.Add(newRun);
                            }
                            else
                            {
                                fileNotSupported += $"Error Loading Run '{fileName}'\r\nError(s):\r\n";
                                foreach (string error in LuminexDataFileService.Errors)
                                {
                                    fileNotSupported += $"{error}\r\n";
                                }
                                fileNotSupported += Environment.NewLine;
                            }
                        }
                        else
                        {
                            // Duplicate messages are kept apart from load errors and are appended
                            // after them in the dialog.
                            fileExists += string.Format($"Error Loading Run '{fileName}'\r\nRun Already Opened In Application.");
                        }
                    }
                    catch (Exception e)
                    {
                        // Only the exception message goes to the dialog; the full exception is
                        // logged.
                        fileNotSupported += string.Format(e.Message);
                        Logger.LogError($"Error Adding File To Run", e);
                    }
                }
            }
            // Dialog to user if any error files loaded
            if (!string.IsNullOrEmpty(fileNotSupported))
            {
                // The combined text lists unsupported files first and duplicates second, and the
                // dialog is awaited before the parsed runs are returned.
                errorMessage += fileNotSupported;
            }
            if (!string.IsNullOrEmpty(fileExists))
            {
                errorMessage += fileExists;
            }
            if (!string.IsNullOrEmpty(errorMessage))
            {
                await MessageStore.Instance.SetDialogMessage(errorMessage, $"File Open Error", MessageType.Error);
            }

            return runModels;
        }

        private void ResetRunMenu()
        {
            // Clears the selected and active flags on every parent and child. IsMenuCommandActive
            // and IsExpanded are left as they are.
            foreach (var rm in _runMenuRuns)
            {
                rm.IsSelected = false;
                rm.IsActive = false;
                foreach (var c in rm.Children)
                {
                    c.IsSelected = false;
                    c.IsActive = false;
                }
            }
        }

        /// <summary>
        /// Deselects all unselected from the run menu (like child nodes of parents that are no longe selected).
        /// Uses copying UI to Resolve Menu Item Selected nuances. 
        /// </summary>
        /// <param name="parent"></param>
        private void ClearIsSelectedFromRunMenu(RunMenuItemViewModel parent = null)
        {
            // Method only concerned with non-selected parents really

            if (parent == null)
            {
                // With no parent given, the tree is rebuilt from a copy.
                MakeCopyAndRefreshTreeFromCopy();
                return;
            }

            // If only one item don't need to do any of this
            if (_runMenuRuns.Count > 1)
            {
                // With several runs, a parent other than the given one is selected first: index 1
                // when the parent is at index 0, otherwise index 0. DeselectRunMenu then clears
                // every selection flag, including that of the given parent.
                if (RunMenuRuns.ElementAt(0) == parent)
                {
                    RunMenuRuns.ElementAt(1).IsSelected = true;
                }
                else
                {
                    RunMenuRuns.ElementAt(0).IsSelected = true;
                }
                DeselectRunMenu();
            }
            else
            {
                // With a single run there is no other parent to move the selection to, so the tree
                // is rebuilt instead.
                MakeCopyAndRefreshTreeFromCopy();
            }
        }

        /// <summary>
        /// Returns true only when the active limit is already reached and the child's parent is
        /// already active; in that case only the parent's active child changes. A normal
        /// activation, a blocked one and a caught exception all return false.
        /// </summary>
        private bool SelectNewRunMenuChildView(object obj)
        {
            try
            {
                RunMenuChildItemViewModel RunChild = (RunMenuChildItemViewModel)obj;
                // In single view everything is reset first, so IsActiveLimitReached sees no active
                // runs and never blocks.
                if (!_multiView)
                    ResetRunMenu();

                if (RunChild != null)
                {

                    RunMenuItemViewModel parentItem = _runMenuRuns.FirstOrDefault(r => r.RunName == RunChild.RunItemParentName);

                    // If 4 Runs Active
                    bool displayBlock = IsActiveLimitReached();
                    if (displayBlock)
                    {
                        if (parentItem.IsActive)
                        {
                            SetNewActiveChild(ref parentItem, ref RunChild);
                            return true;
                        }
                        else
                            MessageStore.Instance.SetCurrentMessage("Max Runs Displayed!", "", MessageType.Notification, true, 5000);
                    }
                    else
                    {
                        SetNewActiveChild(ref parentItem, ref RunChild);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError($"Failed to Update new View", e);
            }

            return false;
        }

        private void SetNewActiveChild(ref RunMenuItemViewModel run, ref RunMenuChildItemViewModel runChild)
        {
            // Only one child per parent stays active. The ref parameters are not reassigned.
            run.Children.AsEnumerable().ToList().ForEach(child => child.IsActive = false);
            run.IsActive = true;
            runChild.IsActive = true;

            // Exactly one parent holds IsMenuCommandActive afterwards, and CurrentActiveMenuRun
            // follows it.
            foreach (var rm in _runMenuRuns)
            {
                if (rm != run)
                {
                    rm.IsMenuCommandActive = false;
                }
                else
                {
                    rm.IsMenuCommandActive = true;
                    CurrentActiveMenuRun = rm.RunDisplayName;
                }
            }
            // The flags are set before ExpectedView and ShowRun, so listeners see a consistent
            // menu when the view changes.
            this.SelectedRunModel = run.Run;
            this.ExpectedView = runChild.RunItemViewModel;
            MessengerService.Instance.NotifyColleagues("ShowRun", runChild.RunItemViewModel);
        }

        /// <summary>
        /// When All Run Menu Deselected copy the current selected tree to a new collection and repopulate tree
        /// </summary>
        private void MakeCopyAndRefreshTreeFromCopy()
        {
            // Needs at least one run, because ElementAt(0) throws on an empty collection. The same
            // items are moved into a new collection, and assigning it raises the RunMenuRuns
            // notification so the bound tree rebuilds.
            RunMenuRuns.ElementAt(0).IsSelected = true;
            DeselectRunMenu();

            FullyObservableCollection<RunMenuItemViewModel> tempCopyRunMenuRuns = new FullyObservableCollection<RunMenuItemViewModel>();

            foreach (var run in RunMenuRuns)
            {
                tempCopyRunMenuRuns.Add(run);
            }

            // The old collection is emptied before the new one is assigned, so anything still
            // bound to the old instance sees no items.
            RunMenuRuns.Clear();
            this.RunMenuRuns = tempCopyRunMenuRuns;
        }

        private void DeselectRunMenu()
        {
            // Clears only the selection flags on parents and children; active state is kept.
            foreach (var r in _runMenuRuns)
            {
                r.IsSelected = false;
                foreach (var c in r.Children)
                {
                    c.IsSelected = false;
                }
            }
        }
        #endregion
    }
}
