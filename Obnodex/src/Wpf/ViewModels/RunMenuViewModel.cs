/*
 * Manages the list of loaded runs in the run menu. It loads runs from picked or dropped .csv and
 * .obnodex files, builds one RunMenuItemViewModel per run, and decides which child views are shown
 * in single-view or multi-view mode. Which run and view is showing is kept in per-run and
 * per-child IsActive, IsSelected and IsMenuCommandActive flags. SelectNewRunMenuChildView and
 * SetNewActiveChild set these flags and then send ShowRun through the messenger. Other view models
 * reach this one only through the named messages subscribed in the constructor. Before most user
 * actions change the view, the class pushes a state that names the reverse step; HistoryAction
 * applies such a state and returns the state that reverses it, raising UndoRedoHistoryPause while
 * it changes flags.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.Native;
using Obnodex.Core;
using Obnodex.Core.DataClasses;
using Obnodex.Core.DataService;
using Obnodex.Core.LuminexCsv.Models;
using Obnodex.Core.Logging;
using Obnodex.Core.Messenger;
using Obnodex.Core.Stores;
using Obnodex.Wpf.Commands;
using Obnodex.Wpf.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Jaldevan.Core.Data;
using Jaldevan.Core.Wpf.Services;

namespace Obnodex.Wpf.ViewModels
{
    public class RunMenuViewModel : RunViewModelBase, IFilesDrop
    {
        #region Fields

        /// <summary>
        /// Upper bound on runs that have IsActive set at the same time. IsActiveLimitReached
        /// compares against it, and AddRunsFromFilesAsync uses it to cap the list of newly loaded
        /// runs it tries to show (at most 4).
        /// </summary>
        private int _activeMaxLimit = 4;
        /// <summary>
        /// Upper bound on loaded runs. AddRunsFromFilesAsync stops adding once the collection holds
        /// this many (15) and reports the limit.
        /// </summary>
        private int _runMenuMaxLimit = 15;
        /// <summary>
        /// Checked on a tree button-up: while it is set, the flag is cleared and that one click
        /// does nothing else.
        /// </summary>
        private bool _dragged;
        private bool _isRunMessageVisible = false;
        private string _runsMessageText = "Loading ...";
        /// <summary>
        /// Child view model last chosen for display. SetNewActiveChild sets it through
        /// ExpectedView. OnExpandContent and OnCloseContentView write this field directly, so those
        /// writes raise no ExpectedView change notification.
        /// </summary>
        private object _expectedView;
        private bool _multiView = false;
        private bool _multiViewOrientationIsHorizontal = false;
        /// <summary>
        /// RunDisplayName of the run whose IsMenuCommandActive flag is set. It is null after the
        /// current run is removed and no other run is still showing a view.
        /// </summary>
        private string _currentActiveMenuRun;
        /// <summary>
        /// Loaded runs in menu order. MouseDragReorderRun reorders the items in place, and
        /// MakeCopyAndRefreshTreeFromCopy swaps in a new collection that holds the same items.
        /// </summary>
        private FullyObservableCollection<RunMenuItemViewModel> _runMenuRuns = new FullyObservableCollection<RunMenuItemViewModel>();
        private bool _isMultiViewOrientationToggleButtonChecked = false;
        #endregion

        #region Command Properties
        public ICommand AddRunCommand { get; private set; }
        public ICommand CollapseAllRunsCommand { get; private set; }
        public ICommand ExpandAllRunsCommand { get; private set; }
        public ICommand MouseDragReOrderRunCommand { get; private set; }
        public ICommand MultiViewChangeCommand { get; private set; }
        public ICommand MultiViewOrientationCommand { get; private set; }
        public ICommand TreeViewMouseLeftButtonUpCommand { get; private set; }

        #endregion

        #region Properties
        public bool IsRunMessageVisible
        {
            get { return _isRunMessageVisible; }
            set
            {
                _isRunMessageVisible = value;
                NotifyOnPropertyChanged("IsRunMessageVisible");
            }
        }
        public string RunsMessageText
        {
            get { return _runsMessageText; }
            set
            {
                _runsMessageText = value;
                NotifyOnPropertyChanged("RunsMessageText");
            }
        }
        /// <summary>
        /// Notifies only when the reference changes, so assigning the view that is already expected
        /// raises nothing.
        /// </summary>
        public object ExpectedView
        {
            get { return _expectedView; }
            set
            {
                if (_expectedView != value)
                {
                    _expectedView = value;
                    NotifyOnPropertyChanged("ExpectedView");
                }
            }
        }
        public bool MultiView
        {
            get { return _multiView; }
            set
            {
                _multiView = value;
                NotifyOnPropertyChanged("MultiView");
            }
        }
        public bool MultiViewOrientationIsHorizontal
        {
            get { return _multiViewOrientationIsHorizontal; }
            set
            {
                _multiViewOrientationIsHorizontal = value;
                NotifyOnPropertyChanged("MultiViewOrientationIsHorizontal");
            }
        }
        /// <summary>
        /// Assigned only in SetNewActiveChild, from the Run of the run that has just become
        /// current.
        /// </summary>
        public RunData SelectedRunModel { get; internal set; }
        public string CurrentActiveMenuRun
        {
            get { return _currentActiveMenuRun; }
            set
            {
                if (_currentActiveMenuRun != value)
                {
                    _currentActiveMenuRun = value;
                    NotifyOnPropertyChanged("CurrentActiveMenuRun");
                }
            }
        }
        /// <summary>
        /// Assigning a new collection raises RunMenuRuns, so bound controls receive a different
        /// collection instance; MakeCopyAndRefreshTreeFromCopy relies on this.
        /// </summary>
        public FullyObservableCollection<RunMenuItemViewModel> RunMenuRuns
        {
            get { return _runMenuRuns; }
            set
            {
                _runMenuRuns = value;
                NotifyOnPropertyChanged("RunMenuRuns");
            }
        }
        /// <summary>
        /// HistoryAction sets this after replaying an orientation state, so the toggle matches
        /// _multiViewOrientationIsHorizontal. MultiViewOrientationChange does not set it.
        /// </summary>
        public bool IsMultiViewOrientationToggleButtonChecked
        {
            get { return _isMultiViewOrientationToggleButtonChecked; }
            set
            {
                if (_isMultiViewOrientationToggleButtonChecked != value)
                {
                    _isMultiViewOrientationToggleButtonChecked = value;
                    NotifyOnPropertyChanged("IsMultiViewOrientationToggleButtonChecked");
                }
            }
        }

        #endregion

        #region Constructor

        public RunMenuViewModel()
        {
            // The add-run command is async. Collapse, expand and tree clicks can execute only when
            // at least one run is loaded. The orientation command can execute only when more than
            // one run is loaded.
            AddRunCommand = new RelayCommandAsync(OnAddNewRun);
            CollapseAllRunsCommand = new RelayCommand(CollapseAllRuns, AnyRunItems);
            ExpandAllRunsCommand = new RelayCommand(ExpandAllRuns, AnyRunItems);
            MouseDragReOrderRunCommand = new RelayCommand(MouseDragReorderRun);
            MultiViewChangeCommand = new RelayCommand(MultiViewChange);
            MultiViewOrientationCommand = new RelayCommand(MultiViewOrientationChange, MultiViewSelectable);
            TreeViewMouseLeftButtonUpCommand = new RelayCommand(TreeViewMouseLeftButtonUp, AnyRunItems);

            // Each message name maps to one handler. By their casts, the handlers expect these
            // payloads: RunMenuChildItemViewModel for ExpandContentView and CloseContentView,
            // RunViewModelBase for MultiViewResponse, RunMenuItemViewModel for RemoveRun, and
            // Tuple<string, bool> for RunFileExpand.
            MessengerService.Instance.Subscribe("ExpandContentView", OnExpandContent);
            MessengerService.Instance.Subscribe("MultiViewResponse", OnMultiViewOff);
            MessengerService.Instance.Subscribe("CloseContentView", OnCloseContentView);
            MessengerService.Instance.Subscribe("RemoveRun", OnRemoveRun);
            MessengerService.Instance.Subscribe("RunFileExpand", OnExpandCollapseRunFile);
        }
        #endregion
        /// <summary>
        /// Shows the file dialog and passes the chosen paths unchanged to AddNewRun.
        /// </summary>
        private async Task OnAddNewRun(object obj)
        {
            string[] selectedFiles = GetFileFromUserPrompt();
            await AddNewRun(selectedFiles);
        }
        /// <summary>
        /// Wraps the load so that any exception escaping AddRunsFromFilesAsync aborts the rest of
        /// the batch with an error message and a log entry. Runs added before the failure stay in
        /// the menu.
        /// </summary>
        public async Task AddNewRun(string[] files)
        {
            try
            {
                await AddRunsFromFilesAsync(files);
            }
            catch (Exception e)
            {
                MessageStore.Instance.SetCurrentMessage($"Aborting Adding Runs. Critical Error Loading.\r\n\r\n{e.Message}", "Error Adding Runs!", MessageType.Error, true, 5000);
                Logger.LogError("Error Loading Runs", e);
                //change back to false
                IsRunMessageVisible = false;
                // The loading indicator may already have been switched on when the failure
                // happened, so the visible flag, the LoadingRuns message and the progress text are
                // all put back to their idle values.
                MessengerService.Instance.NotifyColleagues("LoadingRuns", false);
                RunsMessageText = "Loading ...";
            }
        }

        /// <summary>
        /// The pushed state names the reverse action: HistoryAction answers "Expand" by expanding
        /// every run and returning "Collapse".
        /// </summary>
        private void CollapseAllRuns(object obj)
        {
            string[] viewControl = { "ViewOption", "Expand" };
            UndoStackPush(viewControl);

            // The pause flag is raised only while the IsExpanded flags change, and the single undo
            // entry for the whole action has already been pushed above.
            UndoRedoHistoryPause = true;
            foreach (var item in RunMenuRuns)
            {
                item.IsExpanded = false;
            }
            UndoRedoHistoryPause = false;

            // Collapsing also drops the tree selection. When no run is selected, copyFrom is null
            // and ClearIsSelectedFromRunMenu rebuilds the collection instead.
            RunMenuItemViewModel copyFrom = RunMenuRuns.FirstOrDefault(r => r.IsSelected);
            ClearIsSelectedFromRunMenu(copyFrom);
        }
        /// <summary>
        /// Mirrors CollapseAllRuns: it pushes "Collapse" as the reversing state but leaves the tree
        /// selection unchanged.
        /// </summary>
        private void ExpandAllRuns(object obj)
        {
            string[] viewControl = { "ViewOption", "Collapse" };
            UndoStackPush(viewControl);

            UndoRedoHistoryPause = true;
            foreach (var item in RunMenuRuns)
            {
                item.IsExpanded = true;
            }
            UndoRedoHistoryPause = false;
        }
        /// <summary>
        /// The payload is a Tuple whose Item1 is the dragged run and whose Item2 is the run it was
        /// dropped on; a payload of any other shape throws on these casts.
        /// </summary>
        private void MouseDragReorderRun(object obj)
        {
            Tuple<object, object> dragAndDropRunTuple = (Tuple<object, object>)obj;
            RunMenuItemViewModel itemBeingDragged = (RunMenuItemViewModel)dragAndDropRunTuple.Item1;
            RunMenuItemViewModel itemBeingDraggedOn = (RunMenuItemViewModel)dragAndDropRunTuple.Item2;

            //current position
            int originalPosition = RunMenuRuns.IndexOf(itemBeingDragged);
            // The target index is taken before the removal. Example with [A,B,C,D]: drag A onto C
            // gives index 2, removal leaves [B,C,D], and insertion yields [B,C,A,D], after the
            // target. Drag D onto B gives index 1, removal leaves [A,B,C], and insertion yields
            // [A,D,B,C], before the target.
            int currentPosition = RunMenuRuns.IndexOf(itemBeingDraggedOn);

            //remove item from position and add to new position
            RunMenuRuns.Remove(itemBeingDragged);
            RunMenuRuns.Insert(currentPosition, itemBeingDragged);

            // ReOrderContentView receives the names of the dragged run and the target run, not
            // their indexes.
            Tuple<string, string> itemPositions = new Tuple<string, string>(itemBeingDragged.RunName, itemBeingDraggedOn.RunName);

            //notify content to re-order
            MessengerService.Instance.NotifyColleagues("ReOrderContentView", itemPositions);
        }
        /// <summary>
        /// The second entry is the action HistoryAction will replay: while multi view is off it
        /// records "MultiViewON". This method does not change _multiView itself; it sends
        /// MultiViewSelect with the current value.
        /// </summary>
        private void MultiViewChange(object obj)
        {
            string[] viewControl = { "ViewOption", !_multiView ? "MultiViewON" : "MultiViewOFF", "" };

            // Each run becomes "Name:IsActive:IsSelected:IsMenuCommandActive:ActiveChild", for
            // example "Run1.csv:True:True:True:Well Assignments" or
            // "Run2.csv:False:False:False:NoActiveView". Every entry ends with "|", so the string
            // is joined in collection order.
            foreach (var item in _runMenuRuns.Select(run => $"{run.RunName}:{run.IsActive}:{run.IsSelected}:{run.IsMenuCommandActive}:" + (run.Children.FirstOrDefault(c => c.IsActive)?.RunItemName ?? "NoActiveView")).ToArray())
            {
                viewControl[2] += item + "|";
            }
            UndoStackPush(viewControl);

            MessengerService.Instance.NotifyColleagues("MultiViewSelect", _multiView);
        }
        /// <summary>
        /// Records the label for the current orientation, then flips the field directly, so no
        /// MultiViewOrientationIsHorizontal notification is raised here. HistoryAction flips the
        /// field back whichever label it receives.
        /// </summary>
        private void MultiViewOrientationChange(object obj)
        {
            string[] viewControl = { "ViewOption", _multiViewOrientationIsHorizontal ? "Horizontal" : "Vertical" };
            UndoStackPush(viewControl);

            _multiViewOrientationIsHorizontal = !_multiViewOrientationIsHorizontal;

            //notifiy widgets to reset width/height on resize
            MessengerService.Instance.NotifyColleagues("MultiViewOrientationChange", null);
        }
        private void TreeViewMouseLeftButtonUp(object obj)
        {
            if (obj == null) { return; }
            else
            {
                if (_dragged == true)
                {
                    _dragged = false;
                    return;
                }

                // Clicks on anything other than a child view item, such as a run header, return
                // here with nothing recorded.
                RunMenuChildItemViewModel rmChildVM = obj as RunMenuChildItemViewModel;
                if (rmChildVM == null) { return; }


                // First throws if no loaded run carries the child's RunItemParentName.
                var runMenuRun = _runMenuRuns.First(rmr => rmr.RunName == rmChildVM.RunItemParentName);
                // In multi view, a click on a run that is not yet current records a snapshot of
                // every run. Every other click records a single-view entry. In both cases the
                // entry is pushed before the selection changes.
                if (_multiView == true && runMenuRun.IsMenuCommandActive == false)
                {
                    string[] undoViewControl = _runMenuRuns.Select(run => $"{run.RunName}:{run.IsActive}:{run.IsSelected}:{run.IsMenuCommandActive}:" + (run.Children.FirstOrDefault(c => c.IsActive)?.RunItemName ?? "NoActiveView")).ToArray();

                    Tuple<string, object> undoViewControlTuple = new Tuple<string, object>("MultiViewOption", undoViewControl);
                    UndoStackPush(undoViewControlTuple);
                }
                else
                {
                    //single view
                    var runsSelected = RunMenuRuns.Where(r => r.IsMenuCommandActive)
                    .SelectMany(r => r.Children.Where(c => c.IsActive).Select(c => new { RunMenu = r, RunMenuChild = c })).FirstOrDefault();

                    var hasRun = runsSelected?.RunMenu;
                    var hasrunChild = runsSelected?.RunMenuChild;
                    // If Run1.csv is current and showing Analytes Panel, the entry is {"Run1.csv",
                    // "Analytes Panel"}. If no view is showing, the entry is the clicked item plus
                    // "CLOSED", for example {"Run2.csv", "Run Information", "CLOSED"};
                    // HistoryAction answers that entry by closing the clicked view.
                    string[] viewControl = hasRun != null && hasrunChild != null ?
                            new string[] { hasRun.RunName, hasrunChild.RunItemName } : new string[] { runMenuRun.RunName, rmChildVM.RunItemName, "CLOSED" };
                    UndoStackPush(viewControl);
                }

                // Because the entry was pushed first, it describes the view being left rather than
                // the one being opened.
                SelectNewRunMenuChildView(obj);
            }
            return;
        }
        /// <summary>
        /// Replays a snapshot recorded under the "MultiViewOption" tag and returns a new snapshot
        /// of the state before the replay, so applying the returned value undoes this call. Tuples
        /// with any other tag return null and change nothing.
        /// </summary>
        private object HistoryActionForMultiViewMode(Tuple<string, object> t)
        {
            object returnState = null;
            if (t.Item1 == "MultiViewOption")
            {
                // The current flags are captured before any entry is applied; otherwise the
                // returned state would equal the one being replayed.
                string[] undoViewControl = _runMenuRuns.Select(run => $"{run.RunName}:{run.IsActive}:{run.IsSelected}:{run.IsMenuCommandActive}:" + (run.Children.FirstOrDefault(c => c.IsActive)?.RunItemName ?? "NoActiveView")).ToArray();
                returnState = new Tuple<string, object>("MultiViewOption", undoViewControl);

                if (t.Item2 is string[] activeItems)
                {
                    if (activeItems.Length > 0)
                    {
                        //all active, runs with selected menu
                        foreach (var item in activeItems)
                        {
                            // "Run1.csv:True:False:True:Well Assignments" splits into name, three
                            // bool.Parse-able flags and the active child name. Entries whose name
                            // matches no loaded run are skipped.
                            string[] runFileInfo = item.Split(':');
                            var runMenuVM = RunMenuRuns.FirstOrDefault(r => r.RunName == runFileInfo[0]);
                            if (runMenuVM != null)
                            {
                                // The pause flag is raised and cleared around each entry
                                // separately, not around the whole loop.
                                UndoRedoHistoryPause = true;
                                runMenuVM.IsActive = bool.Parse(runFileInfo[1]);
                                runMenuVM.IsSelected = bool.Parse(runFileInfo[2]);
                                runMenuVM.IsMenuCommandActive = bool.Parse(runFileInfo[3]);
                                string activeChild = runFileInfo[4];
                                if (activeChild != "NoActiveView")
                                {
                                    //turn on widget
                                    runMenuVM.Children.Where(c => c.RunItemName == activeChild)
                                        .ToList().ForEach(c =>
                                        {
                                            // In multi view, SelectNewRunMenuChildView does not
                                            // reset the other runs, but it still respects the
                                            // active-run limit.
                                            c.IsActive = true;
                                            SelectNewRunMenuChildView(c);
                                        });
                                }
                                else
                                {
                                    //turn off widget
                                    runMenuVM.Children.Where(c => c.IsActive).ToList()
                                        .ForEach(c =>
                                        {
                                            // The view is closed through a CloseContentView
                                            // message, and OnCloseContentView in this class is one
                                            // of its subscribers.
                                            c.IsActive = false;
                                            MessengerService.Instance.NotifyColleagues("CloseContentView", c);
                                        });
                                }
                                UndoRedoHistoryPause = false;
                            }
                        }
                    }
                }
            }
            return returnState;
        }

        /// <summary>
        /// Applies a state pushed earlier and returns the state that reverses it. Tuple states hold
        /// multi-view snapshots. String arrays either start with "ViewOption" for toolbar and tree
        /// actions, or hold a run name and a view name for the result views. A state that matches
        /// no branch returns null.
        /// </summary>
        public override object HistoryAction(object state)
        {
            //{"ViewOption", "Vertical"} - vertical or horizontal viewing option
            //{"ViewOption", "Expand"} - [toolbar action]expand or collapse all runs
            object returnState = null;
            // Only tuple states reach HistoryActionForMultiViewMode; everything else is handled
            // below as a string array.
            if (state is Tuple<string, object> t)
            {
                return HistoryActionForMultiViewMode(t);
            }
            else
            {
                // Array shapes: {"ViewOption", action, extra}, {runName, viewName}, or {runName,
                // viewName, "OPENED"/"CLOSED"}.
                string[] runMenuChild = state as string[];
                if (runMenuChild[0] == "ViewOption")
                {
                    string[] runMenuTopLevel = { "ViewOption", "", "" };

                    //expand/collapse single run
                    if (runMenuChild[1] == "ExpandSingle" || runMenuChild[1] == "CollapseSingle")
                    {
                        // r keeps the run name in its third slot, and its second slot gets the
                        // opposite action once the run is found. None of the later branches match
                        // ExpandSingle or CollapseSingle, so r stays the return value. If the run
                        // is no longer loaded, the result is null.
                        string[] r = { "ViewOption", "", runMenuChild[2] };
                        RunMenuItemViewModel rm = RunMenuRuns.FirstOrDefault(r => r.RunName == runMenuChild[2]);
                        if (rm != null)
                        {
                            UndoRedoHistoryPause = true;
                            if (runMenuChild[1] == "ExpandSingle")
                            {
                                r[1] = "CollapseSingle";
                                rm.IsExpanded = true;
                            }
                            else
                            {
                                r[1] = "ExpandSingle";
                                rm.IsExpanded = false;
                            }
                            UndoRedoHistoryPause = false;
                            returnState = r;
                        }
                    }

                    // The returned state is {"ViewOption", "Collapse", ""}, so replaying it
                    // collapses every run again.
                    if (runMenuChild[1] == "Expand")
                    {
                        runMenuTopLevel[1] = "Collapse";
                        UndoRedoHistoryPause = true;
                        foreach (var item in RunMenuRuns)
                        {
                            item.IsExpanded = true;
                        }
                        UndoRedoHistoryPause = false;
                        returnState = runMenuTopLevel;
                    }
                    else if (runMenuChild[1] == "Collapse")
                    {
                        runMenuTopLevel[1] = "Expand";
                        UndoRedoHistoryPause = true;
                        foreach (var item in RunMenuRuns)
                        {
                            item.IsExpanded = false;
                        }
                        UndoRedoHistoryPause = false;
                        // Like CollapseAllRuns, collapsing through history also clears the tree
                        // selection.
                        RunMenuItemViewModel copyFrom = RunMenuRuns.FirstOrDefault(r => r.IsSelected);
                        ClearIsSelectedFromRunMenu(copyFrom);

                        returnState = runMenuTopLevel;
                    }

                    else if (runMenuChild[1] == "Horizontal" || runMenuChild[1] == "Vertical")
                    {
                        // The returned label names the orientation in effect before the flip,
                        // which lets the next replay flip it back. The toggle button state is
                        // synced and widgets are told to resize.
                        runMenuTopLevel[1] = _multiViewOrientationIsHorizontal ? "Horizontal" : "Vertical";
                        _multiViewOrientationIsHorizontal = !_multiViewOrientationIsHorizontal;
                        //set toggle button state in nav bar
                        IsMultiViewOrientationToggleButtonChecked = _multiViewOrientationIsHorizontal;

                        //notifiy widgets to reset width/height on resize
                        MessengerService.Instance.NotifyColleagues("MultiViewOrientationChange", null);

                        returnState = runMenuTopLevel;
                    }
                    else if (runMenuChild[1] == "MultiViewON")
                    {
                        // The current per-run flags are saved into the third slot of the returned
                        // {"ViewOption", "MultiViewOFF", snapshot} before MultiView is toggled and
                        // announced.
                        runMenuTopLevel[1] = "MultiViewOFF";

                        //current widget states
                        foreach (var item in _runMenuRuns.Select(run => $"{run.RunName}:{run.IsActive}:{run.IsSelected}:{run.IsMenuCommandActive}:" + (run.Children.FirstOrDefault(c => c.IsActive)?.RunItemName ?? "NoActiveView")).ToArray())
                        {
                            runMenuTopLevel[2] += item + "|";
                        }
                        MultiView = !_multiView;
                        MessengerService.Instance.NotifyColleagues("MultiViewSelect", MultiView);

                        // The snapshot stored in the third slot is then replayed entry by entry,
                        // with the same field layout and effects as in
                        // HistoryActionForMultiViewMode.
                        runMenuChild[2].Split('|').ForEach(item =>
                        {
                            string[] runFileInfo = item.Split(':');
                            var runMenuVM = RunMenuRuns.FirstOrDefault(r => r.RunName == runFileInfo[0]);
                            if (runMenuVM != null)
                            {
                                UndoRedoHistoryPause = true;
                                runMenuVM.IsActive = bool.Parse(runFileInfo[1]);
                                runMenuVM.IsSelected = bool.Parse(runFileInfo[2]);
                                runMenuVM.IsMenuCommandActive = bool.Parse(runFileInfo[3]);
                                string activeChild = runFileInfo[4];
                                if (activeChild != "NoActiveView")
                                {
                                    //turn on widget
                                    runMenuVM.Children.Where(c => c.RunItemName == activeChild)
                                        .ToList().ForEach(c =>
                                        {
                                            c.IsActive = true;
                                            SelectNewRunMenuChildView(c);
                                        });
                                }
                                else
                                {
                                    //turn off widget
                                    runMenuVM.Children.Where(c => c.IsActive).ToList()
                                        .ForEach(c =>
                                        {
                                            c.IsActive = false;
                                            MessengerService.Instance.NotifyColleagues("CloseContentView", c);
                                        });
                                }
                                UndoRedoHistoryPause = false;
                            }

                        });
                        returnState = runMenuTopLevel;
                    }
                    else if (runMenuChild[1] == "MultiViewOFF")
                    {
                        // This branch only toggles MultiView and sends MultiViewSelect. The
                        // returned "MultiViewON" state carries a fresh snapshot, which the
                        // MultiViewON branch restores on a later replay.
                        runMenuTopLevel[1] = "MultiViewON";

                        //all active, runs with selected menu
                        foreach (var item in _runMenuRuns.Select(run => $"{run.RunName}:{run.IsActive}:{run.IsSelected}:{run.IsMenuCommandActive}:" + (run.Children.FirstOrDefault(c => c.IsActive)?.RunItemName ?? "NoActiveView")).ToArray())
                        {
                            runMenuTopLevel[2] += item + "|";
                        }
                        MultiView = !_multiView;
                        MessengerService.Instance.NotifyColleagues("MultiViewSelect", MultiView);

                        returnState = runMenuTopLevel;
                    }
                }
                else if (runMenuChild[1] == "Single Analyte Results" || runMenuChild[1] == "Multi-Analyte Results"
                    || runMenuChild[1] == "Well Assignments" || runMenuChild[1] == "Analytes Panel" || runMenuChild[1] == "Run Information")
                {
                    //Results
                    if (runMenuChild.Length > 2)
                    {
                        // A three-element state was recorded when a view was closed or when
                        // nothing was showing. The return value flips OPENED and CLOSED, so
                        // replaying it does the opposite.
                        returnState = new string[] { runMenuChild[0], runMenuChild[1], runMenuChild[2] == "CLOSED" ? "OPENED" : "CLOSED" };
                    }
                    else
                    {
                        // A two-element state returns to an earlier view, and the return value
                        // records the view showing now. For example, replaying {"Run2.csv", "Well
                        // Assignments"} while Run1.csv shows Analytes Panel returns {"Run1.csv",
                        // "Analytes Panel"}. If nothing is showing, it returns null.
                        foreach (var runMenuVM in RunMenuRuns)
                        {
                            if (runMenuVM.IsMenuCommandActive)
                            {
                                foreach (var currentChild in runMenuVM.Children)
                                {
                                    if (currentChild.IsActive)
                                    {
                                        returnState = new string[] { runMenuVM.RunName, currentChild.RunItemName };
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // The pause covers the selection and close calls below, which change many
                    // flags through SelectNewRunMenuChildView and message handlers.
                    UndoRedoHistoryPause = true;
                    if (runMenuChild.Length == 2)
                    {
                        // A run whose name matches the stored one is made current, and its child
                        // with the stored view name is selected.
                        foreach (var run in RunMenuRuns)
                        {
                            if (run.RunName == runMenuChild[0])
                            {
                                run.IsMenuCommandActive = true;
                                foreach (var runChild in run.Children)
                                {
                                    if (runChild.RunItemName == runMenuChild[1])
                                    {
                                        SelectNewRunMenuChildView(runChild);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        var run = _runMenuRuns.FirstOrDefault(rmr => rmr.RunName == runMenuChild[0]);
                        if (run != null)
                        {
                            var runChild = run.Children.FirstOrDefault(rmc => rmc.RunItemName == runMenuChild[1]);

                            if (runChild != null)
                            {
                                // "OPENED" makes the run current and shows the child again. Any
                                // other value closes the child through the CloseContentView
                                // message.
                                if (runMenuChild[2] == "OPENED")
                                {
                                    run.IsMenuCommandActive = true;
                                    SelectNewRunMenuChildView(runChild);
                                }
                                else
                                {
                                    MessengerService.Instance.NotifyColleagues("CloseContentView", runChild);
                                }
                            }
                        }

                    }
                    UndoRedoHistoryPause = false;
                }
            }
            return returnState;
        }
        /// <summary>
        /// The orientation toggle is enabled only when more than one run is loaded.
        /// </summary>
        private bool MultiViewSelectable(object obj)
        {
            return _runMenuRuns.Count > 1;
        }
        /// <summary>
        /// Enables the commands that need at least one loaded run.
        /// </summary>
        private bool AnyRunItems(object obj)
        {
            return RunMenuRuns.Count > 0;
        }

        /// <summary>
        /// Returns true once four or more runs have IsActive set; obj is never read. In single
        /// view, SelectNewRunMenuChildView resets every run first, so the count is zero at that
        /// check.
        /// </summary>
        private bool IsActiveLimitReached(object obj = null)
        {
            if (RunMenuRuns.Where(r => r.IsActive).Count() >= _activeMaxLimit)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Handles RemoveRun. The run's flags are cleared before it leaves the collection, so no
        /// flag still marks it as showing.
        /// </summary>
        private void OnRemoveRun(object obj)
        {
            RunMenuItemViewModel runItemRemove = (RunMenuItemViewModel)obj;
            string removedRun = runItemRemove.RunName;
            runItemRemove.IsActive = false;
            runItemRemove.IsSelected = false;

            //find view if open to undo
            RunMenuChildItemViewModel viewToClose = runItemRemove.Children.FirstOrDefault(c => c.IsActive);

            // Remove returns false if the item is no longer in the collection; the clean-up below
            // then runs only when this call actually removed it.
            bool runExists = RunMenuRuns.Remove(runItemRemove);

            if (runItemRemove.IsMenuCommandActive)
            {
                runItemRemove.IsMenuCommandActive = false;
                CurrentActiveMenuRun = null;

                //make active next tab
                var runs = RunMenuRuns.Where(rm => rm.Children.Any(rmc => rmc.IsActive));
                // When the removed run was the current one, the first remaining run that still
                // shows a view becomes current. If there is none, CurrentActiveMenuRun stays null.
                if (runs.Count() > 0)
                {
                    //activate next run vm item
                    runs.First().IsMenuCommandActive = true;
                    CurrentActiveMenuRun = runs.First().RunDisplayName;
                }
            }


            // Once the item has left the collection, its links to the run data, to its children's
            // view models and to its children are all set to null.
            if (runExists)
            {
                //GC for MDI window
                runItemRemove.Run = null;
                foreach (var item in runItemRemove.Children)
                {
                    item.RunItemViewModel = null;
                }
                runItemRemove.Children = null;
                runItemRemove = null;
            }

            // The second argument is true exactly when another run is current after the removal.
            UndoStackPopClosedRunFile(removedRun, CurrentActiveMenuRun == null ? false : true);
        }
        private void OnCloseContentView(object obj)
        {
            //toggle tab selected/active
            RunMenuChildItemViewModel menuItemChild = (RunMenuChildItemViewModel)obj;
            // The closed child keeps IsSelected but loses IsActive, and its parent run loses both
            // flags.
            menuItemChild.IsSelected = true;
            menuItemChild.IsActive = false;
            // The expected view is forgotten only when it is the view being closed; any other
            // expected view stays.
            if (_expectedView == menuItemChild.RunItemViewModel)
            {
                _expectedView = null;
            }

            // First throws if the parent run named by RunItemParentName is not loaded.
            RunMenuItemViewModel rm = _runMenuRuns.First(rmr => rmr.RunName == menuItemChild.RunItemParentName);
            rm.IsActive = false;
            rm.IsSelected = false;

            // The pushed state ends in "OPENED". HistoryAction answers it by making the run
            // current and showing this child again, and it returns the same triple ending in
            // "CLOSED".
            string[] state = { rm.RunName, menuItemChild.RunItemName, "OPENED" };
            UndoStackPush(state);
            ClearIsSelectedFromRunMenu(rm);
        }

        private void OnExpandContent(object obj)
        {
            // Every run and child is reset first, so the expanded child ends up as the only active
            // and selected item.
            ResetRunMenu();

            RunMenuChildItemViewModel menuItemChild = (RunMenuChildItemViewModel)obj;
            menuItemChild.IsSelected = true;
            menuItemChild.IsActive = true;

            // The field is written directly, so ExpectedView raises no change notification here.
            _expectedView = menuItemChild.RunItemViewModel;

            // First throws if the parent run is not loaded.
            RunMenuItemViewModel rm = _runMenuRuns.First(rmr => rmr.RunName == menuItemChild.RunItemParentName);
            rm.IsActive = true;
            rm.IsSelected = true;
            ClearIsSelectedFromRunMenu(rm);
        }

        private void OnExpandCollapseRunFile(object obj)
        {
            // Item1 is the run name. Item2 set to true records "ExpandSingle", which HistoryAction
            // answers by setting IsExpanded to true and returning "CollapseSingle"; false records
            // the reverse.
            Tuple<string, bool> runFileButton = (Tuple<string, bool>)obj;
            string[] runMenuChild = { "ViewOption", runFileButton.Item2 ? "ExpandSingle" : "CollapseSingle", runFileButton.Item1 };
            UndoStackPush(runMenuChild);
        }

        private void OnMultiViewOff(object obj)
        {
            if (obj != null)
            {
                // The payload is a content view model, matched to its run by RunName. A null
                // payload is ignored.
                var vmb = (RunViewModelBase)obj;
                string modelName = vmb.RunName;
                var parent = _runMenuRuns.FirstOrDefault(rmr => rmr.RunName == modelName);
                // When no run is active, the view model is only hidden and no flags change.
                if (_runMenuRuns.Any(rmr => rmr.IsActive) == false)
                {
                    vmb.IsVisible = false;
                }
                else
                {
                    if (parent != null)
                    {
                        // The reset happens before the child lookup. If no child of the run holds
                        // this exact view model, every flag stays cleared.
                        ResetRunMenu();
                        var child = parent.Children.FirstOrDefault(c => c.RunItemViewModel == vmb);
                        if (child != null)
                        {
                            child.IsActive = true;
                            child.IsSelected = true;
                            parent.IsActive = true;
                            ClearIsSelectedFromRunMenu(parent);
                        }
                    }
                    else
                    {
                        //no run selected activate first run
                        if (_runMenuRuns.Count > 0)
                        {
                            // With no run of that name, the current run keeps its shown child. The
                            // child is captured before ResetRunMenu clears its flags, and
                            // SetNewActiveChild sets them again.
                            var run = _runMenuRuns.FirstOrDefault(rmr => rmr.IsMenuCommandActive);
                            if (run != null)
                            {
                                var child = run.Children.Where(rc => rc.IsActive).FirstOrDefault();
                                if (child != null)
                                {
                                    ResetRunMenu();
                                    SetNewActiveChild(ref run, ref child);
                                }
                            }
                        }
                    }
                }
            }
        }
        #region Files Drop
        public void OnFilesDrop(string[] files)
        {
            // Dropped file paths go through the same load routine as the add-run command.
            AddRunsFromFilesAsync(files);
        }
        #endregion

        /// <summary>
        /// Loads files in three phases: it extracts run objects, builds and adds a view model for
        /// each one while updating the progress text, then records an undo entry and selects views
        /// for the new runs.
        /// </summary>
        private async Task AddRunsFromFilesAsync(string[] files)
        {
            // The whole batch is refused only when the count is already above _runMenuMaxLimit.
            // Otherwise each run is checked against the limit again inside the loop.
            if (_runMenuRuns.Count <= _runMenuMaxLimit)
            {
                // Extraction happens before the empty check. An empty path array therefore returns
                // an empty list with no dialog, and the method then returns before the indicator
                // is switched on.
                List<object> runModels = await ExtractFileDataAndAddConvertToRun(files);
                if (files.Length > 0)
                {
                    IsRunMessageVisible = true;
                    MessengerService.Instance.NotifyColleagues("LoadingRuns", true);

                }
                else
                {
                    return;
                }
                // Doubles keep the percentage from using integer division. With 3 runs, the text
                // after the first run is 1/3*100 = 33.33, formatted as "33".
                double totalRuns = runModels.Count;
                double runsCount = 0;

                List<RunMenuItemViewModel> viewModelsToSet = new List<RunMenuItemViewModel>();
                string runAbsoluteFilePath = "";
                foreach (var run in runModels)
                {
                    //Checks whether runcount is less than max run, then create Run view model else just break loop
                    if (_runMenuRuns.Count < _runMenuMaxLimit)
                    {
                        try
                        {
                            RunData rd = null;
                            string runName = "";
                            // Exact type checks are used, so only RunModel and RunData instances
                            // are turned into runs. Any other object still advances the progress
                            // count but adds nothing.
                            if (run.GetType() == typeof(RunModel))
                            {
                                var runModel = run as RunModel;
                                rd = new RunData((RunModel)run);
                                runName = Path.GetFileName(runModel.RunMetaData.FileName);
                                runAbsoluteFilePath = runModel.RunMetaData.AbsoluteFilePath;
                            }
                            else if (run.GetType() == typeof(RunData))
                            {
                                rd = (RunData)run;
                                runName = Path.GetFileName(rd.LastLoadOrSaveFilePath);
                                runAbsoluteFilePath = rd.LastLoadOrSaveFilePath;
                            }
                            // The modified-file warning applies only to runs built from a
                            // RunModel, not to runs loaded as RunData.
                            if (rd != null)
                            {
                                //warning run data was modified outside exported csv file
                                if (rd.InfoData.SystemData.CsvFileWasModifiedOutsideProgram == true && run.GetType() == typeof(RunModel))
                                {
                                    //run file recently modified
                                    MessageStore.Instance.SetCurrentMessage($"Run File(s) Modified After Instrument Export. Please Refer to Run Information ➜ System / File Information for more details!",
                                        "Run File Open Warning!", MessageType.Warning, true, 5000);
                                }

                                // The view model is built, stamped with the file's last write time
                                // in UTC, and has the run data set on each child inside Task.Run.
                                // The collection itself is changed only after the await.
                                RunMenuItemViewModel runMenuItemViewModel = await Task.Run(() =>
                                {
                                    RunMenuItemViewModel viewModel = new RunMenuItemViewModel(runName, rd, runAbsoluteFilePath);

                                    var lastTimeSaved = File.GetLastWriteTimeUtc(runAbsoluteFilePath);
                                    viewModel.RunSaveSessionTime = lastTimeSaved;

                                    foreach (var rmChild in viewModel.Children)
                                    {
                                        rmChild.RunItemViewModel.SetRun(rd);
                                    }
                                    return viewModel;
                                });

                                //add to list for initial view(MultiView = TRUE)
                                if (viewModelsToSet.Count < _activeMaxLimit)
                                {
                                    // Only the first four view models built in this batch are
                                    // remembered as candidates to show.
                                    viewModelsToSet.Add(runMenuItemViewModel);
                                }

                                _runMenuRuns.Add(runMenuItemViewModel);
                                MessengerService.Instance.NotifyColleagues("NewRunsAdded", runMenuItemViewModel);
                                // Right after the run is added and announced, the serialized bytes
                                // of its run data are stored in RunCompareState.
                                runMenuItemViewModel.RunCompareState = runMenuItemViewModel.Run.SaveToByteArray();
                            }
                        }
                        catch (Exception e)
                        {
                            // A failure in one run is logged and shown in a dialog that is awaited
                            // before the loop moves on. The error text uses the source file path
                            // when the object's type is known.
                            string msg = "run";
                            if (run.GetType() == typeof(RunModel))
                            {
                                msg = (run as RunModel).RunMetaData.AbsoluteFilePath;
                            }
                            else if (run.GetType() == typeof(RunData))
                            {
                                msg = (run as RunData).LastLoadOrSaveFilePath;
                            }

                            Logger.LogError($"Error Setting RunData\r\nfile: {msg}", e);
                            await MessageStore.Instance.SetDialogMessage($"Loading '{msg}' failed.\r\n{e.Message}", "Error Loading Run!", MessageType.Error);
                        }

                        // The count also advances for failed runs, so the percentage still reaches
                        // 100 when the last run is handled.
                        runsCount += 1;

                        RunsMessageText = $"Runs Loading ... {((runsCount / totalRuns) * 100).ToString("N0")}%";
                    }
                    else
                    {
                        // Once the limit is hit mid-batch, one message is shown and the remaining
                        // runs are skipped.
                        string message = $"Max Runs ({_runMenuMaxLimit.ToString()} files) Loaded!";
                        string title = "Run Loading Error!";
                        MessageStore.Instance.SetCurrentMessage(message, title, MessageType.Error, true, 5000);
                        break;
                    }
                }

                // The undo entry captures the view state before any new view is selected below: a
                // full snapshot in multi view, or the current run and view in single view.
                if (_multiView == true && _runMenuRuns.Any(r => r.IsMenuCommandActive))
                {
                    //send state to history stack
                    string[] undoViewControl = _runMenuRuns.Select(run => $"{run.RunName}:{run.IsActive}:{run.IsSelected}:{run.IsMenuCommandActive}:" + (run.Children.FirstOrDefault(c => c.IsActive)?.RunItemName ?? "NoActiveView")).ToArray();

                    Tuple<string, object> undoViewControlTuple = new Tuple<string, object>("MultiViewOption", undoViewControl);
                    UndoStackPush(undoViewControlTuple);
                }
                else
                {
                    //single view
                    var runsSelected = RunMenuRuns.Where(r => r.IsMenuCommandActive)
                    .SelectMany(r => r.Children.Where(c => c.IsActive).Select(c => new { RunMenu = r, RunMenuChild = c })).FirstOrDefault();

                    var hasRun = runsSelected?.RunMenu;
                    var hasrunChild = runsSelected?.RunMenuChild;
                    if (hasRun != null && hasrunChild != null)
                    {
                        string[] viewControl = new string[] { hasRun.RunName, hasrunChild.RunItemName };
                        UndoStackPush(viewControl);
                    }
                }
                // Each candidate is expected to have at least one child, because Children[0] is
                // read without a check.
                if (viewModelsToSet.Count > 0)
                {
                    if (MultiView == true)
                    {
                        for (int i = 0; i < viewModelsToSet.Count; i++)
                        {
                            // The loop ends only when SelectNewRunMenuChildView returns true,
                            // which happens only at the active-run limit for a run that is already
                            // active. Ordinary activations return false, so the loop keeps trying
                            // the next candidate.
                            if (SelectNewRunMenuChildView(viewModelsToSet[i].Children[0]))
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        // In single view, only the first new run's first child is shown.
                        SelectNewRunMenuChildView(viewModelsToSet[0].Children[0]);
                    }
                }

                //change back to false
                IsRunMessageVisible = false;
                // Puts the loading indicator and progress text back to their idle values after a
                // normal batch.
                MessengerService.Instance.NotifyColleagues("LoadingRuns", false);
                RunsMessageText = "Loading ...";
            }
            else
            {
                // For example, with 14 runs loaded this reports 14 and the number of files chosen,
                // such as 3.
                string message = $"A Maximum of {_runMenuMaxLimit} Runs Can Be Loaded.\r\n{_runMenuRuns.Count} Runs Already Loaded. Attemping to Load {files.Length} Additional Run(s).\r\nClose Open Runs or Reduce Number of Runs Attempting to Load.\r\n";
                string title = "Run Loading Error!";
                MessageStore.Instance.SetCurrentMessage(message, title, MessageType.Error, true, 5000);
            }
        }

        #region Event Methods
        private string[] GetFileFromUserPrompt()
        {
            // The first filter lists both file types together, and the next two list one type
            // each.
            string filter = "Supported Files|*csv;*.obnodex|xPonent csv files|*.csv|Obnodex files|*.obnodex";
            return OSService.Instance.OpenFileDialog(filter, true);
        }

        private bool RunExists(string absoluteFileName)
        {
            // Only the file name is compared, with case ignored, so "C:\a\Run1.csv" counts as open
            // when "D:\b\RUN1.CSV" is already loaded.
            string fileName = Path.GetFileName(absoluteFileName);
            return RunMenuRuns.Any(r => r.RunName.Equals(fileName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Turns paths into run objects and gathers every problem into one dialog. Per-file
        /// failures never stop the loop, and the returned list holds only the objects that loaded.
        /// </summary>
        private async Task<List<object>> ExtractFileDataAndAddConvertToRun(string[] files)
        {
            List<object> runModels = new List<object>();
            string fileNotSupported = "";
            string fileExists = "";
            string errorMessage = "";
            foreach (string file in files)
            {
                string fileName = Path.GetFileName(file);
                // Null or empty paths are skipped without any message.
                if (!string.IsNullOrEmpty(file))
                {
                    try
                    {
                        if (!RunExists(file))
                        {
                            object datafile = null;

                            // The extension is matched with case ignored. ".csv" goes through
                            // LuminexDataFileService and ".obnodex" goes through JData. Any other
                            // extension leaves datafile null.
                            if (Path.GetExtension(file).Equals(".csv", StringComparison.OrdinalIgnoreCase))
                            {
                                datafile = await LuminexDataFileService.CreateAsync(file);
                            }
                            else if (Path.GetExtension(file).Equals(".obnodex", StringComparison.OrdinalIgnoreCase))
                            {
                                // The loaded RunData comes back through the out parameter and is
                                // kept whatever its value.
                                JData.LoadFromFile<RunData>(file, out RunData rd);
                                datafile = rd;
                            }
                            if (datafile != null)
                            {
                                runModels.Add(datafile);
                            }
                            else
                            {
                                // A null result is reported with the file name and every entry in
                                // LuminexDataFileService.Errors.
                                fileNotSupported += $"Error Loading Run '{fileName}'\r\nError(s):\r\n";
                                foreach (var error in LuminexDataFileService.Errors)
                                {
                                    fileNotSupported += $"{error}\r\n";
                                }
                                fileNotSupported += $"{Environment.NewLine}";
                            }
                        }
                        else
                        {
                            fileExists += $"Error Loading Run '{fileName}'\r\nRun Already Opened In Application.";
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception adds its message to the unsupported-file text and is
                        // logged; the next file is still processed.
                        fileNotSupported += e.Message;
                        Logger.LogError("Error Adding File To Run", e);
                    }
                }
            }

            // Unsupported-file errors come before already-open errors in the combined text, and a
            // single dialog is awaited only if some text was collected.
            if (!string.IsNullOrEmpty(fileNotSupported))
            {
                errorMessage += fileNotSupported;
            }

            if (!string.IsNullOrEmpty(fileExists))
            {
                errorMessage += fileExists;
            }

            if (!string.IsNullOrEmpty(errorMessage))
            {
                await MessageStore.Instance.SetDialogMessage(errorMessage, "File Open Error", MessageType.Error);
            }

            return runModels;
        }
        /// <summary>
        /// Clears IsSelected and IsActive on every run and child. IsMenuCommandActive and
        /// IsExpanded are left as they are.
        /// </summary>
        private void ResetRunMenu()
        {
            foreach (var i in _runMenuRuns)
            {
                i.IsSelected = false;
                i.IsActive = false;
                foreach (var child in i.Children)
                {
                    child.IsSelected = false;
                    child.IsActive = false;
                }
            }
        }
        /// <summary>
        /// Ends with no run or child selected. With more than one run, a run other than parent is
        /// first selected briefly. With a null parent or a single run, the collection is rebuilt
        /// instead.
        /// </summary>
        private void ClearIsSelectedFromRunMenu(RunMenuItemViewModel parent = null)
        {
            if (parent == null)
            {
                MakeCopyAndRefreshTreeFromCopy();
                return;
            }

            if (RunMenuRuns.Count > 1)
            {
                // The briefly selected run is whichever of the first two is not parent.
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
                MakeCopyAndRefreshTreeFromCopy();
            }
        }
        /// <summary>
        /// Shows a child view and returns true only when the active-run limit is reached and the
        /// child's run is already active. Other outcomes, including a normal activation, return
        /// false. Exceptions are logged and also return false.
        /// </summary>
        private bool SelectNewRunMenuChildView(object obj)
        {
            try
            {
                RunMenuChildItemViewModel RunChild = (RunMenuChildItemViewModel)obj;

                // In single view every flag is reset first, which also brings the active count to
                // zero before the limit check.
                if (!_multiView)
                {
                    ResetRunMenu();
                }

                if (RunChild != null)
                {
                    // The parent run is found by name. At the limit, a run that is not active gets
                    // only a warning.
                    RunMenuItemViewModel run = RunMenuRuns.FirstOrDefault(r => r.RunName == RunChild.RunItemParentName);
                    if (IsActiveLimitReached())
                    {
                        if (run.IsActive == true)
                        {
                            SetNewActiveChild(ref run, ref RunChild);
                            return true;
                        }
                        else
                        {
                            MessageStore.Instance.SetCurrentMessage("Max Runs Displayed!", "",
                                MessageType.Warning, true, 5000);
                        }
                    }
                    else
                    {
                        SetNewActiveChild(ref run, ref RunChild);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Failed to Update new View", e);
            }
            return false;
        }

        /// <summary>
        /// Makes runChild the only active child of run, and makes run the only run with
        /// IsMenuCommandActive. It then publishes the choice through SelectedRunModel, ExpectedView
        /// and a ShowRun message.
        /// </summary>
        private void SetNewActiveChild(ref RunMenuItemViewModel run, ref RunMenuChildItemViewModel runChild)
        {
            // Clearing every sibling first keeps at most one active child per run.
            run.Children.AsEnumerable().ToList().ForEach(child => { child.IsActive = false; });
            run.IsActive = true;

            runChild.IsActive = true;
            // Exactly one run, the one passed in, ends with IsMenuCommandActive set, and its
            // display name becomes CurrentActiveMenuRun.
            foreach (var item in RunMenuRuns)
            {
                if (item != run)
                {
                    item.IsMenuCommandActive = false;
                }
                else
                {
                    item.IsMenuCommandActive = true;
                    CurrentActiveMenuRun = item.RunDisplayName;
                }
            }

            //tell other vm that this is the vm its interested in
            SelectedRunModel = run.Run;

            // The view is assigned through the property, so ExpectedView is notified before
            // ShowRun goes out.
            ExpectedView = runChild.RunItemViewModel;
            MessengerService.Instance.NotifyColleagues("ShowRun", runChild.RunItemViewModel);
        }
        /// <summary>
        /// Needs at least one loaded run, because ElementAt(0) throws on an empty collection. It
        /// selects and then deselects runs, and swaps in a new collection holding the same items in
        /// the same order.
        /// </summary>
        private void MakeCopyAndRefreshTreeFromCopy()
        {
            RunMenuRuns.ElementAt(0).IsSelected = true;
            DeselectRunMenu();
            var newCopy = new FullyObservableCollection<RunMenuItemViewModel>();
            foreach (var vm in RunMenuRuns)
            {
                newCopy.Add(vm);
            }
            // The old collection is emptied after the copy, so anything still holding it sees no
            // items.
            RunMenuRuns.Clear();
            RunMenuRuns = newCopy;
        }

        /// <summary>
        /// Clears only IsSelected on runs and children; IsActive and IsMenuCommandActive keep their
        /// values.
        /// </summary>
        private void DeselectRunMenu()
        {
            foreach (var i in _runMenuRuns)
            {
                i.IsSelected = false;
                foreach (var child in i.Children)
                {
                    child.IsSelected = false;
                }
            }
        }
        #endregion
    }
}
