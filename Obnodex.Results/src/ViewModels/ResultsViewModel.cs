/*
 * Coordinates the results screen by creating four child view models and giving each the analyte
 * collection whenever the base sets it. It turns the children's change notifications into undo
 * entries pushed through UndoStackPush. Each entry pairs RunName with either a ResultsHistoryModel
 * or a JSON string of the curve groupings. HistoryAction applies a popped entry and returns one
 * describing the state it overwrote, and it raises UndoRedoHistoryPause while it applies changes.
 * Analyte calculations and the curve groupings are refreshed when the screen becomes visible, or
 * at once if analytes arrive while it is visible.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Input;
using Newtonsoft.Json;
using Obnodex.Core.DataClasses;
using Obnodex.Results.Models;
using Jaldevan.Core;
using Jaldevan.Core.Wpf.Services;

namespace Obnodex.Results.ViewModels
{
    /// <summary>
    /// Results-screen view model. It relies on the base for RunName, Analytes, IsVisible, the undo
    /// stacks and UndoRedoHistoryPause, and it meets IChildrenDisposableViewModel through CleanUp.
    /// </summary>
    public class ResultsViewModel : RunViewModelBase, IChildrenDisposableViewModel
    {
        #region Public fields

        public ICommand UndoLastActionCommand { get; private set; }
        public ICommand RedoLastActionCommand { get; private set; }

        #endregion Public fields

        #region Constructor

        public ResultsViewModel()
        {
            // Both commands route to the wrappers near the end of the class, which show a wait
            // cursor around the base undo and redo.
            UndoLastActionCommand = new RelayCommand(UndoLastAction);
            RedoLastActionCommand = new RelayCommand(RedoLastAction);

            MultiAnalytePointListViewModel = new MultiAnalytePointListViewModel();
            MultiAnalytePointListViewModel.PropertyChanging += MultiAnalytePointListViewModel_PropertyChanging;
            MultiAnalytePointListViewModel.PropertyChanged += MultiAnalytePointListViewModel_PropertyChanged;

            FieldSelectorViewModel = new FieldSelectorViewModel();
            FieldSelectorViewModel.SelectedField = FieldEnum.BeadCount;// have to set field before setting columns (tell datagrid that columns are changing)
            // The selector gets the point list's Columns only after its field is set, as the
            // existing comment requires.
            FieldSelectorViewModel.Columns = MultiAnalytePointListViewModel.Columns;
            FieldSelectorViewModel.PropertyChanged += FieldSelectorViewModel_PropertyChanged;
            FieldSelectorViewModel.PropertyChanging += FieldSelectorViewModel_PropertyChanging;

            TableMultiOptionsViewModel = new TableMultiOptionsViewModel();
            TableMultiOptionsViewModel.PropertyChanging += TableMultiOptionsViewModel_PropertyChanging;
            // Table options raise requests for expand/collapse and clipboard copy instead of
            // acting on rows themselves; the handlers below forward both requests to the point
            // list.
            TableMultiOptionsViewModel.ExpandCollapseAllRowsRequested += TableOptionsViewModel_ExpandCollapseAllRowsRequested;
            TableMultiOptionsViewModel.CopyRowsToClipboardRequested += TableOptionsViewModel_CopyRowsToClipboardRequested;

            // No handlers are attached here; the curve collection gets its undo hook each time
            // RefreshCurveAnalyteList or a curve-grouping undo replaces AssayCurveAnalyte.
            CurveListViewModel = new CurveListViewModel();
        }

        #endregion Constructor

        #region Public properties

        public MultiAnalytePointListViewModel MultiAnalytePointListViewModel { get; set; }

        public FieldSelectorViewModel FieldSelectorViewModel { get; set; }

        public TableMultiOptionsViewModel TableMultiOptionsViewModel { get; set; }

        public CurveListViewModel CurveListViewModel { get; set; }
        #endregion Public properties

        #region Public methods

        /// <summary>
        /// Detaches the handlers attached in the constructor, OnSetAnalytes and
        /// RefreshCurveAnalyteList, and lets the point list release its own.
        /// </summary>
        public void CleanUp()
        {
            MultiAnalytePointListViewModel.PropertyChanging -= MultiAnalytePointListViewModel_PropertyChanging;
            MultiAnalytePointListViewModel.CleanUp();

            FieldSelectorViewModel.PropertyChanged -= FieldSelectorViewModel_PropertyChanged;
            FieldSelectorViewModel.PropertyChanging -= FieldSelectorViewModel_PropertyChanging;

            TableMultiOptionsViewModel.CopyRowsToClipboardRequested -= TableOptionsViewModel_CopyRowsToClipboardRequested;
            TableMultiOptionsViewModel.ExpandCollapseAllRowsRequested -= TableOptionsViewModel_ExpandCollapseAllRowsRequested;
            TableMultiOptionsViewModel.PropertyChanging -= TableMultiOptionsViewModel_PropertyChanging;

            // AssayCurveAnalyte exists only after RefreshCurveAnalyteList or a curve undo has run,
            // so it may still be null here.
            if (CurveListViewModel.AssayCurveAnalyte != null)
            {
                CurveListViewModel.AssayCurveAnalyte.ItemPropertyChanging -= AssayCurveAnalyte_ItemPropertyChanging;
            }

            Analytes.ItemPropertyChanged -= Analytes_ItemPropertyChanged;
        }

        #endregion Public methods

        #region Protected methods

        /// <summary>
        /// When the base swaps the analyte collection, the item-change handler moves from the old
        /// collection to the new one. Each child then receives the same collection. Calculations
        /// run immediately only when the screen is showing; otherwise they wait for
        /// OnIsVisibleChanging.
        /// </summary>
        protected override void OnSetAnalytes(FullyObservableCollection<AnalyteModel> oldAnalytes, FullyObservableCollection<AnalyteModel> newAnalytes)
        {
            base.OnSetAnalytes(oldAnalytes, newAnalytes);

            if (oldAnalytes != null)
            {
                oldAnalytes.ItemPropertyChanged -= Analytes_ItemPropertyChanged;
            }
            Analytes.ItemPropertyChanged += Analytes_ItemPropertyChanged;

            MultiAnalytePointListViewModel.Analytes = Analytes;
            FieldSelectorViewModel.Analytes = Analytes;
            TableMultiOptionsViewModel.Analytes = Analytes;
            CurveListViewModel.Analytes = Analytes;

            if (IsVisible)
            {
                PerformAnalyteModelCalculations();
            }
        }

        /// <summary>
        /// The flag is passed to the point list on every real change; setting an equal value
        /// neither passes it on nor raises a notification.
        /// </summary>
        private bool _runHasMultiplePlates;
        public bool RunHasMultiplePlates
        {
            get
            {
                return _runHasMultiplePlates;
            }
            set
            {
                if (_runHasMultiplePlates != value)
                {
                    _runHasMultiplePlates = value;
                    MultiAnalytePointListViewModel.RunHasMultiplePlates = value;

                    NotifyOnPropertyChanged(nameof(RunHasMultiplePlates));
                }
            }
        }

        /// <summary>
        /// The flag is copied only when info data exists, so a null run or null InfoData leaves the
        /// previous value in place.
        /// </summary>
        protected override void OnSetRunData(RunData runData)
        {
            base.OnSetRunData(runData);

            if (runData != null && runData.InfoData != null)
            {
                RunHasMultiplePlates = runData.InfoData.RunHasMultiplePlates;
            }
        }

        /// <summary>
        /// Runs while the view is about to appear, so analytes are recalculated and curve groups
        /// rebuilt against current data each time the screen is shown.
        /// </summary>
        protected override void OnIsVisibleChanging(bool isBecomingVisible)
        {
            base.OnIsVisibleChanging(isBecomingVisible);

            if (isBecomingVisible)
            {
                PerformAnalyteModelCalculations();
                RefreshCurveAnalyteList();
            }
        }

        /// <summary>
        /// Builds one AssayAndCurveAnalyte group for each distinct positive assay set in the first
        /// analyte's points. Each group holds a CurveAndAnalyte for every included analyte's curve
        /// whose AssaySet text matches. Example: points with assay sets 0, 1, 1, 2 give groups "1"
        /// and "2", because the assayset &gt; 0 test drops set 0. The method returns early, leaving
        /// the current list untouched, when there are no analytes or the first has no points.
        /// </summary>
        private void RefreshCurveAnalyteList()
        {
            if (Analytes == null || Analytes.Count == 0 || Analytes[0] == null || Analytes[0].Points == null) { return; }

            // Assay sets are read from points and compared as text against CurveModel.AssaySet,
            // hence the ToString calls below.
            var assaySets = Analytes[0].Points.Select(aa => aa.AssaySet).Distinct();
            var rAssayCurveAnalytes2 = new FullyObservableCollection<AssayAndCurveAnalyte>();
            foreach (var assayset in assaySets)
            {
                var isAnyAnalyteIncluded = Analytes.Where(a => a.Included);
                if (isAnyAnalyteIncluded != null && assayset > 0)
                {
                    var rAssayCurves = new AssayAndCurveAnalyte() { AssaySet = assayset.ToString()};
                    rAssayCurves.CurveAndAnalytes = new FullyObservableCollection<CurveAndAnalyte>();
                    foreach (AnalyteModel analyte in isAnyAnalyteIncluded)
                    {
                        foreach (CurveModel curveModel in analyte.CurveData.Where(cd => cd.AssaySet == assayset.ToString()))
                        {
                            CurveAndAnalyte curveAndAnalyte = new CurveAndAnalyte()
                            {
                                AssaySet = curveModel.AssaySet,
                                AnalyteName = analyte.AnalyteName,
                                DisplayIndex = analyte.DisplayIndex,
                                CurveData = curveModel,
                            };
                            rAssayCurves.CurveAndAnalytes.Add(curveAndAnalyte);
                        }
                    }
                    rAssayCurveAnalytes2.Add(rAssayCurves);
                }
            }

            // Preserve IsExpanded
            if (CurveListViewModel.AssayCurveAnalyte != null && CurveListViewModel.AssayCurveAnalyte.Count > 0)
            {
                // Expansion state carries over by matching AssaySet text between old and new
                // groups. Sets seen for the first time keep their default IsExpanded, and an old
                // set listed twice supplies its first value.
                var lookup = CurveListViewModel.AssayCurveAnalyte.ToLookup(a => a.AssaySet, a => a.IsExpanded);
                foreach (AssayAndCurveAnalyte item in rAssayCurveAnalytes2)
                {
                    var prevExpandValue = lookup[item.AssaySet].FirstOrDefault();
                    if (lookup[item.AssaySet].Any())
                    {
                        item.IsExpanded = prevExpandValue;
                    }
                }
            }

            // The undo hook is attached only after assignment, so the IsExpanded values copied
            // above create no undo entries.
            CurveListViewModel.AssayCurveAnalyte = rAssayCurveAnalytes2;
            CurveListViewModel.AssayCurveAnalyte.ItemPropertyChanging += AssayCurveAnalyte_ItemPropertyChanging;
        }

        /// <summary>
        /// Fires before an IsExpanded value changes, so serializing the whole collection captures
        /// the state prior to the toggle. HistoryAction's string branch restores that JSON.
        /// </summary>
        private void AssayCurveAnalyte_ItemPropertyChanging(object sender, ItemPropertyChangingEventArgs e)
        {
            if (e.PropertyName == nameof(AssayAndCurveAnalyte.IsExpanded))
            {
                var snapshot = Tuple.Create(RunName, JsonConvert.SerializeObject(CurveListViewModel.AssayCurveAnalyte));
                UndoStackPush(snapshot, true);
            }
        }

        /// <summary>
        /// Visibility is passed to the point list after the base has handled it.
        /// </summary>
        protected override void OnIsVisibleChanged(bool isVisible)
        {
            base.OnIsVisibleChanged(isVisible);

            MultiAnalytePointListViewModel.IsVisible = isVisible;
        }

        /// <summary>
        /// Every analyte is recalculated with updatePoints: true; a null collection is skipped.
        /// </summary>
        private void PerformAnalyteModelCalculations()
        {
            if (Analytes != null)
            {
                foreach (AnalyteModel analyte in Analytes)
                {
                    analyte.PerformCalculations(updatePoints: true);
                }
            }
        }

        #endregion Protected methods

        #region Event handlers

        /// <summary>
        /// The point list reports an undoable change through PropertyChanging, using a name that
        /// contains "ResultsHistoryModel" with a JSON payload after the last "~". The payload is
        /// deserialized and pushed. Example: "ResultsHistoryModel~{...}" yields "{...}". A name
        /// without "~" is parsed whole as JSON.
        /// </summary>
        private void MultiAnalytePointListViewModel_PropertyChanging(object sender, PropertyChangingEventArgs e)
        {
            if (e.PropertyName.Contains(nameof(ResultsHistoryModel)))
            {
                var snapshot = e.PropertyName.Split("~", StringSplitOptions.None).TakeLast(1);
                if (snapshot != null)
                {
                    var resultsModel = JsonConvert.DeserializeObject<ResultsHistoryModel>(snapshot.ElementAt(0));
                    var changingState = Tuple.Create(RunName, (object)resultsModel);
                    UndoStackPush(changingState, true);
                }
            }
        }

        /// <summary>
        /// Matches any property name containing ExpandCollapseAllRows and releases the pause set in
        /// TableOptionsViewModel_ExpandCollapseAllRowsRequested once the point list reports the
        /// bulk change.
        /// </summary>
        private void MultiAnalytePointListViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Contains("ExpandCollapseAllRows"))
            {
                UndoRedoHistoryPause = false;
            }
        }

        /// <summary>
        /// Keeps the table options' SelectedField in step with the selector after each change.
        /// </summary>
        private void FieldSelectorViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FieldSelectorViewModel.SelectedField))
            {
                TableMultiOptionsViewModel.SelectedField = FieldSelectorViewModel.SelectedField;
            }
        }

        /// <summary>
        /// Because this runs during PropertyChanging, SelectedField still holds the old field, and
        /// that old field becomes the FieldSelector undo entry.
        /// </summary>
        private void FieldSelectorViewModel_PropertyChanging(object sender, PropertyChangingEventArgs e)
        {
            if (e.PropertyName == nameof(FieldSelectorViewModel.SelectedField))
            {
                var selectedField = ((sender as FieldSelectorViewModel).SelectedField);
                var resultsModel = new ResultsHistoryModel()
                {
                    HistoryType = ResultsHistoryModel.ResultsHistoryModelType.FieldSelector,
                    FieldSelector = selectedField.Value
                };
                var changingState = Tuple.Create(RunName, (object)resultsModel);
                UndoStackPush(changingState, true);

                Trace.WriteLine("Changing In FieldSelectorViewModel-" + Enum.GetName(selectedField.Value) + ": " + e.PropertyName);
            }
        }

        /// <summary>
        /// Copying is delegated to the point list unchanged, with the replicates flag passed
        /// through.
        /// </summary>
        private void TableOptionsViewModel_CopyRowsToClipboardRequested(bool isReplicates)
        {
            MultiAnalytePointListViewModel.CopyRowsToClipboard(isReplicates);
        }

        /// <summary>
        /// Records only the rows whose state will flip: expanding records collapsed rows and
        /// collapsing records expanded rows, both as an Expanded entry. Example: with row A
        /// expanded and row B collapsed, expand-all records only B. No entry is pushed when nothing
        /// would change. History is then paused until the point list reports ExpandCollapseAllRows
        /// through PropertyChanged.
        /// </summary>
        private void TableOptionsViewModel_ExpandCollapseAllRowsRequested(bool expand)
        {
            if (MultiAnalytePointListViewModel.AggregatePoints == null) { return; }
            //Save old history if available
            if (expand)
            {
                var collapsedRows = MultiAnalytePointListViewModel.AggregatePoints.Where(ap => ap.IsExpanded == false).ToList();
                if (collapsedRows.Any())
                {
                    var resultsModel = new ResultsHistoryModel(collapsedRows);
                    resultsModel.HistoryType = ResultsHistoryModel.ResultsHistoryModelType.Expanded;
                    var snapshot = Tuple.Create(RunName, (object)resultsModel);
                    UndoStackPush(snapshot, true);
                }
            }
            else
            {
                var expandedRows = MultiAnalytePointListViewModel.AggregatePoints.Where(ap => ap.IsExpanded == true).ToList();
                if (expandedRows.Any())
                {
                    var resultsModel = new ResultsHistoryModel(expandedRows);
                    resultsModel.HistoryType = ResultsHistoryModel.ResultsHistoryModelType.Expanded;
                    var snapshot = Tuple.Create(RunName, (object)resultsModel);
                    UndoStackPush(snapshot, true);
                }
            }

            UndoRedoHistoryPause = true;
            MultiAnalytePointListViewModel.ExpandCollapseAllRows(expand);
        }

        /// <summary>
        /// Uses the same "~" JSON convention as the point list. In addition, before ResetIncluded
        /// or RemoveLowBeadCounts changes, all aggregate points are recorded as one
        /// MultiAnalyteIncluded entry. Nothing is recorded when AggregatePoints is null.
        /// </summary>
        private void TableMultiOptionsViewModel_PropertyChanging(object sender, PropertyChangingEventArgs e)
        {
            if (e.PropertyName.Contains(nameof(ResultsHistoryModel)))
            {
                var snapshot = e.PropertyName.Split("~", StringSplitOptions.None).TakeLast(1);
                if (snapshot != null)
                {
                    var resultsModel = JsonConvert.DeserializeObject<ResultsHistoryModel>(snapshot.ElementAt(0));
                    var changingState = Tuple.Create(RunName, (object)resultsModel);
                    UndoStackPush(changingState, true);

                }
            }
            else if ((e.PropertyName == nameof(TableMultiOptionsViewModel.ResetIncluded) || e.PropertyName == nameof(TableMultiOptionsViewModel.RemoveLowBeadCounts)) && MultiAnalytePointListViewModel.AggregatePoints != null)
            {
                var resultsModel = new ResultsHistoryModel() { HistoryType = ResultsHistoryModel.ResultsHistoryModelType.MultiAnalyteIncluded };
                resultsModel.AddRange(MultiAnalytePointListViewModel.AggregatePoints.ToList());
                var changingState = Tuple.Create(RunName, (object)resultsModel);
                UndoStackPush(changingState, true);
            }
        }

        /// <summary>
        /// Any change to an analyte's Points property ends in Points_CollectionChanged, which
        /// throws, so the points collection is treated as fixed once the analytes are set.
        /// </summary>
        private void Analytes_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AnalyteModel.Points))
            {
                Points_CollectionChanged(sender: null, e: null);
            }
        }

        /// <summary>
        /// Called with null sender and args; it ignores both and always throws
        /// ApplicationException.
        /// </summary>
        private void Points_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            throw new ApplicationException("Modifying analyte points collection failed, adding or removing points is not supported.");
        }

        #endregion Event handlers

        /// <summary>
        /// Shows a wait cursor while the base redo runs, then restores the default cursor by
        /// passing null.
        /// </summary>
        protected void RedoLastAction(object obj)
        {
            OSService.Instance.SetMouseCursor(Cursors.Wait);
            base.RedoLastAction(obj);
            OSService.Instance.SetMouseCursor(null);
        }

        protected void UndoLastAction(object obj)
        {
            OSService.Instance.SetMouseCursor(Cursors.Wait);
            base.UndoLastAction(obj);
            OSService.Instance.SetMouseCursor(null);
        }

        /// <summary>
        /// Applies a popped entry. For ResultsHistoryModel states it builds a reverting model of
        /// the same HistoryType, filled with the live state being overwritten, and returns it
        /// paired with RunName. For curve groupings it returns the replaced grouping as a bare JSON
        /// string. Any other state type returns null.
        /// </summary>
        public override object HistoryAction(object state)
        {
            Trace.WriteLine($"HistoryAction {state.GetType()}");
            // The test is an exact type match, so a subclass of ResultsHistoryModel gets null.
            if (state.GetType() == typeof(ResultsHistoryModel))
            {
                UndoRedoHistoryPause = true;
                var rHistoryModel = state as ResultsHistoryModel;
                var reverting = new ResultsHistoryModel();
                reverting.HistoryType = rHistoryModel.HistoryType;

                switch (rHistoryModel.HistoryType)
                {
                    // Stores the current field in reverting before restoring the recorded one.
                    case ResultsHistoryModel.ResultsHistoryModelType.FieldSelector:
                        reverting.FieldSelector = FieldSelectorViewModel.SelectedField.Value;
                        reverting.HistoryType = ResultsHistoryModel.ResultsHistoryModelType.FieldSelector;
                        FieldSelectorViewModel.SelectedField = rHistoryModel.FieldSelector;
                        break;
                    case ResultsHistoryModel.ResultsHistoryModelType.MultiAnalyteIncluded:
                        // Each recorded point is matched to a live point by concatenated PlateId
                        // and WellName. Aggregate points are searched among AggregatePoints and
                        // others among all replicates. The live point goes into reverting, then
                        // its Included value is restored and passed to the point list's checkbox
                        // handler.
                        foreach (MultiAnalytePoint rSnapshot in rHistoryModel.MultiAnalytePointsSnapShot)
                        {
                            MultiAnalytePoint multiAnalytePoint;
                            if (rSnapshot.IsAggregate)
                            {
                                multiAnalytePoint = MultiAnalytePointListViewModel.AggregatePoints.FirstOrDefault(ap => ap.PlateId + ap.WellName == rSnapshot.PlateId + rSnapshot.WellName);
                            }
                            else
                            {
                                multiAnalytePoint = MultiAnalytePointListViewModel.AggregatePoints.SelectMany(ap => ap.Replicates).FirstOrDefault(ap => ap.PlateId + ap.WellName == rSnapshot.PlateId + rSnapshot.WellName);
                            }
                            reverting.Add(multiAnalytePoint);

                            multiAnalytePoint.Included = rSnapshot.Included;
                            MultiAnalytePointListViewModel.IncludedCheckboxHandler(multiAnalytePoint);

                            if (rSnapshot.Included == null) // auto-exclude other analytes in the MultiAnalytePoint as well
                            {
                                // For a point whose restored Included is null, each analyte point
                                // that was false in the snapshot is set false on the live point
                                // and, for aggregates, on the matching live replicate. Each
                                // position is collected. Example: a replicate with analyte points
                                // [true, false, true] excludes position 1.
                                var affectedAnalytePointIndices = new List<int>();
                                if (rSnapshot.IsAggregate)
                                {
                                    foreach (var mReplicate in rSnapshot.Replicates)
                                    {
                                        foreach (var ap in mReplicate.AnalytePoints.Where(ap => ap.Included == false).ToList())
                                        {
                                            var index = mReplicate.AnalytePoints.IndexOf(ap);
                                            if (index >= 0)
                                            {
                                                multiAnalytePoint.AnalytePoints[index].Included = false;
                                                var replicateMap = multiAnalytePoint.Replicates.FirstOrDefault(r => r.PlateId + r.WellName == mReplicate.PlateId + mReplicate.WellName);
                                                if (replicateMap != null)
                                                {
                                                    replicateMap.AnalytePoints[index].Included = false;
                                                    affectedAnalytePointIndices.Add(index);
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    foreach(AnalytePoint ap in rSnapshot.AnalytePoints.Where(ap=>ap.Included == false).ToList())
                                    {
                                        var index = rSnapshot.AnalytePoints.IndexOf(ap);
                                        if (index >= 0)
                                        {
                                            multiAnalytePoint.AnalytePoints[index].Included = false;
                                            affectedAnalytePointIndices.Add(index);
                                        }
                                    }
                                }

                                // Collected positions are used directly as indices into Analytes,
                                // so analyte points and analytes share ordering. For standards and
                                // blanks, each affected analyte is flagged and recalculated at
                                // once, and blanks also get background recalculation; a position
                                // collected twice recalculates twice.
                                if (rSnapshot.SampleUse == SampleUseEnum.Standard || rSnapshot.SampleUse == SampleUseEnum.Blank)
                                {
                                    foreach (var index in affectedAnalytePointIndices)
                                    {
                                        var analyte = Analytes[index];
                                        if (rSnapshot.SampleUse == SampleUseEnum.Blank)
                                        {
                                            analyte.NeedsBackgroundCalculation = true;
                                        }
                                        analyte.NeedsCurveAndLoqCalculation = true;
                                        analyte.PerformCalculations(true);
                                    }
                                }
                            }
                        }
                        break;
                    case ResultsHistoryModel.ResultsHistoryModelType.AnalyteIncluded:
                        // Only the first recorded point is used, searched among replicates.
                        // Reverting keeps the same AnalyteChangeIndex, and the include handler
                        // runs only when a live match exists.
                        var snapshot = rHistoryModel.MultiAnalytePointsSnapShot.ElementAt(0);
                        var multiPoint = MultiAnalytePointListViewModel.AggregatePoints.SelectMany(ap => ap.Replicates).FirstOrDefault(ap => ap.PlateId + ap.WellName == snapshot.PlateId + snapshot.WellName);
                        reverting.AnalyteChangeIndex = rHistoryModel.AnalyteChangeIndex;
                        reverting.Add(multiPoint);
                        if (multiPoint != null)
                        {
                            MultiAnalytePointListViewModel.AnalyteLevelMultiAnalytePointIncludeHandler(multiPoint, rHistoryModel.AnalyteChangeIndex.Value);
                        }
                        break;
                    case ResultsHistoryModel.ResultsHistoryModelType.Expanded:
                        // Each recorded aggregate row gets its recorded IsExpanded back, and the
                        // live rows are collected into reverting.
                        foreach (MultiAnalytePoint snapshot2 in rHistoryModel.MultiAnalytePointsSnapShot)
                        {
                            var rExpanded = MultiAnalytePointListViewModel.AggregatePoints.FirstOrDefault(p => p.PlateId + p.WellName == snapshot2.PlateId + snapshot2.WellName);
                            reverting.Add(rExpanded);
                            rExpanded.IsExpanded = snapshot2.IsExpanded;
                        }
                        break;
                }
                // The pause is lowered before returning, so later user changes are recorded again.
                UndoRedoHistoryPause = false;
                return Tuple.Create(RunName, (object)reverting);
            }
            else if (state.GetType() == typeof(string))//CurveAssays
            {
                // The current grouping is serialized first as the returned reverse state. The
                // incoming JSON is then deserialized into a new collection, and the IsExpanded
                // undo hook is reattached while paused.
                var rstate = JsonConvert.SerializeObject(CurveListViewModel.AssayCurveAnalyte);
                UndoRedoHistoryPause = true;
                CurveListViewModel.AssayCurveAnalyte = JsonConvert.DeserializeObject<FullyObservableCollection<AssayAndCurveAnalyte>>(state as string);
                CurveListViewModel.AssayCurveAnalyte.ItemPropertyChanging += AssayCurveAnalyte_ItemPropertyChanging;
                UndoRedoHistoryPause = false;
                return rstate;
            }
            return null;
        }
    }
}
