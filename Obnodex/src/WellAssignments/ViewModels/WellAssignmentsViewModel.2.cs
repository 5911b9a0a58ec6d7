/*
 * Runs the well-assignment screen. Users select wells on one or more plates, mark them as
 * standards, samples, controls, background or clear, and edit each group's expected concentrations
 * and dilution factor in a grid. SetWell numbers the selected wells into replicate groups, and
 * WellToWellGroupHandler keeps PlateAssignmentGroups in step; that collection's change events then
 * mirror its rows into EditableDataGrid. When StandardsDivisor is set, PerformStandardsDivision
 * derives each standard's concentrations from the standard before it by division. Run data comes
 * in through OnSetRunData (plates) and OnSetAnalytes (groups, grid, analyte order). Edits go back
 * to the analyte points through UpdateApplicationModels when the view is hidden and
 * FlushBeforeSaving finds a change against the snapshot taken on show.
 */
using Newtonsoft.Json;
using Obnodex.Core.DataClasses;
using Obnodex.Core.LuminexCsv.Models;
using Obnodex.Core.Logging;
using Obnodex.Core.Messenger;
using Obnodex.WellAssignments.Models;
using Obnodex.Wpf.Commands;
using Obnodex.Wpf.Services;
using Obnodex.Wpf.Stores;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Obnodex.WellAssignments.ViewModels
{
    public class WellAssignmentsViewModel : RunViewModelBase, IChildrenDisposableViewModel, IChildrenSaveableViewModel
    {
        #region Public Commands 
        public ICommand LeftButtonDownCommand { get; private set; } // Single left mouseclick Well Selection
        public ICommand ShiftModifiedLeftButtonDownCommand { get; private set; } // Multiple left mouseclick Well Selection
        public ICommand ControlModifiedLeftButtonDownCommand { get; private set; } // Multiple left mouseclick Well Selection
        public ICommand MouseWheelZoomCommand { get; private set; }
        public ICommand SetWellToAutoReplicateValueAssignment { get; private set; }
        public ICommand SetWellToBackgroundCommand { get; private set; } // Commands when toggle buttons are clicked
        public ICommand SetWellToClearCommand { get; private set; }
        public ICommand SetWellToControlCommand { get; private set; }
        public ICommand SetWellToHorizontalAssignment { get; private set; }
        public ICommand SetWellToStandardCommand { get; private set; }
        public ICommand SetWellToUnknownCommand { get; private set; }
        public ICommand SetWellToVerticalAssignment { get; private set; }
        public ICommand CopyWellAssignmentCommand { get; private set; }
        public ICommand PasteWellAssignmentCommand { get; private set; }
        public ICommand SelectAllWellAssignmentCommand { get; private set; }
        public ICommand UnSelectAllWellsCommand { get; private set; }
        public ICommand UndoLastActionCommand { get; private set; }
        public ICommand SetConfigurationMenuCommand { get; private set; }
        public ICommand EditableDataGridCellEditEndingCommand { get; private set; }
        public ICommand EditableDataGridSelectionChangedCommand { get; private set; }
        public ICommand UpdateStandardsDivisorCommand { get; private set; }
        public ICommand StandardsDivisorDirectionClickCommand { get; private set; }
        public ICommand CopyEditableDataGridCellsCommand { get; private set; }
        public ICommand PasteEditableDataGridCellsCommand { get; private set; }
        public ICommand DeleteEditableDataGridCellsCommand { get; private set; }
        public ICommand PlateZoomInCommand { get; private set; }
        public ICommand PlateZoomOutCommand { get; private set; }

        #endregion

        #region Private Fields
        /// <summary>
        /// Set by any analyte item property change. On the next show, OnIsVisibleChanging checks it
        /// and UpdateAnalyteOrderCollection clears it, so column names and order are refreshed once
        /// rather than on every edit.
        /// </summary>
        private bool _changeInAnalytesDataGrid = false;
        /// <summary>
        /// Json.NET snapshot of PlateAssignmentGroups, taken each time the view becomes visible.
        /// FlushBeforeSaving compares against it and does nothing while it is still null.
        /// </summary>
        private string _initialPlateGroupAssignmentState = null;
        private bool _editableDataGridInteractable = false;
        private double? _standardsDivisor = null;
        private bool _standardsDivisorDirectionIsChecked = false;
        private int _dataGridScrollValue = 0;
        /// <summary>
        /// Number of wells per replicate group. While it is null, the standard, unknown and control
        /// commands only prompt for a value and assign nothing.
        /// </summary>
        private double? _replicateCount = null;
        private bool _isReplicateCountFocused = false;
        private bool _isPlateFocused = false;
        #endregion

        #region Public Observable Properties

        public ObservableCollection<AnalyteDetailModel> AnalytesOrderCollection
        {
            get => _analytesOrderCollection;
            set
            {
                if (_analytesOrderCollection != value)
                {
                    // The incoming collection is copied and sorted by DisplayIndex, so the grid
                    // columns follow display order. Later changes to the caller's instance are not
                    // seen here.
                    List<AnalyteDetailModel> ordered = value.OrderBy((aoc) => { return aoc.DisplayIndex; }).ToList();
                    _analytesOrderCollection = new ObservableCollection<AnalyteDetailModel>(ordered);
                    NotifyOnPropertyChanged();
                }
            }
        }
        public ObservableCollection<object> EditableDataGrid
        {
            get => _editableDataGrid;
            set
            {
                if (_editableDataGrid != value)
                {
                    _editableDataGrid = value;
                    // Cell selections are keyed by row objects, so they are dropped whenever the
                    // row collection is replaced.
                    SelectedEditableDataGridCells.Clear();
                    NotifyOnPropertyChanged();
                }
            }
        }
        public bool EditableDataGridInteractable
        {
            get => _editableDataGridInteractable;
            set
            {
                if (_editableDataGridInteractable != value)
                {
                    _editableDataGridInteractable = value;
                    NotifyOnPropertyChanged();
                }
            }
        }
        public FullyObservableCollection<PlateViewModelBase> Plates
        {
            get => _plates;
            set
            {
                if (_plates != value)
                {
                    _plates = value;
                    NotifyOnPropertyChanged();
                }
            }
        }
        public FullyObservableCollection<WellGroupViewModel> PlateAssignmentGroups
        {
            get => _plateAssignmentGroups;
            set
            {
                if (_plateAssignmentGroups != value)
                {
                    _plateAssignmentGroups = value;
                    NotifyOnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Maps each grid row (a well group) to the SortMemberPaths of its selected columns. These
        /// are analyte keys made of an underscore plus the bead id, or the DilutionFactor column
        /// name. EditableDataGridSelectionChanged removes entries that are left with no columns.
        /// </summary>
        public Dictionary<WellGroupViewModel, List<string>> SelectedEditableDataGridCells
        {
            get => _selectedEditableDataGridCells;
            set
            {
                if (_selectedEditableDataGridCells != value)
                {
                    _selectedEditableDataGridCells = value;
                }
            }
        }
        public double? StandardsDivisor
        {
            get => _standardsDivisor;
            set
            {
                if (_standardsDivisor != value)
                {
                    // Values below 1 are stored as null, which turns the division chain off; e.g.
                    // 0.5 becomes null, while 2 divides each standard by 2.
                    _standardsDivisor = (value < 1) ? null : value;
                    NotifyOnPropertyChanged();
                }
            }
        }
        public bool StandardsDivisorDirectionIsChecked
        {
            get => _standardsDivisorDirectionIsChecked;
            set
            {
                if (_standardsDivisorDirectionIsChecked != value)
                {
                    _standardsDivisorDirectionIsChecked = value;
                    NotifyOnPropertyChanged();
                }
            }
        }
        public double PlateZoomValueMin
        {
            get => _plateZoomValueMin;
            set
            {
                if (_plateZoomValueMin != value)
                {
                    _plateZoomValueMin = value;
                    NotifyOnPropertyChanged();
                }
            }
        }
        public double PlateZoomValueMax
        {
            get => _plateZoomValueMax;
            set
            {
                if (_plateZoomValueMax != value)
                {
                    _plateZoomValueMax = value;
                    NotifyOnPropertyChanged();
                }
            }
        }
        public double PlateZoomValue
        {
            get => _plateZoomValue;
            set
            {
                // Notifies on every set, even when the value is unchanged, so repeated zoom steps
                // at a bound still refresh bindings.
                _plateZoomValue = value;
                NotifyOnPropertyChanged();
            }
        }
        public int DataGridScrollValue
        {
            get => _dataGridScrollValue;
            set
            {
                if (_dataGridScrollValue != value)
                {
                    _dataGridScrollValue = value;
                    NotifyOnPropertyChanged();
                }
            }
        }
        public double? ReplicateCount
        {
            get => _replicateCount;
            set
            {
                if (_replicateCount != value)
                {
                    _replicateCount = value;
                    NotifyOnPropertyChanged();
                }
            }
        }
        public bool IsReplicateCountFocused
        {
            get => _isReplicateCountFocused;
            set
            {
                if (_isReplicateCountFocused != value)
                {
                    _isReplicateCountFocused = value;
                    NotifyOnPropertyChanged();
                }
            }
        }
        public bool IsPlateFocused
        {
            get => _isPlateFocused;
            set
            {
                // Notifies even when already true, so setting it on each show raises the change
                // again.
                _isPlateFocused = value;
                NotifyOnPropertyChanged();
            }
        }
        /// <summary>
        /// True keeps the selection's enumeration order when numbering replicates. False numbers
        /// wells plate by plate and column by column (see SetWell).
        /// </summary>
        public bool HorizontalAutoReplicate
        {
            get => _horizontalAutoReplicate;
            set
            {
                if (value != _horizontalAutoReplicate)
                {
                    _horizontalAutoReplicate = value;
                    NotifyOnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Filled by ServingCopiedWells from a messenger reply and read by PasteWellAssignment. It
        /// never holds this instance's own copy directly.
        /// </summary>
        public List<WellViewModel> CopiedWells
        {
            get => _copiedWells;
            private set
            {
                if (_copiedWells != value)
                {
                    _copiedWells = value;
                }
            }
        }
        public List<WellGroupViewModel> CopiedWellGroups
        {
            get => _copiedWellGroups;
            private set
            {
                if (_copiedWellGroups != value)
                {
                    _copiedWellGroups = value;
                }
            }
        }
        public Dictionary<string, string> CopiedAnalyteDefinition
        {
            get => _copiedAnalyteDefinition;
            private set
            {
                if (_copiedAnalyteDefinition != value)
                {
                    _copiedAnalyteDefinition = value;
                }
            }
        }

        public bool IsFrozen
        {
            get => _isFrozen;
            set
            {
                if (_isFrozen != value)
                {
                    _isFrozen = value;
                    NotifyOnPropertyChanged();
                }
            }
        }

        #endregion
        public WellAssignmentsViewModel()
        {
            // Assign the public commands to the methods
            LeftButtonDownCommand = new RelayCommand(LeftButtonDown);
            ShiftModifiedLeftButtonDownCommand = new RelayCommand(ShiftModifiedLeftButtonDown);
            ControlModifiedLeftButtonDownCommand = new RelayCommand(ControlModifiedLeftButtonDown);
            MouseWheelZoomCommand = new RelayCommand(MouseWheelZoom);
            // Standard, unknown and control use HelperReady, which also posts a notification when
            // nothing is selected. Background and clear use the silent AnyWellsSelected check.
            SetWellToStandardCommand = new RelayCommand(SetWellToStandard, HelperReady);
            SetWellToUnknownCommand = new RelayCommand(SetWellToUnknown, HelperReady);
            SetWellToBackgroundCommand = new RelayCommand(SetWellToBackground, AnyWellsSelected);
            SetWellToClearCommand = new RelayCommand(SetWellToClear, AnyWellsSelected);
            SetWellToControlCommand = new RelayCommand(SetWellToControl, HelperReady);
            CopyWellAssignmentCommand = new RelayCommand(CopyWellAssignment);
            PasteWellAssignmentCommand = new RelayCommand(PasteWellAssignment);
            UnSelectAllWellsCommand = new RelayCommand(UnSelectAllWells);
            SelectAllWellAssignmentCommand = new RelayCommand(SelectAllWellAssignment);
            EditableDataGridCellEditEndingCommand = new RelayCommand(EditableDataGridCellEditEnding);
            EditableDataGridSelectionChangedCommand = new RelayCommand(EditableDataGridSelectionChanged);
            UpdateStandardsDivisorCommand = new RelayCommand(UpdateStandardsDivisor);
            StandardsDivisorDirectionClickCommand = new RelayCommand(StandardsDivisorDirectionClick);
            CopyEditableDataGridCellsCommand = new RelayCommand(CopyEditableDataGridCells);
            PasteEditableDataGridCellsCommand = new RelayCommand(PasteEditableDataGridCells);
            DeleteEditableDataGridCellsCommand = new RelayCommand(DeleteEditableDataGridCells);
            PlateZoomInCommand = new RelayCommand(PlateZoomIn);
            PlateZoomOutCommand = new RelayCommand(PlateZoomOut);
            // Copied wells reach this instance only through this subscription. CleanUp unregisters
            // it.
            MessengerService.Instance.Subscribe("ServingCopiedWells", ServingCopiedWells);
            // Group selection and group add/remove drive well selection and grid rows
            // respectively, so these handlers must be attached before any group is added.
            PlateAssignmentGroups.ItemPropertyChanged += PlateAssignmentGroups_ItemPropertyChanged;
            PlateAssignmentGroups.CollectionChanged += PlateAssignmentGroups_CollectionChanged;
        }
        /// <summary>
        /// Only traces finalization; it releases nothing.
        /// </summary>
        ~WellAssignmentsViewModel()
        {
            Trace.WriteLine("Destructing WellAssignmentsViewModel");
        }
        #region Copy/Paste Methods
        private void CopyWellAssignment(object sender)
        {
            // Only groups flagged WellSelected go into the copy.
            List<WellGroupViewModel> groups = PlateAssignmentGroups.Where((pag) => { return pag.WellSelected; }).ToList();
            // Wells are gathered plate by plate, row by row, in enumeration order. Paste pairs
            // them with its own selection in that same order, so the shape of each selection
            // decides where every value lands.
            string wellsString = JsonConvert.SerializeObject(Plates.SelectMany((p) => { return p.WellRow.SelectMany((wr) => { return wr.Wells.Where((w) => { return w.IsSelected; }); }); }).ToList());
            string groupsString = JsonConvert.SerializeObject(groups);
            // The Json.NET round trip yields detached copies of the wells and groups, so later
            // edits here do not change what was copied. Only members that Json.NET serializes
            // survive.
            List<WellViewModel> wells = JsonConvert.DeserializeObject<List<WellViewModel>>(wellsString);
            List<WellGroupViewModel> newGroups = JsonConvert.DeserializeObject<List<WellGroupViewModel>>(groupsString);
            // Maps each analyte's key (underscore plus BeadRegionId, the form used as
            // ExpectedConcentration keys) to its name. Paste uses it to compare analyte names and
            // to look up values. A repeated BeadRegionId would make Add throw.
            Dictionary<string, string> analyteDefinition = new Dictionary<string, string>();
            foreach (var analyte in Analytes)
            {
                analyteDefinition.Add($"_{analyte.BeadRegionId}", analyte.AnalyteName);
            }
            // Clears the selection after capture, so the paste target has to be selected afresh.
            UnSelectAllWells();
            var copiedData = new Tuple<List<WellGroupViewModel>, List<WellViewModel>, Dictionary<string, string>>(newGroups, wells, analyteDefinition);
            // Nothing is kept on this instance. The copy becomes usable for paste only once a
            // "ServingCopiedWells" message hands the same tuple back.
            MessengerService.Instance.NotifyColleagues("CopyingWells", (copiedData));
        }
        private void PasteWellAssignment(object sender)
        {
            // Reads CopiedWellGroups and CopiedWells right after the request, so it works with
            // whatever ServingCopiedWells has stored by the time NotifyColleagues returns. An
            // empty CopiedWells makes the paste do nothing.
            MessengerService.Instance.NotifyColleagues("RequestCopiedWells", null);
            List<WellGroupViewModel> _copiedWellGroups = CopiedWellGroups;
            List<WellViewModel> _copiedWells = CopiedWells;
            if (_copiedWells.Count > 0)
            {
                List<WellViewModel> selectedWells = Plates.SelectMany((sp) => { return sp.WellRow.SelectMany((wr) => { return wr.Wells.Where((w) => { return w.IsSelected; }); }); }).ToList();
                List<string> selectedAnalyteNames = (from a in Analytes select a.AnalyteName).ToList();
                List<string> copiedAnalyteNames = (from a in CopiedAnalyteDefinition select a.Value).ToList();
                // Both set differences must be empty, so the two sides must name the same analytes
                // in any order; e.g. local A, B against copied A fails because B exists only
                // locally.
                IEnumerable<string> exceptInSelected = selectedAnalyteNames.Except(copiedAnalyteNames);
                IEnumerable<string> exceptInCopied = copiedAnalyteNames.Except(selectedAnalyteNames);
                if (exceptInSelected.Any() || exceptInCopied.Any())
                {
                    MessageStore.Instance.SetCurrentMessage("Copied Well Analytes Do Not Match Paste Well Analytes.\r\nPlease Check and Update Analytes!", "Paste Failed!", MessageType.Error, true, 5000);
                    return;
                }
                // The selection is cleared before the size check, so a refused paste still leaves
                // no wells selected.
                UnSelectAllWells();
                // Wells pair one to one; e.g. four copied wells need exactly four selected wells,
                // and three selected wells show the dimension message and paste nothing.
                if (selectedWells.Count != _copiedWells.Count())
                {
                    if (_copiedWells.Count - selectedWells.Count != 0)
                    {
                        string err = $"Paste Error: Copied Well Dimensions [{_copiedWells.Count}] Don't Match Paste Well Dimensions [{selectedWells.Count}]";
                        MessageStore.Instance.SetCurrentMessage(err, "", MessageType.Notification, true, 5000);
                    }
                    return;
                }
                // Pairs the i-th copied well with the i-th selected well.
                var zip = _copiedWells.Zip(selectedWells, (s, t) => new { Source = s, Target = t });
                List<WellGroupViewModel> changedWellGroups = new List<WellGroupViewModel>();
                foreach (var result in zip)
                {
                    result.Target.Concentration = result.Source.Concentration;
                    result.Target.DilutionFactor = result.Source.DilutionFactor;
                    result.Target.SampleName = result.Source.SampleName;
                    result.Target.SampleUse = result.Source.SampleUse;
                    result.Target.ReplicateGroupValue = result.Source.ReplicateGroupValue;
                    // Moves the target into the group that matches its pasted use and replicate
                    // value. The handler returns a group only when it had to create one.
                    WellGroupViewModel changingGroup = WellToWellGroupHandler(result.Target.SampleUse, result.Target);
                    if (changingGroup != null)
                    {
                        changedWellGroups.Add(changingGroup);
                    }
                }
                if (changedWellGroups.Count > 0)
                {
                    // Newly created groups first get their analyte properties and point-based
                    // values, so the copied group values written below have keys to land on.
                    SetAnalyteExpectedConcentrations(changedWellGroups);
                }
                foreach (WellGroupViewModel assignmentGroup in PlateAssignmentGroups)
                {
                    // Groups are matched by the text of SampleUse plus GroupNumber; e.g. a copied
                    // Standard with number 2 overwrites the local Standard 2, whatever wells
                    // either holds.
                    WellGroupViewModel copiedGroup = _copiedWellGroups.FirstOrDefault((pag) => { return $"{pag.SampleUse}{pag.GroupNumber}" == $"{assignmentGroup.SampleUse}{assignmentGroup.GroupNumber}"; });
                    if (copiedGroup != null)
                    {
                        // For each local key also present in the copied map, the copied group's
                        // value is written under the key of the local analyte with the same name.
                        // It goes into both the dictionary and the grid property. Sample name and
                        // dilution factor come along with it.
                        foreach (string analyte in assignmentGroup.ExpectedConcentration.Keys)
                        {
                            // Paste Over any Copied Well Values that we have Analytes for
                            if (CopiedAnalyteDefinition.ContainsKey(analyte))
                            {
                                string analyteName = CopiedAnalyteDefinition[analyte];
                                var foundAnalyte = Analytes.FirstOrDefault((AnalyteModel a) => { return a.AnalyteName == analyteName; });
                                if (foundAnalyte != null)
                                {
                                    string analyteBeadRegionKey = $"_{foundAnalyte.BeadRegionId}";
                                    double? val = copiedGroup.ExpectedConcentration[analyteBeadRegionKey];
                                    assignmentGroup.ExpectedConcentration[analyteBeadRegionKey] = val;
                                    assignmentGroup.SetPropertyValue(analyteBeadRegionKey, val);
                                    assignmentGroup.GroupSampleName = copiedGroup.GroupSampleName;
                                    assignmentGroup.DilutionFactor = copiedGroup.DilutionFactor;
                                }
                            }
                        }
                    }
                }
                // Re-derives the lower standards when a divisor is set, so the division chain
                // replaces any values pasted into derived standards.
                PerformStandardsDivision();
            }
        }
        /// <summary>
        /// Copies the selected grid block in two clipboard formats. Tab-separated text serves other
        /// programs. The raw matrix goes under "ObnodexWellAssignmentsDataGrid", which
        /// PasteEditableDataGridCells prefers. Rows follow SampleUse then GroupNumber, the order
        /// that paste and IsSelectionContiguous also use.
        /// </summary>
        private void CopyEditableDataGridCells(object sender)
        {
            // Rows are sorted by SampleUse then GroupNumber, the same sort that paste and
            // IsSelectionContiguous apply to PlateAssignmentGroups.
            var orderedCells = SelectedEditableDataGridCells.OrderBy((s) => { return s.Key.SampleUse; }).ThenBy((s) => { return s.Key.GroupNumber; });
            // A block that is not contiguous stops the copy with a notification, and the clipboard
            // is left as it was.
            if (!IsSelectionContiguous(SelectedEditableDataGridCells))
            {
                MessageStore.Instance.SetCurrentMessage("Copy Error: Selected Cells Not Contiguous", "Well Assignments DataGrid Error", MessageType.Notification, true, 2500);
                return;
            }
            string strings = "";
            List<List<double?>> values = new List<List<double?>>();
            // Within a row, cells are ordered by where their key sits among the string forms of
            // AnalytesOrderCollection. The dilution-factor key is not in that list, so IndexOf
            // gives -1 and it sorts before every analyte.
            List<string> orderedAnalyteNames = AnalytesOrderCollection.Select((aoc) => { return aoc.ToString(); }).ToList();
            foreach (var group in orderedCells)
            {
                List<double?> rowValues = new List<double?>();
                foreach (var selectedAnalyte in group.Value.OrderBy((a) => { return orderedAnalyteNames.IndexOf(a); }))
                {
                    // The dilution-factor column reads the group's DilutionFactor. A key missing
                    // from ExpectedConcentration yields null, so each row still has one value per
                    // selected cell.
                    if (selectedAnalyte == nameof(AnalyteDetailModel.DilutionFactor))
                    {
                        rowValues.Add(group.Key.DilutionFactor);
                    }
                    else if (group.Key.ExpectedConcentration.ContainsKey(selectedAnalyte))
                    {
                        double? value = group.Key.ExpectedConcentration[selectedAnalyte];
                        rowValues.Add(value);
                    }
                    else
                    {
                        rowValues.Add(null);
                    }
                }
                values.Add(rowValues);
            }
            foreach (var row in values)
            {
                // Cells are joined with tabs and each row ends in CRLF. A null prints as nothing,
                // e.g. the row 2, null, 5 becomes 2 TAB TAB 5 CRLF.
                for (int i = 0; i < row.Count; i++)
                {
                    strings += $"{row[i]}";
                    if (i < row.Count - 1)
                        strings += "\t";
                }
                strings += "\r\n";
            }
            var datagridtext = Tuple.Create<object, string>(strings, DataFormats.Text);
            var customOrNativeData = Tuple.Create<object, string>(values, "ObnodexWellAssignmentsDataGrid");
            var list = new List<Tuple<object, string>> { datagridtext, customOrNativeData };
            OSService.Instance.SetClipBoardContentsMultipleFormats(list);
        }
        private void PasteEditableDataGridCells(object sender)
        {
            // An empty selection returns silently and a non-contiguous one shows a notification.
            // Both checks happen before the clipboard is read.
            var orderedCells = SelectedEditableDataGridCells.OrderBy((s) => { return s.Key.SampleUse; }).ThenBy((s) => { return s.Key.GroupNumber; });
            if (!orderedCells.Any())
            {
                return;
            }
            else if (!IsSelectionContiguous(SelectedEditableDataGridCells))
            {
                MessageStore.Instance.SetCurrentMessage("Paste Error: Selected Cells Not Contiguous", "Well Assignments DataGrid Error", MessageType.Notification, true, 2500);
                return;
            }
            IDataObject contents = OSService.Instance.GetClipBoardContents();
            if (contents == null)
            {
                return;
            }
            // The whole group list, in the same sort order, gives the index of the first selected
            // row. Pasted rows then run downward through consecutive groups from there.
            List<WellGroupViewModel> availableWellGroup = PlateAssignmentGroups.OrderBy((s) => { return s.SampleUse; }).ThenBy((s) => { return s.GroupNumber; }).ToList();
            var firstSelection = orderedCells.FirstOrDefault();
            WellGroupViewModel selectedWellGroupStart = availableWellGroup.SingleOrDefault((a) => { return a == firstSelection.Key; });
            int pasteRowStartAt = availableWellGroup.IndexOf(selectedWellGroupStart);
            List<string> firstSelectionAnalytes = firstSelection.Value;
            // -1 stands for the dilution-factor column. If the first selected row lacks it, the
            // start is the DisplayIndex of the first AnalytesOrderCollection entry whose string
            // form is among that row's keys; e.g. selected columns at display indices 2 and 3
            // start the paste at 2.
            int pasteColumnStartAt = -1;
            if (!firstSelectionAnalytes.Any((a) => { return a == nameof(AnalyteDetailModel.DilutionFactor); }))
            {
                var orderedAnalyteModel = AnalytesOrderCollection.FirstOrDefault((aoc) => { return firstSelectionAnalytes.Contains(aoc.ToString()); });
                if (orderedAnalyteModel != null)
                {
                    pasteColumnStartAt = orderedAnalyteModel.DisplayIndex;
                }
            }
            List<List<double?>> pastedValueMatrix = new List<List<double?>>();
            // The custom format is tried first because it carries the exact double? matrix from
            // CopyEditableDataGridCells, nulls included. Otherwise the plain text is parsed.
            if (contents.GetDataPresent("ObnodexWellAssignmentsDataGrid"))
            {
                pastedValueMatrix = contents.GetData("ObnodexWellAssignmentsDataGrid") as List<List<double?>>;
            }
            else
            {
                string nativeData = contents.GetData(typeof(string)) as string;
                if (nativeData == null)
                    return;
                // A trailing CRLF leaves an empty last entry after splitting, and that entry is
                // dropped; e.g. two lines that each end in CRLF give two rows, not three.
                List<string> pasteData = nativeData.Split("\r\n").ToList();
                if (pasteData.LastIndexOf(string.Empty) == (pasteData.Count - 1))
                {
                    pasteData.RemoveAt(pasteData.Count - 1);
                }
                foreach (var row in pasteData)
                {
                    var rows = row.Split("\t");
                    List<double?> rowValues = new List<double?>();
                    foreach (var col in rows)
                    {
                        // Each tab-separated cell must parse as a double (current culture) or be
                        // empty, which becomes null. Any other text stops the paste before
                        // anything has been written, so the grid is unchanged.
                        if (double.TryParse(col, out double value))
                        {
                            rowValues.Add(value);
                        }
                        else if (string.IsNullOrEmpty(col))
                        {
                            rowValues.Add(null);
                        }
                        else
                        {
                            MessageStore.Instance.SetCurrentMessage($"Unexpected Data Format. Paste Operation Stopped!", null, MessageType.Notification, true, 2500);
                            return;
                        }
                    }
                    if (rowValues.Any())
                    {
                        pastedValueMatrix.Add(rowValues);
                    }
                }
            }
            if (!pastedValueMatrix.Any())
            {
                return;
            }
            else
            {
                // Checks copied dimensions vs paste dimensions (Rows, Columns) (Groups, Analytes)
                int copiedRows = pastedValueMatrix.Count();
                // The shape must match exactly: pasted rows against selected groups, and the
                // widest pasted row against the widest selected row; e.g. a 3x2 block pastes into
                // three groups of two cells but is refused for two groups.
                int copiedColumns = pastedValueMatrix.Select((c) => { return c.Count; }).Max();
                int pasteRows = orderedCells.Count();
                int pasteColumns = orderedCells.Select((c) => { return c.Value.Count; }).Max();
                if (copiedRows != pasteRows || copiedColumns != pasteColumns)
                {
                    MessageStore.Instance.SetCurrentMessage($"Paste Error: Copied Dimensions [Rows x Columns] [{copiedRows}x{copiedColumns}] Don't Match Paste Dimensions [{pasteRows}x{pasteColumns}]", null, MessageType.Notification, true, 5000);
                    return;
                }
            }
            // Paste Starts here!!!
            var pasteRowGroupsStartingAt = pasteRowStartAt;
            // Each pasted row goes to the next group in sort order, and rows that run past the
            // last group are skipped. The column index starts at the start column and moves up by
            // one per value.
            foreach (List<double?> row in pastedValueMatrix)
            {
                int colIndex = pasteColumnStartAt;
                WellGroupViewModel pasteWellGroupRow = availableWellGroup.ElementAtOrDefault(pasteRowGroupsStartingAt);
                pasteRowGroupsStartingAt++;
                if (pasteWellGroupRow == null)
                {
                    continue;
                }
                foreach (double? value in row)
                {
                    // Column -1 is the dilution factor and is written only to Sample groups. The
                    // next value falls on DisplayIndex 0, so the dilution factor acts as the
                    // column just left of the first analyte.
                    if (colIndex == -1)
                    {
                        if (pasteWellGroupRow.SampleUse == SampleUseEnum.Sample) // Dilution Factor Paste
                        {
                            pasteWellGroupRow.DilutionFactor = value;
                        }
                    }
                    else if (pasteWellGroupRow.SampleUse == SampleUseEnum.Standard || pasteWellGroupRow.SampleUse == SampleUseEnum.Control)
                    {
                        // Analyte values are written only to Standard and Control groups. Other
                        // groups pass over the value, but the column still advances.
                        try
                        {
                            // Single throws when no analyte, or more than one, has this
                            // DisplayIndex. The catch skips that value and moves on to the next
                            // column.
                            string columnAnalyteToPasteOver = AnalytesOrderCollection.Single((a) => { return a.DisplayIndex == colIndex; }).ToString();
                            pasteWellGroupRow.ExpectedConcentration[columnAnalyteToPasteOver] = value;
                            pasteWellGroupRow.SetPropertyValue(columnAnalyteToPasteOver, value);
                        }
                        catch (Exception)
                        {
                            colIndex++;
                            continue;
                        }
                    }
                    colIndex++;
                }
            }
            PerformStandardsDivision();
        }
        /// <summary>
        /// Every selected row loses its DilutionFactor, whichever columns are selected. Each
        /// selected analyte cell is set to null in both the dictionary and the grid property, and
        /// the dilution-factor key is skipped in the inner loop.
        /// </summary>
        private void DeleteEditableDataGridCells(object sender)
        {
            foreach (var highlightedCell in SelectedEditableDataGridCells)
            {
                highlightedCell.Key.DilutionFactor = null;
                foreach (String analyteBeadRegionKey in highlightedCell.Value)
                {
                    if (analyteBeadRegionKey == nameof(AnalyteDetailModel.DilutionFactor))
                    {
                        continue;
                    }
                    highlightedCell.Key.ExpectedConcentration[analyteBeadRegionKey] = null;
                    highlightedCell.Key.SetPropertyValue<double?>(analyteBeadRegionKey, null);
                }
            }
            // Re-runs the chain, so clearing the top standard's value also empties the standards
            // derived from it.
            PerformStandardsDivision();
        }
        #endregion
        private void SelectAllWellAssignment(object sender)
        {
            var allWells = 
                Plates.SelectMany((sp) => { return sp.WellRow.SelectMany((wr) => { return wr.Wells; }); } );
            // With nothing selected, every well on every plate is selected. Otherwise only plates
            // that already hold a selected well are filled; e.g. two selected wells on plate 1 and
            // none on plate 2 select all of plate 1 and leave plate 2 alone.
            if (!allWells.Where((aw) => { return aw.IsSelected; }).Any())
            {
                foreach (var well in allWells)
                {
                    well.IsSelected = true;
                }
            } 
            else
            {
                foreach (PlateViewModelBase plate in Plates)
                {
                    if (plate.WellRow.SelectMany((wr) => { return wr.Wells.Where((w) => { return w.IsSelected; }); }).Count() > 0)
                    {
                        foreach (var well in plate.WellRow.SelectMany((wr) => { return wr.Wells; }))
                        {
                            well.IsSelected = true;
                        }
                    }
                }
            }
        }
        private void UnSelectAllWells(object sender)
        {
            UnSelectAllWells();
        }
        #region Left Button Mouse Click Command Methods
        /// <summary>
        /// Replaces the selection: everything is cleared first, then each non-null well in the list
        /// is selected. An argument that is not a List&lt;WellViewModel&gt; just clears the
        /// selection.
        /// </summary>
        private void LeftButtonDown(object selectedWells)
        {
            UnSelectAllWells();
            if (selectedWells is List<WellViewModel>)
            {
                foreach (WellViewModel well in (selectedWells as List<WellViewModel>))
                {
                    if (well != null)
                    {
                        well.IsSelected = true;
                    }
                }
            }
        }
        /// <summary>
        /// Adds to the current selection without clearing it first.
        /// </summary>
        private void ShiftModifiedLeftButtonDown(object selectedWells)
        {
            if (selectedWells is List<WellViewModel>)
            {
                foreach (WellViewModel well in (selectedWells as List<WellViewModel>))
                {
                    well.IsSelected = true;
                }
            }
        }
        /// <summary>
        /// Toggles each passed well, so the modified click on a selected well deselects it.
        /// </summary>
        private void ControlModifiedLeftButtonDown(object selectedWells)
        {
            if (selectedWells is List<WellViewModel>)
            {
                foreach (WellViewModel well in (selectedWells as List<WellViewModel>))
                {
                    if (well.IsSelected)
                    {
                        well.IsSelected = false;
                    }
                    else
                    {
                        well.IsSelected = true;
                    }
                }
            }
        }
        /// <summary>
        /// The argument is a boxed int giving direction: positive steps zoom up by 0.1, and zero or
        /// negative steps it down by 0.1. A value already at or past a bound is set to that bound
        /// and not stepped. PlateZoomIn and PlateZoomOut pass 1 and -1.
        /// </summary>
        private void MouseWheelZoom(object sender)
        {
            if ((int)sender > 0)
            {
                if (PlateZoomValue >= PlateZoomValueMax)
                {
                    PlateZoomValue = PlateZoomValueMax;
                    return;
                }
                PlateZoomValue += 0.1;
            }
            else
            {
                if (PlateZoomValue <= PlateZoomValueMin)
                {
                    PlateZoomValue = PlateZoomValueMin;
                    return;
                }
                PlateZoomValue -= 0.1;
            }
        }
        #endregion
        #region Well Selection Related Command Methods
        private void SetWellToStandard(object sender)
        {
            // With no replicate count, the prompt runs on a background task and the command
            // returns at once, so nothing is assigned and the user has to run it again.
            if (ReplicateCount == null)
            {
                _ = Task.Run(async () =>
                {
                    await GetReplicateCountDialog();
                    return;
                });
                return;
            }
            // Deferred query: PreviewWellGroups and SetWell each enumerate it anew, and SetWell
            // clears the selection only after its loop.
            IEnumerable<WellViewModel> selectedWells = Plates.SelectMany((sp) => { return sp.WellRow.SelectMany((wr) => { return wr.Wells.Where((w) => { return w.IsSelected; }); }); });
            PreviewWellGroups(out int startingValue, SampleUseEnum.Standard, selectedWells);
            SetWell(SampleUseEnum.Standard, selectedWells);
            // Also deferred, so the background task below sees PlateAssignmentGroups as they are
            // when it runs. Unnamed standard groups get use plus number, e.g. Standard3.
            var standardGroups = PlateAssignmentGroups.Where((d) => { return d.SampleUse == SampleUseEnum.Standard; });
            foreach (var group in standardGroups)
            {
                if (string.IsNullOrEmpty(group.GroupSampleName))
                    group.GroupSampleName = $"{group.SampleUse}{group.GroupNumber}";
            }
            // Fire and forget: the grid refresh and, when a divisor is set, the division run on
            // the thread pool. An exception there is not observed here.
            _ = Task.Run(() => { return SetAnalyteExpectedConcentrationsAsync(standardGroups); });
        }

        /// <summary>
        /// Same flow as SetWellToStandard but with SampleUseEnum.Sample, so unnamed groups get
        /// names such as Sample2.
        /// </summary>
        private void SetWellToUnknown(object sender)
        {
            if (ReplicateCount == null)
            {
                _ = Task.Run(async () =>
                {
                    await GetReplicateCountDialog();
                    return;
                });
                return;
            }
            IEnumerable<WellViewModel> selectedWells = Plates.SelectMany((sp) => { return sp.WellRow.SelectMany((wr) => { return wr.Wells.Where((w) => { return w.IsSelected; }); }); });
            PreviewWellGroups(out int startingValue, SampleUseEnum.Sample, selectedWells);
            SetWell(SampleUseEnum.Sample, selectedWells);
            var unknownGroups = PlateAssignmentGroups.Where((d) => { return d.SampleUse == SampleUseEnum.Sample; });

            foreach (var group in unknownGroups)
            {
                if (string.IsNullOrEmpty(group.GroupSampleName))
                    group.GroupSampleName = $"{group.SampleUse}{group.GroupNumber}";
            }
            _ = Task.Run(() => { return SetAnalyteExpectedConcentrationsAsync(unknownGroups); });
        }

        /// <summary>
        /// Needs no replicate count: each background well gets replicate value 0, so all of them
        /// join the one Background group numbered 0, and every background group is renamed
        /// Background0.
        /// </summary>
        private void SetWellToBackground(object sender)
        {
            IEnumerable<WellViewModel> selectedWells = Plates.SelectMany((sp) => { return sp.WellRow.SelectMany((wr) => { return wr.Wells.Where((w) => { return w.IsSelected; }); }); });
            SetWell(SampleUseEnum.Background, selectedWells);
            var blankgroup = PlateAssignmentGroups.Where((d) => { return d.SampleUse == SampleUseEnum.Background; });
            foreach (var group in blankgroup)
            {
                group.GroupSampleName = "Background0";
            }
            _ = Task.Run(() => { return SetAnalyteExpectedConcentrationsAsync(blankgroup); });
        }

        /// <summary>
        /// Cleared wells leave their groups. Groups left empty are removed, which also drops their
        /// grid rows, and the division chain is then re-run over the standards that remain.
        /// </summary>
        private void SetWellToClear(object sender)
        {
            var selectedWells = Plates.SelectMany((sp) => { return sp.WellRow.SelectMany((wr) => { return wr.Wells.Where((w) => { return w.IsSelected; }); }); });
            SetWell(SampleUseEnum.Clear, selectedWells);
            PerformStandardsDivision();
            UnSelectAllWells();
        }

        /// <summary>
        /// Same flow as SetWellToStandard but with SampleUseEnum.Control, giving default names such
        /// as Control1.
        /// </summary>
        private void SetWellToControl(object sender)
        {
            if (ReplicateCount == null)
            {
                _ = Task.Run(async () =>
                {
                    await GetReplicateCountDialog();
                    return;
                });
                return;
            }
            var selectedWells = Plates.SelectMany((sp) => { return sp.WellRow.SelectMany((wr) => { return wr.Wells.Where((w) => { return w.IsSelected; }); }); });
            PreviewWellGroups(out int startingValue, SampleUseEnum.Control, selectedWells);
            SetWell(SampleUseEnum.Control, selectedWells);
            var controlGroups = PlateAssignmentGroups.Where((d) => { return d.SampleUse == SampleUseEnum.Control; });
            foreach (var group in controlGroups)
            {
                if (string.IsNullOrEmpty(group.GroupSampleName))
                    group.GroupSampleName = $"{group.SampleUse}{group.GroupNumber}";
            }
            _ = Task.Run(() => { return SetAnalyteExpectedConcentrationsAsync(controlGroups); });
        }
        #endregion
        #region Editable DataGrid Command Methods
        private void EditableDataGridCellEditEnding(object sender)
        {
            // The argument is the grid's CellEditEnding args, and the editing element is read as a
            // TextBox. Text that does not parse, including empty text, becomes null, which clears
            // the targeted values.
            DataGridCellEditEndingEventArgs e = (sender as DataGridCellEditEndingEventArgs);
            TextBox textbox = (e.EditingElement as TextBox);
            bool parsed = double.TryParse(textbox.Text, out double newValue);
            double? ed = default;
            if (parsed)
            {
                ed = newValue;
            }
            else
            {
                ed = null;
            }
            List<string> createdShifting = new List<string>();
            var editableStandardData = GetEditableStandard();
            // The typed value goes to every selected cell, not just the edited one, so one edit
            // can fill a whole block.
            foreach (var highlightedCell in SelectedEditableDataGridCells)
            {
                var selectedAnalytes = highlightedCell.Value;
                var standardsData = highlightedCell.Key;
                // While a divisor is set, the only standard that takes typed values is the
                // editable top standard from GetEditableStandard. Other standards are skipped
                // because the chain rewrites them, and non-standard rows are always handled.
                if (StandardsDivisor == null || highlightedCell.Key.SampleUse != SampleUseEnum.Standard || highlightedCell.Key == editableStandardData)
                {
                    foreach (var analyteBeadRegionKey in selectedAnalytes)
                    {
                        if (analyteBeadRegionKey != nameof(AnalyteDetailModel.DilutionFactor))
                        {
                            AnalyteDetailModel analyte = AnalytesOrderCollection.FirstOrDefault((aoc) => { return $"_{aoc.BeadID}" == analyteBeadRegionKey; });
                            if (analyte != null)
                            {
                                // Analyte cells take values only on Standard and Control rows,
                                // rounded to two decimals, with negatives stored as 0; e.g.
                                // 12.3456 stores 12.35 and -3 stores 0. Standard keys are recorded
                                // so only those analytes are re-divided.
                                if (standardsData.SampleUse == SampleUseEnum.Control || standardsData.SampleUse == SampleUseEnum.Standard)
                                {
                                    if (standardsData.SampleUse == SampleUseEnum.Standard)
                                    {
                                        createdShifting.Add(analyteBeadRegionKey);
                                    }
                                    if (ed != null)
                                    {
                                        ed = Math.Round(newValue, 2);
                                        if (ed < 0)
                                        {
                                            standardsData.ExpectedConcentration[$"_{analyte.BeadID}"] = 0;
                                            standardsData.SetPropertyValue($"_{analyte.BeadID}", (double)0);
                                        }
                                        else
                                        {
                                            standardsData.ExpectedConcentration[($"_{analyte.BeadID}")] = ed;
                                            standardsData.SetPropertyValue($"_{analyte.BeadID}", ed);
                                        }
                                    }
                                    else
                                    {
                                        standardsData.ExpectedConcentration[$"_{analyte.BeadID}"] = ed;
                                        standardsData.SetPropertyValue($"_{analyte.BeadID}", ed);
                                    }
                                }
                            }
                        }
                        else if (standardsData.SampleUse == SampleUseEnum.Sample)
                        {
                            // The dilution-factor column takes values only on Sample rows, rounded
                            // to two decimals with a floor of 1, so 0.5 stores 1. On rows of any
                            // other use it is set to null.
                            if (ed != null)
                            {
                                ed = Math.Round(newValue, 2);
                                if (ed < 1)
                                {
                                    standardsData.DilutionFactor = 1;
                                }
                                else
                                {
                                    standardsData.DilutionFactor = ed;
                                }
                            }
                            else
                            {
                                standardsData.DilutionFactor = ed;
                            }
                        }
                        else
                        {
                            standardsData.DilutionFactor = null;
                        }
                    }
                }
            }
            // The editor text is reset to what was actually stored for the edited cell, so changed
            // or refused input does not stay on screen. Sample rows show only their dilution
            // factor in display column 0, Background rows show nothing, and Standard or Control
            // rows show the stored value for the analyte whose key matches the column's
            // SortMemberPath.
            var data = (e.Row.DataContext as WellGroupViewModel);
            var coldataGrid = e.Column;
            if (data.SampleUse == SampleUseEnum.Sample)        // Unknown Group (DilutionFactor)
            {
                if (coldataGrid.DisplayIndex == 0)
                {
                    textbox.Text = data.DilutionFactor == null ? null : $"{(double)data.DilutionFactor}";
                }
                else
                {
                    textbox.Text = null;
                }
                // Edit Dilution Column Only
            }
            else if (data.SampleUse == SampleUseEnum.Background)                        // Background
            {
                textbox.Text = null;
                // Show Nothing for Backgrounds
            }
            else
            {
                if (coldataGrid.DisplayIndex == 0)                    // Standards and Controls
                {
                    textbox.Text = null;
                    // Edit Analytes Show Nothing for Unknowns
                }
                else
                {
                    var foundAnalyte = AnalytesOrderCollection.FirstOrDefault((aoc) => { return $"_{aoc.BeadID}" == coldataGrid.SortMemberPath; });
                    if (foundAnalyte != null)
                    {
                        double? textDisplay = data.ExpectedConcentration[$"_{foundAnalyte.BeadID}"];
                        textbox.Text = textDisplay == null ? null : $"{textDisplay}";
                    }
                }
            }
            // Re-derives only the standard analytes touched by this edit. If no standard cell was
            // touched the list is empty and nothing changes.
            if (StandardsDivisor != null)
            {
                PerformStandardsDivision(createdShifting);
            }
        }
        private void PlateZoomIn(object sender) => MouseWheelZoom(1);
        private void PlateZoomOut(object sender) => MouseWheelZoom(-1);
        private void UpdateStandardsDivisor(object sender)
        {
            // A null argument skips the division and leaves the current values in place.
            if ((sender as double?) != null) // Only executes when value != empty string or null since the binding converter (predicates) fails in those cases..
            {
                PerformStandardsDivision();
            }
        }
        /// <summary>
        /// Flipping the direction changes which end of the standards is the top. The concentration
        /// dictionaries are handed back in reverse group order, e.g. standards 1, 2, 3 holding A,
        /// B, C end up holding C, B, A, and each value is pushed to the grid property. The
        /// dictionaries are moved, not copied. Nothing happens without a divisor.
        /// </summary>
        private void StandardsDivisorDirectionClick(object sender)
        {

            if (StandardsDivisor != null)
            {
                var standards = PlateAssignmentGroups.Where((pag) => { return pag.SampleUse == SampleUseEnum.Standard; }).OrderBy((pag) => { return pag.GroupNumber; });
                if (standards.Count() > 0)
                {
                    List<Dictionary<string, double?>> standardsExpectedConcentration = standards.Select((s) => { return s.ExpectedConcentration; }).Reverse().ToList();
                    if (standardsExpectedConcentration.Count > 0)
                    {
                        for (int index = 0; index < standards.Count(); index++)
                        {
                            Dictionary<string, double?> availableStandardConcentration = standardsExpectedConcentration[index];
                            standards.ElementAt(index).ExpectedConcentration = availableStandardConcentration;
                            foreach (var kvexcon in availableStandardConcentration)
                            {
                                standards.ElementAt(index).SetPropertyValue(kvexcon.Key, kvexcon.Value);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Keeps SelectedEditableDataGridCells in step with the grid. An added cell appends its
        /// column's SortMemberPath under its row's group, skipping duplicates; a removed cell takes
        /// it out, and a row with no columns left is dropped.
        /// </summary>
        private void EditableDataGridSelectionChanged(object sender)
        {
            SelectedCellsChangedEventArgs selectedCellsChangedArgs = (sender as SelectedCellsChangedEventArgs);
            if (selectedCellsChangedArgs != null)
            {
                if (selectedCellsChangedArgs.AddedCells.Count > 0)
                {
                    foreach (var addedCell in selectedCellsChangedArgs.AddedCells)
                    {
                        string columnSortMemberPath = addedCell.Column.SortMemberPath;
                        WellGroupViewModel selectedRow = (addedCell.Item as WellGroupViewModel);
                        if (!SelectedEditableDataGridCells.ContainsKey(selectedRow))
                        {
                            SelectedEditableDataGridCells.Add(selectedRow, new List<string>());
                        }
                        List<string> selectedGroupAnalytes;
                        selectedGroupAnalytes = SelectedEditableDataGridCells[selectedRow];
                        if (!selectedGroupAnalytes.Contains(columnSortMemberPath))
                        {
                            selectedGroupAnalytes.Add(columnSortMemberPath);
                        }
                    }
                }
                if (selectedCellsChangedArgs.RemovedCells.Count > 0)
                {
                    foreach (var removedCell in selectedCellsChangedArgs.RemovedCells)
                    {
                        // A failed removal is logged and skipped, so one bad cell does not stop
                        // the others.
                        try
                        {
                            string columnSortMemberPath = removedCell.Column.SortMemberPath;
                            WellGroupViewModel selectedRow = (removedCell.Item as WellGroupViewModel);
                            if (SelectedEditableDataGridCells.ContainsKey(selectedRow))
                            {
                                List<string> selectedGroupAnalytes;
                                selectedGroupAnalytes = SelectedEditableDataGridCells[selectedRow];
                                if (selectedGroupAnalytes.Contains(columnSortMemberPath))
                                {
                                    selectedGroupAnalytes.Remove(columnSortMemberPath);
                                }
                                if (selectedGroupAnalytes.Count == 0)
                                {
                                    SelectedEditableDataGridCells.Remove(selectedRow);
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("Couldn't Remove Cell From WellAssignments DataGrid", ex);
                        }
                    }
                }
            }
        }
        #endregion

        #region Command Predicates
        /// <summary>
        /// Stops at the first selected well found across all plates and rows.
        /// </summary>
        private bool AnyWellsSelected(object obj)
        {
            if (Plates
                .Any((p) => { return p.WellRow
                        .Any((wr) => { return wr.Wells
                                .Any((w) => { return w.IsSelected == true; }); }); }))
                return true;
            return false;
        }
        /// <summary>
        /// Can-execute check for the standard, unknown and control commands. It uses the same test
        /// as AnyWellsSelected but posts a notification each time it is evaluated with no well
        /// selected.
        /// </summary>
        private bool HelperReady(object obj)
        {
            bool ready = AnyWellsSelected(null);
            string eMsg = $"Error Setting Wells:";
            if (!ready)
            {
                eMsg += " At Least One Well Needs To Be Selected!";
                MessageStore.Instance.SetCurrentMessage(eMsg, "", MessageType.Notification, true, 5000);
            }
            return ready;
        }
        #endregion

        #region Collection and Item Changed Methods

        private void Analytes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }

        private void Analytes_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            _changeInAnalytesDataGrid = true;
        }

        /// <summary>
        /// Mirrors group additions and removals into EditableDataGrid, one row per group; Replace
        /// and Move are ignored. The grid is interactable while groups exist. Once the collection
        /// is empty, the last removals are still mirrored and the grid is disabled.
        /// </summary>
        private void PlateAssignmentGroups_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if ((sender as IEnumerable<WellGroupViewModel>).Any())
            {
                if (!EditableDataGridInteractable)
                {
                    EditableDataGridInteractable = true;
                }
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Replace:
                        //DO Nothing
                        break;
                    case NotifyCollectionChangedAction.Move:
                        //DO Nothing
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        foreach (object oldItem in e.OldItems)
                        {
                            EditableDataGrid.Remove(oldItem);
                        }
                        break;
                    case NotifyCollectionChangedAction.Add:
                        foreach (object newItem in e.NewItems)
                        {
                            EditableDataGrid.Add(newItem);
                        }
                        break;
                }
            }
            else
            {
                if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    foreach (object oldItem in e.OldItems)
                    {
                        EditableDataGrid.Remove(oldItem);
                    }
                }
                EditableDataGridInteractable = false;
            }
        }

        /// <summary>
        /// Selecting a group row selects its wells on the plates. Any IsSelected change on a group
        /// clears the plate selection, then selects that group's wells, so a group holding A1 and
        /// A2 leaves just those two selected.
        /// </summary>
        private void PlateAssignmentGroups_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(WellGroupViewModel.IsSelected))
            {
                UnSelectAllWells();
                var senderCollection = (sender as IEnumerable<WellGroupViewModel>);
                var changedItem = senderCollection.ElementAt(e.CollectionIndex);
                foreach (WellViewModel well in changedItem.Wells)
                {
                    well.IsSelected = true;
                }
            }
        }

        #endregion

        #region Private Task Methods

        /// <summary>
        /// Waits for the dialog to finish, then sets IsReplicateCountFocused to flag the replicate
        /// count input.
        /// </summary>
        private async Task GetReplicateCountDialog()
        {
            await MessageStore.Instance.SetDialogMessage("Please Enter A Well Replicate Count Value", "Missing Input", MessageType.Error);
            IsReplicateCountFocused = true;
        }

        #endregion

        #region Private Methods
        
        /// <summary>
        /// Picks the standard whose values the user types and where the division chain starts: the
        /// highest group number when the direction is checked, the lowest otherwise. That is the
        /// first standard in PerformStandardsDivision's order. With no standards it returns a new
        /// empty group, which equals no grid row.
        /// </summary>
        private WellGroupViewModel GetEditableStandard()
        {
            IEnumerable<WellGroupViewModel> editableStandards;
            WellGroupViewModel editableStandardData = new WellGroupViewModel();
            if (StandardsDivisorDirectionIsChecked)
            {
                editableStandards = PlateAssignmentGroups.Where((pag) => { return pag.SampleUse == SampleUseEnum.Standard; }).OrderBy((gn) => { return gn.GroupNumber; });
            }
            else
            {
                editableStandards = PlateAssignmentGroups.Where((pag) => { return pag.SampleUse == SampleUseEnum.Standard; }).OrderByDescending((gn) => { return gn.GroupNumber; });
            }
            if (editableStandards.Count() > 0)
            {
                editableStandardData = editableStandards.Last();
            }
            return editableStandardData;
        }
        private int GetReplicateGroupValueToUse(SampleUseEnum wellType)
        {
            // Selected wells are left out because they are about to be renumbered. The next value
            // follows the highest one held by unselected wells of the same use, or 1 when there
            // are none; e.g. unselected standards numbered 1 to 3 make the next assignment start
            // at 4.
            var unselectedActiveWellGroups = Plates.SelectMany((sp) => { return sp.WellRow.SelectMany((wr) => { return wr.Wells.Where((w) => { return w.ReplicateGroupValue.HasValue && w.SampleUse == wellType && !w.IsSelected; }); }); }).Select((w)=> { return w.ReplicateGroupValue; });
            int replicateGroupValue;
            if (unselectedActiveWellGroups.Any())
            {
                replicateGroupValue = unselectedActiveWellGroups.Max().Value;
                replicateGroupValue++;
            }
            else
            {
                replicateGroupValue = 1;
            }
            return replicateGroupValue;
        }

        /// <summary>
        /// Builds the plate view models numbered from 1. Exactly 96 wells gives 96-well plates at
        /// zoom 0.8, and any other count gives 384-well plates at zoom 0.4.
        /// </summary>
        public void Initialize(int plateCount = 1, int wellCount = 96)
        {


            List<PlateViewModelBase> plates = new List<PlateViewModelBase>();

            if (wellCount == 96)
            {
                for (int i = 0; i < plateCount; i++)
                {
                    plates.Add(new Plate96WellViewModel(i + 1));
                }
                PlateZoomValue = 0.8;
            }
            else
            {
                for (int i = 0; i < plateCount; i++)
                {
                    plates.Add(new Plate384WellViewModel(i + 1));
                }
                PlateZoomValue = 0.4;
            }
            Plates = new FullyObservableCollection<PlateViewModelBase>(plates);


        }
        private async Task InitializesAnalyteExpectedConcentrationsAsync()
        {

            // Builds the grid rows on the thread pool, then replaces EditableDataGrid with them,
            // which also clears the cell selection.
            this.EditableDataGrid = await Task.Run(() =>
            {
                ObservableCollection<object> groupsToAdd = new ObservableCollection<object>();
                //Add a Collection Model (A dictionary) each Model will represent a row in the dataGrid, the collection will be the ItemsSource (each of the models(a dictionary) holding each row in our dataGrid or our dictionary of dictionaries)
                foreach (var group in PlateAssignmentGroups)
                {
                    WellGroupViewModel wellGroupModel = group;
                    foreach (var analyte in Analytes)
                    {
                        string key = $"_{analyte.BeadRegionId}";
                        string code = analyte.AnalyteName;
                        // Each group gets one property per analyte, keyed by underscore plus bead
                        // region id and labelled with the analyte name.
                        wellGroupModel.AddProperty<double?, WellGroupViewModel>(key, code);
                        // Standard, Control and Sample groups take their value from the analyte
                        // point with the same group number and use, rounded to two decimals. The
                        // dilution factor is overwritten per analyte, so the last analyte with a
                        // matching point wins.
                        if (wellGroupModel.SampleUse == SampleUseEnum.Standard || wellGroupModel.SampleUse == SampleUseEnum.Control || wellGroupModel.SampleUse == SampleUseEnum.Sample)
                        {
                            AnalytePoint analytePoint = analyte.Points.FirstOrDefault((ap) => { return ap.GroupNumber == wellGroupModel.GroupNumber && ap.SampleUse == wellGroupModel.SampleUse; });
                            if (analytePoint != null)
                            {
                                if (analytePoint.ExpectedConcentration != null)
                                {
                                    wellGroupModel.SetPropertyValue<double?>(key, Math.Round((double)analytePoint.ExpectedConcentration, 2));
                                }
                                else
                                {
                                    wellGroupModel.SetPropertyValue(key, analytePoint.ExpectedConcentration);
                                }
                                wellGroupModel.DilutionFactor = analytePoint.DilutionFactor;
                            }
                        }
                        else
                        {
                            // Groups of any other use, such as Background, get no values or
                            // dilution factor and are renumbered to group 0.
                            wellGroupModel.SetPropertyValue<double?>(key, null);
                            wellGroupModel.DilutionFactor = null;
                            wellGroupModel.GroupNumber = 0;
                            wellGroupModel.GroupSampleName = group.GroupSampleName;
                        }
                        // The dictionary is seeded from the property only for keys it lacks, so
                        // values already there are kept as they are.
                        if (!wellGroupModel.ExpectedConcentration.ContainsKey(key))
                        {
                            wellGroupModel.ExpectedConcentration.Add(key, wellGroupModel.GetPropertyValue<double?>(key));
                        }
                    }
                    groupsToAdd.Add(wellGroupModel);
                }
                return groupsToAdd;
            }
            );
        }

        private void InitializeAnalyteOrderCollection()
        {
            List<AnalyteDetailModel> newAnalyteDefinitions = new List<AnalyteDetailModel>();
            foreach (var analyte in Analytes)
            {
                string analyteName = analyte.AnalyteName;
                if (analyte.AnalyteName == null)
                    analyteName = string.Empty;
                // One detail entry per analyte, with a null name stored as empty. The setter sorts
                // the entries by DisplayIndex.
                newAnalyteDefinitions.Add(new AnalyteDetailModel
                {
                    Name = analyteName,
                    BeadID = analyte.BeadRegionId,
                    DisplayIndex = analyte.DisplayIndex,
                    IsVisible = analyte.Included,
                });
            }
            AnalytesOrderCollection = new ObservableCollection<AnalyteDetailModel>(newAnalyteDefinitions);
        }

        private bool IsSelectionContiguous(Dictionary<WellGroupViewModel, List<string>> selection)
        {
            bool tableIsContiguous = true;
            bool analytesAreContiguous = true;
            try
            {
                // Rows: with more than one selected group, the first one's position in the sorted
                // group list is found and that many consecutive groups are taken, and the
                // selection must equal that run. E.g. with Standard1, Standard2 and Standard3,
                // selecting Standard1 and Standard3 is compared with Standard1, Standard2 and
                // fails.
                if (selection.Count > 1)
                {
                    WellGroupViewModel start = selection.OrderBy((s) => { return s.Key.SampleUse; }).ThenBy((s) => { return s.Key.GroupNumber; }).First().Key ;
                    int count = selection.Count();
                    var wgSource = PlateAssignmentGroups.OrderBy((pag) => { return pag.SampleUse; }).ThenBy((pag) => { return pag.GroupNumber; }).ToList();
                    int startIndex = wgSource.IndexOf(start);
                    List<WellGroupViewModel> selected = wgSource.GetRange(startIndex, count).OrderBy((s) => { return s.SampleUse; }).ThenBy((s) => { return s.GroupNumber; }).ToList();
                    tableIsContiguous = selection.Select((s) => { return s.Key; }).OrderBy((s) => { return s.SampleUse; }).ThenBy((s) => { return s.GroupNumber; }).SequenceEqual(selected);
                }
                // Columns: each row must select the same set, beginning at the leftmost selected
                // column and as wide as the narrowest row.
                if (tableIsContiguous)
                {
                    IEnumerable<List<string>> analyteSelection = selection.Select((s) => { return s.Value; });
                    int count = analyteSelection.OrderBy((x) => { return x.Count(); }).FirstOrDefault().Count();
                    int startIndex = int.MaxValue;
                    bool dilutionFactorSelected = false;
                    foreach (var row in analyteSelection)
                    {
                        foreach (var col in row)
                        {
                            if (col == nameof(AnalyteDetailModel.DilutionFactor))
                            {
                                // The dilution-factor column counts as position 0 and ends the
                                // search at once, since nothing lies to its left.
                                startIndex = 0;
                                dilutionFactorSelected = true;
                            }
                            else
                            {
                                var foundAnalyte = AnalytesOrderCollection.FirstOrDefault((aoc) => { return aoc.ToString() == col; });
                                int foundindex = AnalytesOrderCollection.IndexOf(foundAnalyte);
                                if (foundindex < startIndex)
                                {
                                    startIndex = foundindex;
                                }
                            }
                            if (startIndex == 0)
                            {
                                break;
                            }
                        }
                        if (startIndex == 0)
                        {
                            break;
                        }
                    }
                    var selectedStringList = new List<string>();
                    // With the dilution factor selected, the expected set is that column plus the
                    // first count - 1 analytes in collection order; e.g. rows selecting the
                    // dilution factor and the first analyte give count 2 and expect exactly those
                    // two.
                    if (dilutionFactorSelected)
                    {
                        selectedStringList.Add(nameof(AnalyteDetailModel.DilutionFactor));
                        selectedStringList.AddRange(AnalytesOrderCollection.Select((a) => { return a.ToString().ToString(); }).ToList().GetRange(startIndex, count - 1));

                    }
                    else
                    {
                        selectedStringList = AnalytesOrderCollection.Select((a) => { return a.ToString().ToString(); }).ToList().GetRange(startIndex, count);
                    }
                    // Rows are compared as sets, so the order in which cells were picked does not
                    // matter.
                    foreach (var row in analyteSelection)
                    {
                        var exceptInSelected = row.Except(selectedStringList);
                        var exceptInOrder = selectedStringList.Except(row);
                        if (exceptInSelected.Any() || exceptInOrder.Any())
                        {
                            analytesAreContiguous = false;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a range running past the end of a list, is shown, logged
                // and treated as not contiguous.
                MessageStore.Instance.SetCurrentMessage($"Copy Error: {ex}", "", MessageType.Notification, true, 5000);
                Logger.LogError("Well Assignments Copy Error", ex);
                return false;
            }
            return tableIsContiguous && analytesAreContiguous;
        }

        /// <summary>
        /// Each standard after the top one is set to the previous standard's value divided by
        /// StandardsDivisor and rounded to two decimals, so rounding carries down the chain:
        /// divisor 3 and a top of 100 give 33.33, 11.11, 3.7. A null above gives null below, and
        /// nothing happens without a divisor.
        /// </summary>
        private void PerformStandardsDivision(List<string> analytesToUpdate = null, bool bubbleAnalyteMaxValue = false)
        {
            if (StandardsDivisor == null)
                return;
            var standards = PlateAssignmentGroups.Where((pag) => { return pag.SampleUse == SampleUseEnum.Standard; });
            double? val;
            // Without a list, every key of the first standard in PlateAssignmentGroups order is
            // updated. With no standards the list stays null, and the loop below never runs.
            if (analytesToUpdate == null)
            {
                WellGroupViewModel firstStandard = standards.FirstOrDefault();
                if (firstStandard != null)
                {
                    analytesToUpdate = firstStandard.ExpectedConcentration.Keys.ToList();
                }
            }
            // Checked runs from the highest group number down and unchecked from the lowest up.
            // The first standard in this order is the top of the chain.
            if (StandardsDivisorDirectionIsChecked)
            {
                standards = standards.OrderByDescending((pag) => { return pag.GroupNumber; });
            }
            else
            {
                standards = standards.OrderBy((pag) => { return pag.GroupNumber; });
            }

            if (bubbleAnalyteMaxValue)
            {
                // Optionally lifts the top standard to each analyte's largest value across all
                // standards before dividing.
                var maxima = GetMaxExpectedConcentrationsOfEachAnalyte(standards, analytesToUpdate);
                var firstStandard = standards.FirstOrDefault();
                if (firstStandard != null)
                {
                    foreach (var max in maxima)
                    {
                        string id = max.Key;
                        double? absMax = max.Value;
                        firstStandard.ExpectedConcentration[id] = absMax;
                        firstStandard.SetPropertyValue(id, absMax);
                    }
                }
            }

            for (int index = 1; index < standards.Count(); index++)
            {
                foreach (string analyteBeadRegionKey in analytesToUpdate)
                {
                    // ElementAt re-enumerates the ordered query on every call, so the order is
                    // recomputed from PlateAssignmentGroups each time.
                    val = standards.ElementAt(index - 1).ExpectedConcentration[analyteBeadRegionKey];
                    double? newVal = (val.HasValue && StandardsDivisor.HasValue) ? val / StandardsDivisor : null;
                    if (newVal.HasValue)
                    {
                        var rounded = Math.Round((double)newVal, 2);
                        standards.ElementAt(index).ExpectedConcentration[analyteBeadRegionKey] = rounded;
                        standards.ElementAt(index).SetPropertyValue(analyteBeadRegionKey, rounded);
                    }
                    else
                    {
                        standards.ElementAt(index).ExpectedConcentration[analyteBeadRegionKey] = null;
                        standards.ElementAt(index).SetPropertyValue<double?>(analyteBeadRegionKey, null);
                    }
                }
            }
        }

        /// <summary>
        /// For each key, the first standard's value starts the maximum, and later standards replace
        /// it only when larger and not null. Comparisons with null are false, so a null starting
        /// value is kept.
        /// </summary>
        private Dictionary<string, double?> GetMaxExpectedConcentrationsOfEachAnalyte(IEnumerable<WellGroupViewModel> standards, List<string> analytesToUpdate)
        {
            Dictionary<string, double?> maxima = new Dictionary<string, double?>();
            foreach (var standard in standards)
            {
                foreach (var analyte in analytesToUpdate)
                {
                    double? current = standard.ExpectedConcentration[analyte];
                    if (!maxima.ContainsKey(analyte))
                    {
                        maxima.Add(analyte, current);
                    }
                    else
                    {
                        if (current > maxima[analyte] && current != null)
                        {
                            maxima[analyte] = current;
                        }
                    }
                }
            }
            return maxima;
        }
        /// <summary>
        /// Simulates SetWell's numbering and returns how many groups it would create. The runner
        /// starts at ReplicateCount, so the first well opens a group; e.g. count 2 and five wells
        /// open three groups. startingValue returns the first value.
        /// </summary>
        private int PreviewWellGroups(out int startingValue, SampleUseEnum wellType, IEnumerable<WellViewModel> selectedWells = null)
        {
            int replicateGroupValue = GetReplicateGroupValueToUse(wellType);
            startingValue = replicateGroupValue;
            int runner;
            IEnumerable<WellViewModel> wells;
            if (!HorizontalAutoReplicate)
            {
                var reOrdered = selectedWells.OrderBy((sw) => { return sw.IndexColumn; });
                wells = reOrdered;
            }
            else
            {
                wells = selectedWells;
            }
            runner = (int)ReplicateCount;
            foreach (WellViewModel well in wells)
            {
                if ((double)runner == ReplicateCount)
                {
                    runner = 0;
                    replicateGroupValue++;
                }
                runner++;
            }
            return replicateGroupValue - startingValue;
        }

        private void ServingCopiedWells(object sender)
        {
            // Any payload that is not the copy tuple is ignored.
            var copiedWells = (sender as Tuple<List<WellGroupViewModel>, List<WellViewModel>, Dictionary<string, string>>);
            if (copiedWells != null)
            {
                CopiedWellGroups = copiedWells.Item1;
                CopiedWells = copiedWells.Item2;
                CopiedAnalyteDefinition = copiedWells.Item3;
            }
        }
        /// <summary>
        /// Synchronous version of the initial grid setup, applied only to the given groups, such as
        /// groups just created by a well paste. It adds the per-analyte properties and seeds values
        /// and dilution factor from matching analyte points.
        /// </summary>
        private void SetAnalyteExpectedConcentrations(IEnumerable<WellGroupViewModel> wellsGroupChanging = null)
        {
            foreach (var group in wellsGroupChanging)
            {
                //Add a Collection Model (A dictionary) each Model will represent a row in the dataGrid, the collection will be the ItemsSource (each of the models(a dictionary) holding each row in our dataGrid or our dictionary of dictionaries)
                WellGroupViewModel wellGroupModel = group;
                foreach (var analyte in Analytes)
                {
                    string key = $"_{analyte.BeadRegionId}";
                    string code = analyte.AnalyteName;
                    wellGroupModel.AddProperty<double?, WellGroupViewModel>(key, code);
                    if (wellGroupModel.SampleUse == SampleUseEnum.Standard || wellGroupModel.SampleUse == SampleUseEnum.Control || wellGroupModel.SampleUse == SampleUseEnum.Sample)
                    {
                        AnalytePoint analytePoint = analyte.Points.FirstOrDefault((ap) => { return ap.GroupNumber == wellGroupModel.GroupNumber && ap.SampleUse == wellGroupModel.SampleUse; });
                        if (analytePoint != null)
                        {
                            if (analytePoint.ExpectedConcentration != null)
                            {
                                wellGroupModel.SetPropertyValue<double?>(key, Math.Round((double)analytePoint.ExpectedConcentration, 2));
                            }
                            else
                            {
                                wellGroupModel.SetPropertyValue(key, analytePoint.ExpectedConcentration);
                            }
                            wellGroupModel.DilutionFactor = analytePoint.DilutionFactor;
                        }
                    }
                    else
                    {
                        wellGroupModel.SetPropertyValue<double?>(key, null);
                        wellGroupModel.DilutionFactor = null;
                        wellGroupModel.GroupNumber = 0;
                        wellGroupModel.GroupSampleName = group.GroupSampleName;
                    }
                    if (!wellGroupModel.ExpectedConcentration.ContainsKey(key))
                    {
                        wellGroupModel.ExpectedConcentration.Add(key, wellGroupModel.GetPropertyValue<double?>(key));
                    }
                }
            }
        }
        /// <summary>
        /// Refreshes the given groups from their own ExpectedConcentration values, not from the
        /// analyte points, so entered values survive reassignment, and new keys start as null. All
        /// groups are then listed into a new collection that replaces EditableDataGrid and clears
        /// the cell selection.
        /// </summary>
        private async Task SetAnalyteExpectedConcentrationsAsync(IEnumerable<WellGroupViewModel> wellsGroupChanging)
        {
            var results = await Task.Run(() =>
            {
                ObservableCollection<object> groupsToAdd = new ObservableCollection<object>();
                //Add a Collection Model (A dictionary) each Model will represent a row in the dataGrid, the collection will be the ItemsSource (each of the models(a dictionary) holding each row in our dataGrid or our dictionary of dictionaries)
                foreach (WellGroupViewModel wellGroupModel in PlateAssignmentGroups)
                {
                    if (wellsGroupChanging.Contains(wellGroupModel))
                    {
                        foreach (var analyte in Analytes)
                        {
                            string key = $"_{analyte.BeadRegionId}";
                            string code = analyte.AnalyteName;
                            wellGroupModel.AddProperty<double?, WellGroupViewModel>(key, code);
                            double? cachedExpectedConcentration = default;
                            if (wellGroupModel.ExpectedConcentration.ContainsKey(key))
                            {
                                cachedExpectedConcentration = wellGroupModel.ExpectedConcentration[key];
                            }
                            if (cachedExpectedConcentration != null)
                            {
                                wellGroupModel.SetPropertyValue<double?>(key, Math.Round((double)cachedExpectedConcentration, 2));
                            }
                            else
                            {
                                wellGroupModel.SetPropertyValue(key, cachedExpectedConcentration);
                            }
                            if (!wellGroupModel.ExpectedConcentration.ContainsKey(key))
                            {
                                wellGroupModel.ExpectedConcentration.Add(key, wellGroupModel.GetPropertyValue<double?>(key));
                            }
                        }
                    }
                    groupsToAdd.Add(wellGroupModel);
                }
                // When the first changing group is a standard, the top standard is refilled first
                // if all its values are null. The chain is then recomputed.
                if (StandardsDivisor != null)
                {
                    var wellGroup = wellsGroupChanging.FirstOrDefault();
                    if (wellGroup != null)
                    {
                        if (wellGroup.SampleUse == SampleUseEnum.Standard)
                            ShiftTopStandardToLargestGroupNumber();
                    }
                    PerformStandardsDivision();
                }
                return groupsToAdd;
            }
            );
            EditableDataGrid = results;
        }

        private void SetIncomingWellRunData(RunModel run = null)
        {
            if (Analytes != null)
            {
                // The first analyte's points give each well's layout, and a well is matched by
                // well name and plate id text. Wells are matched only if Initialize has already
                // built Plates.
                var analytePoints = Analytes.ToList().FirstOrDefault().Points;
                foreach (var plate in Plates)
                {
                    foreach (var well in plate.WellRow.SelectMany((p) => { return p.Wells; }))
                    {
                        AnalytePoint point = analytePoints.FirstOrDefault((ap)=> { return ap.WellName == well.Name && ap.PlateId == well.PlateId.ToString(); });
                        if (point != null)
                        {
                            well.SampleName = point.SampleName;
                            well.SampleUse = point.SampleUse;
                            well.DilutionFactor = point.DilutionFactor;
                            // A Clear point leaves the well with no replicate value, name or
                            // dilution factor. Other points copy their group number into the
                            // well's replicate value.
                            if (well.SampleUse == SampleUseEnum.Clear)
                            {
                                well.ReplicateGroupValue = null;
                                well.SampleName = null;
                                well.SampleUse = SampleUseEnum.Clear;
                                well.DilutionFactor = null;
                            }
                            else
                            {
                                well.ReplicateGroupValue = point.GroupNumber;
                                well.SampleName = point.SampleName;
                                well.SampleUse = point.SampleUse;
                                well.DilutionFactor = point.DilutionFactor;
                            }
                            // A point with a NetMfi value marks the well as holding imported
                            // measurement data.
                            if (point.NetMfi != null)
                            {
                                well.ContainsImportData = true;
                            }
                            // A well joins the group with the same use and replicate value, or
                            // starts a new group named from its sample name, with a missing
                            // dilution factor or number stored as 0. Clear wells stay out of every
                            // group.
                            WellGroupViewModel availableWellGroup = PlateAssignmentGroups.FirstOrDefault((pag) => { return pag.SampleUse == well.SampleUse && pag.GroupNumber == well.ReplicateGroupValue; });
                            if (availableWellGroup != null)
                            {
                                availableWellGroup.Wells.Add(well);
                            }
                            else
                            {
                                string sampleName = well.SampleName;
                                if (well.SampleUse != SampleUseEnum.Clear)
                                {
                                    WellGroupViewModel wellGroupModel = new WellGroupViewModel
                                    {
                                        DilutionFactor = well.DilutionFactor.GetValueOrDefault(),
                                        GroupNumber = well.ReplicateGroupValue.GetValueOrDefault(),
                                        SampleUse = well.SampleUse,
                                        GroupSampleName = sampleName
                                    };
                                    wellGroupModel.Wells.Add(well);
                                    PlateAssignmentGroups.Add(wellGroupModel);
                                }
                            }
                        }
                    }
                }
            }
        }
        private void SetWell(SampleUseEnum wellType, IEnumerable<WellViewModel> selectedWells = null)
        {
            int replicateGroupValue = GetReplicateGroupValueToUse(wellType);

            int runner;
            IEnumerable<WellViewModel> wells;
            if (!HorizontalAutoReplicate)
            {
                // Without horizontal replication, wells are numbered plate by plate and column by
                // column. With it, they keep the selection's enumeration order of plate, row and
                // well.
                var reOrdered = selectedWells.OrderBy((sw) => { return sw.PlateId; }).ThenBy((sw) => { return sw.IndexColumn; });
                wells = reOrdered;
            }
            else
            {
                wells = selectedWells;
            }
            runner = 1;
            foreach (WellViewModel well in wells)
            {
                // Clearing when no groups exist returns before touching any well, and so also
                // skips the final deselection.
                if (PlateAssignmentGroups.Count == 0 && wellType == SampleUseEnum.Clear)
                {
                    return;
                }

                well.SampleUse = wellType;
                if (wellType == SampleUseEnum.Background)
                    well.ReplicateGroupValue = 0;
                else if (wellType == SampleUseEnum.Clear)
                    well.ReplicateGroupValue = null;
                else
                {
                    // Each replicate value goes to ReplicateCount wells in a row; e.g. count 2,
                    // start value 3 and five wells give 3, 3, 4, 4, 5.
                    well.ReplicateGroupValue = replicateGroupValue;

                    if ((double)runner == ReplicateCount)
                    {
                        runner = 0;
                        replicateGroupValue++;
                    }
                    runner++;
                }
                // Moves the well out of its old groups and into the group that matches its new use
                // and replicate value.
                this.WellToWellGroupHandler(wellType, well);
            }
            UnSelectAllWells();
        }
        
        /// <summary>
        /// Acts only when every value of the top standard (in division order) is null. It then
        /// gives the top standard a copy of the first standard, in that same order, whose first
        /// distinct value is not null, and pushes each value to the grid property.
        /// </summary>
        private void ShiftTopStandardToLargestGroupNumber()
        {
            var standards = PlateAssignmentGroups.Where((pag) => { return pag.SampleUse == SampleUseEnum.Standard; }); 
            if (StandardsDivisorDirectionIsChecked)
            {
                standards = standards.OrderByDescending((pag) => { return pag.GroupNumber; });
            }
            else
            {
                standards = standards.OrderBy((pag) => { return pag.GroupNumber; });
            }
            var topStandard = standards.ElementAt(0);
            var distinctExpectedConcentrations = topStandard.ExpectedConcentration.Values.Distinct();
            List<string> analytes = topStandard.ExpectedConcentration.Keys.ToList();
            if (distinctExpectedConcentrations.Count() == 1)
            {
                if (distinctExpectedConcentrations.ElementAt(0) == null)
                {
                    WellGroupViewModel preferedStandards = standards.FirstOrDefault((s) => { return s.ExpectedConcentration.Values.Distinct().ElementAt(0) != null; });
                    if (preferedStandards != null)
                    {
                        Dictionary<string, double?> preferedStandardConcentrations = new Dictionary<string, double?>();
                        foreach (var eConcentration in preferedStandards.ExpectedConcentration)
                        {
                            preferedStandardConcentrations.Add(eConcentration.Key, eConcentration.Value);
                        }
                        topStandard.ExpectedConcentration = preferedStandardConcentrations;
                        foreach (var analyte in analytes)
                        {
                            topStandard.SetPropertyValue(analyte, topStandard.ExpectedConcentration[analyte]);
                        }
                    }
                }
            }
        }
        
        private void UpdateAnalyteOrderCollection()
        {
            // Copies name, bead id, display index and visibility from each analyte into its
            // existing detail entry, matched by bead id, and renames that analyte's property on
            // every group.
            foreach (var analyte in Analytes)
            {
                var analyteOrder = AnalytesOrderCollection.FirstOrDefault((aoc) => { return aoc.BeadID == analyte.BeadRegionId; });
                analyteOrder.BeadID = analyte.BeadRegionId;
                analyteOrder.Name = analyte.AnalyteName;
                analyteOrder.DisplayIndex = analyte.DisplayIndex;
                analyteOrder.IsVisible = analyte.Included;
                if (analyte.AnalyteName == null)
                    analyteOrder.Name = string.Empty;
                string analyteBId = $"_{analyteOrder.BeadID}";
                double? value = default;
                foreach (WellGroupViewModel group in PlateAssignmentGroups)
                {
                    group.SetPropertyDisplayName(analyteBId, analyteOrder.Name, value);      
                }
            }

            NotifyOnPropertyChanged("AnalytesOrderCollection");
            // The new collection goes through the setter, which sorts by DisplayIndex again, so
            // changed display indices reorder the columns.
            var ordered = new List<AnalyteDetailModel>(AnalytesOrderCollection);
            AnalytesOrderCollection = new ObservableCollection<AnalyteDetailModel>(ordered);
            _changeInAnalytesDataGrid = false;
        }

        /// <summary>
        /// Writes the screen's assignments back to each analyte point matched by well name and
        /// plate id. A use change that involves Background marks the analytes for background and
        /// curve recalculation, and one that involves Standard marks them for curve recalculation.
        /// These flags are only ever set true here.
        /// </summary>
        private void UpdateApplicationModels()
        {
            foreach (WellViewModel well in Plates.SelectMany((p) => { return p.WellRow.SelectMany((wr) => { return wr.Wells; }); }))
            {
                var parentWellGroup = PlateAssignmentGroups.FirstOrDefault((pag) => { return pag.Wells.Contains(well); });
                bool backgroundChanging = false;
                bool noBackgroundChanging = false;
                // The comparison uses the point with this well name on the well's own plate.
                var anAnalytePoint = Analytes.SelectMany((a) => { return a.Points.Where((ap) => { return ap.WellName == well.Name && ap.PlateId == well.PlateId.ToString(); }); }).FirstOrDefault();
                // Points are matched by well name and plate id text.
                if (Analytes.Any((a) => { return a.Points.Any((ap) => { return ap.WellName == well.Name && ap.PlateId == well.PlateId.ToString(); }); }))
                {
                    if (anAnalytePoint.SampleUse != well.SampleUse)
                    {
                        if (anAnalytePoint.SampleUse == SampleUseEnum.Background || well.SampleUse == SampleUseEnum.Background)
                        {
                            backgroundChanging = true;
                        }
                        else if (anAnalytePoint.SampleUse == SampleUseEnum.Standard || well.SampleUse == SampleUseEnum.Standard)
                        {
                            noBackgroundChanging = true;
                        }
                    }

                    foreach (var analyte in Analytes)
                    {
                        string analyteBeadRegionKey = $"_{analyte.BeadRegionId}";
                        if (backgroundChanging)
                        {
                            analyte.NeedsBackgroundCalculation = true;
                            analyte.NeedsCurveAndLoqCalculation = true;
                        }
                        else if (noBackgroundChanging)
                        {
                            analyte.NeedsCurveAndLoqCalculation = true;
                        }
                        foreach (var analytePoint in analyte.Points.Where((ap) => { return ap.WellName == well.Name && ap.PlateId == well.PlateId.ToString(); }))
                        {
                            analytePoint.SampleUse = well.SampleUse;
                            analytePoint.PlateId = well.PlateId.ToString();
                            if (analytePoint.SampleUse != SampleUseEnum.Clear)
                            {
                                analytePoint.SampleName = parentWellGroup.GroupSampleName;
                                analytePoint.GroupNumber = parentWellGroup.GroupNumber;
                            }

                            // Standards take the group's value and flag the curve only if the
                            // value changed, and controls take the group's value. Samples take the
                            // dilution factor and lose any concentration, and Background points
                            // lose both. Clear points get only their use and plate id.
                            if (analytePoint.SampleUse == SampleUseEnum.Standard)
                            {
                                double? parentWellGroupExpectedConcentrations = parentWellGroup.ExpectedConcentration[analyteBeadRegionKey];
                                if (analytePoint.ExpectedConcentration != parentWellGroupExpectedConcentrations)
                                {
                                    analytePoint.ExpectedConcentration = parentWellGroupExpectedConcentrations;
                                    analyte.NeedsCurveAndLoqCalculation = true;
                                }
                                analytePoint.DilutionFactor = null;
                            }
                            else if (analytePoint.SampleUse == SampleUseEnum.Control)
                            {
                                analytePoint.ExpectedConcentration = parentWellGroup.ExpectedConcentration[analyteBeadRegionKey];
                                analytePoint.DilutionFactor = null;
                            }
                            else if (analytePoint.SampleUse == SampleUseEnum.Sample)
                            {
                                analytePoint.DilutionFactor = parentWellGroup.DilutionFactor;
                                analytePoint.ExpectedConcentration = null;
                            }
                            else if(analytePoint.SampleUse == SampleUseEnum.Background)
                            {
                                analytePoint.DilutionFactor = null;
                                analytePoint.ExpectedConcentration = null;
                            }
                        }
                    }
                }
            }
        }
        private void UnSelectAllWells()
        {
            // Reaches wells through each plate's SelectedWells list rather than scanning every
            // well, then empties those lists and clears every group's WellSelected flag.
            var selectedPlates = Plates.Where((p) => { return p.SelectedWells.Any(); }).SelectMany((p) => { return p.SelectedWells; });
            foreach (var well in selectedPlates)
            {
                well.IsSelected = false;
            }
            foreach (var plate in _plates)
            {
                plate.LastSelectedWell = null;
                plate.SelectedWells.Clear();
            }
            foreach (var group in PlateAssignmentGroups)
            {
                group.WellSelected = false;
            }
        }
        /// <summary>
        /// Takes the well out of every group that holds it and removes groups left empty, which
        /// also removes their grid rows. Unless clearing, it adds the well to the existing group
        /// with the same use and replicate value, or creates one. Only a newly created group is
        /// returned; otherwise the result is null.
        /// </summary>
        private WellGroupViewModel WellToWellGroupHandler(SampleUseEnum wellType, WellViewModel well)
        {
            WellGroupViewModel newestWellGroup = null;
            var foundWellGroups = PlateAssignmentGroups.Where((p) => { return p.Wells.Contains(well); }).ToList();
            foreach (var foundWellGroup in foundWellGroups) // Removing the well in all assignment groups.
            {
                foundWellGroup.Wells.Remove(well);
                if (foundWellGroup.Wells.Count() == 0) //Removing the assignment group
                {
                    PlateAssignmentGroups.Remove(foundWellGroup);
                }
            }

            if (wellType != SampleUseEnum.Clear)
            {
                if (PlateAssignmentGroups.Any((pag) => { return pag.SampleUse == wellType && pag.GroupNumber == well.ReplicateGroupValue; }))
                {
                    foreach (var group in PlateAssignmentGroups.Where((p) => { return p.SampleUse == wellType && p.GroupNumber == well.ReplicateGroupValue; }).ToList())
                    {
                        group.Wells.Add(well);
                    }
                }
                else
                {
                    WellGroupViewModel wellGroupModel = new WellGroupViewModel
                    {
                        GroupNumber = (int)well.ReplicateGroupValue,
                        SampleUse = wellType
                    };
                    newestWellGroup = wellGroupModel;
                    wellGroupModel.Wells.Add(well);
                    PlateAssignmentGroups.Add(wellGroupModel);
                }
            }
            return newestWellGroup;
        }
        #endregion
        public void CleanUp()
        {
            // Detaches the messenger subscription, the group item handler and the analyte
            // handlers, then lets each plate release its own resources.
            MessengerService.Instance.Unregister("ServingCopiedWells", ServingCopiedWells);
            PlateAssignmentGroups.ItemPropertyChanged -= PlateAssignmentGroups_ItemPropertyChanged;
            Analytes.CollectionChanged -= Analytes_CollectionChanged;
            Analytes.ItemPropertyChanged -= Analytes_ItemPropertyChanged;
            foreach (PlateViewModelBase plate in Plates)
            {
                plate.CleanUp();
            }
        }

        public void FlushBeforeSaving()
        {
            if (_initialPlateGroupAssignmentState != null)
            {
                bool isSame = true;
                // The snapshot is read back with Json.NET, and SequenceEqual compares it with the
                // live groups using WellGroupViewModel's equality. Only when that reports equal
                // does the per-group check below run.
                FullyObservableCollection<WellGroupViewModel> initialState = JsonConvert.DeserializeObject<FullyObservableCollection<WellGroupViewModel>>(_initialPlateGroupAssignmentState);
                isSame = initialState.SequenceEqual(PlateAssignmentGroups);
                if (isSame)
                {
                    foreach (WellGroupViewModel latestState in PlateAssignmentGroups)
                    {
                        // Groups are paired by their string form, and a group missing from the
                        // snapshot counts as a change.
                        WellGroupViewModel initialStateGroup = initialState.FirstOrDefault((iS) => { return iS.ToString() == latestState.ToString(); });
                        if (initialStateGroup == null)
                        {
                            isSame = false;
                            break;
                        }
                        if (initialStateGroup.ExpectedConcentration.Count == latestState.ExpectedConcentration.Count)
                        {
                            // Equal counts and no differing key/value pairs mean the
                            // concentrations match; e.g. a key holding 5 in one and null in the
                            // other is a change. The dilution factor must match as well.
                            var except = initialStateGroup.ExpectedConcentration.Except(latestState.ExpectedConcentration);
                            if (!except.Any())
                            {
                                double? first = initialStateGroup.DilutionFactor;
                                double? second = latestState.DilutionFactor;
                                if (first == second)
                                {
                                    isSame = true;
                                    continue;
                                }
                            }
                        }
                        isSame = false;
                        break;
                    }
                }
                // Any difference writes the groups back to the analyte points and makes the
                // current state the new baseline.
                if (!isSame)
                {
                    UpdateApplicationModels();
                    string latestState = JsonConvert.SerializeObject(PlateAssignmentGroups);
                    _initialPlateGroupAssignmentState = latestState;
                }
            }
        }
        protected override void OnIsVisibleChanging(bool isBecomingVisible)
        {
            base.OnIsVisibleChanging(isBecomingVisible);
            if (isBecomingVisible)
            {
                // When shown, pending analyte edits refresh the columns before the snapshot is
                // taken, and the plate is flagged for focus. When hidden, changes are flushed to
                // the analyte points.
                if (_changeInAnalytesDataGrid) // If before becoming visible we had a change in the AnalytesCollection via datagrid refresh the datagrid.
                    UpdateAnalyteOrderCollection();
                _initialPlateGroupAssignmentState = JsonConvert.SerializeObject((PlateAssignmentGroups));
                IsPlateFocused = true;
            }
            else
            {
                FlushBeforeSaving();
            }
        }
        protected override void OnSetAnalytes(FullyObservableCollection<AnalyteModel> oldAnalytes, FullyObservableCollection<AnalyteModel> newAnalytes)
        {
            base.OnSetAnalytes(oldAnalytes, newAnalytes);
            // Divisor and direction are computed from the incoming analytes, and a divisor below 1
            // ends up null.
            AnalyteModelHelper.CalculateInitialStandardsDivisorAndDirection((ObservableCollection<AnalyteModel>)newAnalytes,out double? divisor, out bool isDescending);
            StandardsDivisor = divisor;
            StandardsDivisorDirectionIsChecked = isDescending;
            // Groups must exist before the grid setup starts, because that setup iterates
            // PlateAssignmentGroups. The setup is not awaited, so EditableDataGrid is replaced
            // later on.
            SetIncomingWellRunData();
            _ = Task.Run(() => { return InitializesAnalyteExpectedConcentrationsAsync(); });
            InitializeAnalyteOrderCollection();
            // Handlers are attached to the new analytes only. CleanUp detaches them.
            Analytes.CollectionChanged += Analytes_CollectionChanged;
            Analytes.ItemPropertyChanged += Analytes_ItemPropertyChanged;
        }
        protected override void OnSetRunData(RunData run)
        {
            // Both protocol values must parse as ints; e.g. "2" and "384" build two 384-well
            // plates. Otherwise the plates stay as they were.
            bool go = int.TryParse(run.InfoData?.BatchSampleData?.ProtocolPlateCount, out int plateCount);
            bool go2 = int.TryParse(run.InfoData?.BatchSampleData?.ProtocolPlateType, out int wellCount);
            if (go && go2)
            {
                Initialize(plateCount, wellCount);
            }
        }
        private ObservableCollection<AnalyteDetailModel> _analytesOrderCollection = new ObservableCollection<AnalyteDetailModel>();
        private ObservableCollection<object> _editableDataGrid = new ObservableCollection<object>();
        private FullyObservableCollection<PlateViewModelBase> _plates = new FullyObservableCollection<PlateViewModelBase>();
        private FullyObservableCollection<WellGroupViewModel> _plateAssignmentGroups = new FullyObservableCollection<WellGroupViewModel>();
        private Dictionary<WellGroupViewModel, List<string>> _selectedEditableDataGridCells = new Dictionary<WellGroupViewModel, List<string>>();
        /// <summary>
        /// Zoom bounds enforced by MouseWheelZoom.
        /// </summary>
        private double _plateZoomValueMin = 0.25;
        private double _plateZoomValueMax = 1.25;
        /// <summary>
        /// Initial zoom, replaced by 0.8 or 0.4 when Initialize runs.
        /// </summary>
        private double _plateZoomValue = 0.25;
        private bool _horizontalAutoReplicate = true;
        private List<WellViewModel> _copiedWells = new List<WellViewModel>();
        private List<WellGroupViewModel> _copiedWellGroups = new List<WellGroupViewModel>();
        private Dictionary<string, string> _copiedAnalyteDefinition = new Dictionary<string, string>();
        private bool _isFrozen = true;
    }
}
