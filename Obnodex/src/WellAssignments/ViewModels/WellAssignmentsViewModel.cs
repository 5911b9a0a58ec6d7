/*
 * Drives the plate well-assignment screen. Wells picked with the mouse get a sample use (standard,
 * unknown, control, background or cleared), a replicate group number and an assay set, and are
 * gathered into WellGroupViewModel rows that also feed an editable grid of dilution factors and
 * expected concentrations. SetWell and WellToWellGroupHandler keep PlateAssignmentGroups in step
 * with the wells, and PlateAssignmentGroups_CollectionChanged mirrors those rows into
 * EditableDataGrid and rebuilds the assay set lists. Grid edits, pastes and deletes write both a
 * group's ExpectedConcentration dictionary and its matching dynamic property, and
 * PerformStandardsDivision then derives the lower standards from the top one. PropertyChanging
 * events and explicit UndoStackPush calls store snapshots before a change, HistoryAction reapplies
 * them, and UpdateApplicationModels copies the assignments back into the analytes' points and
 * flags which calculations must rerun.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jaldevan.Core.Wpf.Services;
using DevExpress.Mvvm.Native;
using Newtonsoft.Json;
using Obnodex.Core;
using Obnodex.Core.DataClasses;
using Obnodex.Core.LuminexCsv.Models;
using Obnodex.Core.Messenger;
using Obnodex.Core.Stores;
using Obnodex.WellAssignments.Models;
using AnalyteModel = Obnodex.Core.DataClasses.AnalyteModel;

namespace Obnodex.WellAssignments.ViewModels
{

    /// <summary>
    /// Holds the state that the methods below share and read directly rather than take as
    /// arguments: Plates holds the well view models, PlateAssignmentGroups the groups built from
    /// those wells, SelectedEditableDataGridCells the grid selection, and the sample set fields the
    /// assay set choices. Undo and redo come from the base class through UndoStackPush and the
    /// HistoryAction override.
    /// </summary>
    public class WellAssignmentsViewModel : RunViewModelBase, IChildrenDisposableViewModel, IChildrenSaveableViewModel
    {

        /// <summary>
        /// Caps the numbered assay sets at five. Starting from "1","New", each pick of "New"
        /// appends the next number and re-adds "New" only while the list holds fewer than five
        /// entries. After "1".."4","New", picking "New" gives "1".."5" with no "New" left, and the
        /// limit notification is shown.
        /// </summary>
        private static int _MAX_ASSAYSET = 5;
        /// <summary>
        /// Set by Analytes_ItemPropertyChanged whenever any analyte item changes.
        /// OnIsVisibleChanging reads it to decide whether UpdateAnalyteOrderCollection must rebuild
        /// the grid columns, and UpdateAnalyteOrderCollection clears it again.
        /// </summary>
        private bool _changeInAnalytesDataGrid;
        /// <summary>
        /// JSON of PlateAssignmentGroups taken each time the view becomes visible.
        /// FlushBeforeSaving compares the live groups against it to decide whether the analyte
        /// points need rewriting. While it is still null, FlushBeforeSaving does nothing.
        /// </summary>
        private string _initialPlateGroupAssignmentState;
        /// <summary>
        /// Set when wells move to another assay set, in UpdateWellsForSelectedSampleSet and
        /// HistoryAction. UpdateApplicationModels treats it as a reason to mark curve and LOQ
        /// recalculation on the analytes it touches, then resets it to false at the end of its
        /// pass.
        /// </summary>
        private bool _updateAssaySetChanges;
        /// <summary>
        /// Grid column descriptors for the analytes. The setter compares by reference and stores a
        /// new collection sorted by DisplayIndex rather than the instance passed in. Assigning an
        /// unchanged list therefore still re-sorts, which UpdateAnalyteOrderCollection relies on.
        /// </summary>
        public ObservableCollection<AnalyteDetailModel> AnalytesOrderCollection
        {
            get
            {
                return _analytesOrderCollection;
            }
            set
            {
                if (_analytesOrderCollection != value)
                {
                    // The sort here is what lets IsSelectionContiguous and
                    // CopyEditableDataGridCells treat a position in this collection as a grid
                    // column position.
                    var t = value.OrderBy(aoc => aoc.DisplayIndex).ToList();
                    _analytesOrderCollection = new ObservableCollection<AnalyteDetailModel>(t);
                    NotifyOnPropertyChanged("AnalytesOrderCollection");
                }
            }
        }

        private ObservableCollection<AnalyteDetailModel> _analytesOrderCollection = new ObservableCollection<AnalyteDetailModel>();

        public ICommand LeftButtonDownCommand
        {
            get;
            private set;
        }

        public ICommand ShiftModifiedLeftButtonDownCommand
        {
            get;
            private set;
        }

        public ICommand ControlModifiedLeftButtonDownCommand
        {
            get;
            private set;
        }

        public ICommand MouseWheelZoomCommand
        {
            get;
            private set;
        }

        public ICommand SetWellToAutoReplicateValueAssignment
        {
            get;
            private set;
        }

        public ICommand SetWellToBackgroundCommand
        {
            get;
            private set;
        }

        public ICommand SetWellToClearCommand
        {
            get;
            private set;
        }

        public ICommand SetWellToControlCommand
        {
            get;
            private set;
        }

        public ICommand SetWellToHorizontalAssignment
        {
            get;
            private set;
        }

        public ICommand SetWellToStandardCommand
        {
            get;
            private set;
        }

        public ICommand SetWellToUnknownCommand
        {
            get;
            private set;
        }

        public ICommand SetWellToVerticalAssignment
        {
            get;
            private set;
        }

        public ICommand CopyWellAssignmentCommand
        {
            get;
            private set;
        }

        public ICommand PasteWellAssignmentCommand
        {
            get;
            private set;
        }

        public ICommand SelectAllWellAssignmentCommand
        {
            get;
            private set;
        }

        public ICommand UnSelectAllWellsCommand
        {
            get;
            private set;
        }

        public ICommand UndoLastActionCommand
        {
            get;
            private set;
        }

        public ICommand RedoLastActionCommand
        {
            get;
            private set;
        }

        public ICommand SetConfigurationMenuCommand
        {
            get;
            private set;
        }

        public ICommand EditableDataGridCellEditEndingCommand
        {
            get;
            private set;
        }

        public ICommand EditableDataGridSelectionChangedCommand
        {
            get;
            private set;
        }

        public ICommand UpdateStandardsDivisorCommand
        {
            get;
            private set;
        }

        public ICommand StandardsDivisorDirectionClickCommand
        {
            get;
            private set;
        }

        public ICommand CopyEditableDataGridCellsCommand
        {
            get;
            private set;
        }

        public ICommand PasteEditableDataGridCellsCommand
        {
            get;
            private set;
        }

        public ICommand DeleteEditableDataGridCellsCommand
        {
            get;
            private set;
        }

        public ICommand PlateZoomInCommand
        {
            get;
            private set;
        }

        public ICommand PlateZoomOutCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Rows shown in the assignments grid, one WellGroupViewModel per row. Replacing the rows
        /// empties SelectedEditableDataGridCells, because its keys are row objects that may no
        /// longer be displayed. It also moves focus back to the plate.
        /// </summary>
        public ObservableCollection<object> EditableDataGrid
        {
            get
            {
                return _editableDataGrid;
            }

            set
            {
                if (_editableDataGrid != value)
                {
                    NotifyOnPropertyChanging();
                    _editableDataGrid = value;
                    SelectedEditableDataGridCells.Clear();
                    IsPlateFocused = true;
                    NotifyOnPropertyChanged();
                }
            }
        }

        public bool EditableDataGridInteractable
        {
            get
            {
                return _editableDataGridInteractable;
            }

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
            get
            {
                return _plates;
            }

            set
            {
                if (_plates != value)
                {
                    NotifyOnPropertyChanging();
                    _plates = value;
                    NotifyOnPropertyChanged();
                }
            }
        }

        public FullyObservableCollection<WellGroupViewModel> PlateAssignmentGroups
        {
            get
            {
                return _plateAssignmentGroups;
            }

            set
            {
                if (_plateAssignmentGroups != value)
                {
                    NotifyOnPropertyChanging();
                    _plateAssignmentGroups = value;
                    NotifyOnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Maps each grid row with a selected cell to the SortMemberPath of its selected columns:
        /// "DilutionFactor" or an analyte key "_&lt;bead id&gt;". EditableDataGridSelectionChanged
        /// maintains it and removes a row once its list becomes empty.
        /// </summary>
        public Dictionary<WellGroupViewModel, List<string>> SelectedEditableDataGridCells
        {
            get
            {
                return _selectedEditableDataGridCells;
            }

            set
            {
                if (_selectedEditableDataGridCells != value)
                {
                    _selectedEditableDataGridCells = value;
                }
            }
        }

        /// <summary>
        /// Serial-dilution factor for the standards; null means no division is applied. Values
        /// below 1 are stored as null, so entering 0.5 switches division off. The old value goes to
        /// _standardsDivisorPrevious first, and UpdateStandardsDivisor compares against it and
        /// records it for undo.
        /// </summary>
        public double? StandardsDivisor
        {
            get
            {
                return _standardsDivisor;
            }

            set
            {
                if (_standardsDivisor != value)
                {
                    NotifyOnPropertyChanging();
                    _standardsDivisorPrevious = StandardsDivisor;
                    if (value < 1)
                    {
                        _standardsDivisor = null;
                    }
                    else
                    {
                        _standardsDivisor = value;
                    }
                    NotifyOnPropertyChanged();
                }
            }
        }

        public bool StandardsDivisorDirectionIsChecked
        {
            get
            {
                return _standardsDivisorDirectionIsChecked;
            }

            set
            {
                if (_standardsDivisorDirectionIsChecked != value)
                {
                    NotifyOnPropertyChanging();
                    _standardsDivisorDirectionIsChecked = value;
                    NotifyOnPropertyChanged();
                }
            }
        }

        public double PlateZoomValueMin
        {
            get
            {
                return _plateZoomValueMin;
            }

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
            get
            {
                return _plateZoomValueMax;
            }

            set
            {
                if (_plateZoomValueMax != value)
                {
                    _plateZoomValueMax = value;
                    NotifyOnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// No equality check and no clamping here. MouseWheelZoom does the range checks, and
        /// Initialize sets the starting zoom directly.
        /// </summary>
        public double PlateZoomValue
        {
            get
            {
                return _plateZoomValue;
            }

            set
            {
                _plateZoomValue = value;
                NotifyOnPropertyChanged();
            }
        }

        public int DataGridScrollValue
        {
            get
            {
                return _dataGridScrollValue;
            }

            set
            {
                if (_dataGridScrollValue != value)
                {
                    _dataGridScrollValue = value;
                    NotifyOnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Number of consecutive selected wells that share one replicate group number in SetWell.
        /// While it is null, the standard, unknown and control assignments stop and show a dialog
        /// instead.
        /// </summary>
        public double? ReplicateCount
        {
            get
            {
                return _replicateCount;
            }

            set
            {
                if (value != _replicateCount)
                {
                    NotifyOnPropertyChanging();
                    _replicateCount = value;
                    NotifyOnPropertyChanged();
                }
            }
        }

        public bool IsReplicateCountFocused
        {
            get
            {
                return _isReplicateCountFocused;
            }

            set
            {
                if (_isReplicateCountFocused != value)
                {
                    _isReplicateCountFocused = value;
                    NotifyOnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Raises the change notification on every assignment, even when the value is already true,
        /// so setting it again notifies listeners again.
        /// </summary>
        public bool IsPlateFocused
        {
            get
            {
                return _isPlateFocused;
            }

            set
            {
                _isPlateFocused = value;
                NotifyOnPropertyChanged();
            }
        }

        /// <summary>
        /// True keeps the wells in the order the selection enumerates them. False makes SetWell
        /// order them by plate and then by column, so replicate groups run down the columns.
        /// </summary>
        public bool HorizontalAutoReplicate
        {
            get
            {
                return _horizontalAutoReplicate;
            }

            set
            {
                if (_horizontalAutoReplicate != value)
                {
                    NotifyOnPropertyChanging();
                    _horizontalAutoReplicate = value;
                    NotifyOnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Filled only by ServingCopiedWells when the messenger answers a RequestCopiedWells
        /// message. PasteWellAssignment reads it right after sending that request.
        /// </summary>
        public List<WellViewModel> CopiedWells
        {
            get
            {
                return this._copiedWells;
            }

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
            get
            {
                return this._copiedWellGroups;
            }

            private set
            {
                if (_copiedWellGroups != value)
                {
                    _copiedWellGroups = value;
                }
            }
        }

        private List<WellViewModel> _copiedWells = new List<WellViewModel>();
        private List<WellGroupViewModel> _copiedWellGroups = new List<WellGroupViewModel>();
        private bool _editableDataGridInteractable;

        private ObservableCollection<object> _editableDataGrid = new ObservableCollection<object>();
        private FullyObservableCollection<PlateViewModelBase> _plates = new FullyObservableCollection<PlateViewModelBase>();
        private FullyObservableCollection<WellGroupViewModel> _plateAssignmentGroups = new FullyObservableCollection<WellGroupViewModel>();
        private Dictionary<WellGroupViewModel, List<string>> _selectedEditableDataGridCells = new Dictionary<WellGroupViewModel, List<string>>();
        /// <summary>
        /// Divisor value that was in force before the latest StandardsDivisor assignment. It is
        /// written by the setter and read by UpdateStandardsDivisor.
        /// </summary>
        private double? _standardsDivisorPrevious;
        private double? _standardsDivisor;
        private bool _standardsDivisorDirectionIsChecked;
        /// <summary>
        /// Zoom limits used by MouseWheelZoom. The start value is replaced by Initialize with 0.8
        /// for 96-well plates or 0.4 otherwise.
        /// </summary>
        private double _plateZoomValueMin = 0.25;
        private double _plateZoomValueMax = 1.25;
        private double _plateZoomValue = 0.25;
        private int _dataGridScrollValue;
        private bool _horizontalAutoReplicate = true;
        private double? _replicateCount;
        private bool _isReplicateCountFocused;
        private bool _isPlateFocused;

        /// <summary>
        /// Assay set that newly assigned wells go into. Picking "New" creates the next number:
        /// "1","2","New" becomes "1","2","3","New" and selects "3". There is no equality check, so
        /// picking the current set again still moves any selected wells into it.
        /// </summary>
        public string SelectedSampleSet
        {
            get
            {
                return _selectedSampleSet;
            }
            set
            {
                if (value == null) return;
                var assaySetToUse = String.Empty;
                if (value == "New")
                {
                    _sampleSetList.Remove("New");
                    // "New" is removed before this line, so the last entry is the highest numbered
                    // set and the new number is one above it.
                    var newAssaySet = (Convert.ToInt64(_sampleSetList.ToList().Last()) + 1).ToString();
                    _sampleSetList.Add(newAssaySet);
                    if (_sampleSetList.Count < _MAX_ASSAYSET)
                        _sampleSetList.Add("New");
                    else
                        MessageStore.Instance.SetCurrentMessage("Maximum assay set limit reached.", "", MessageType.Notification, true, 5000);

                    assaySetToUse = newAssaySet;
                }
                else
                {
                    assaySetToUse = value;
                }

                // Raised before the field changes so that
                // WellAssignmentsViewModel_PropertyChanging snapshots the assignments while they
                // still hold the old set.
                NotifyOnPropertyChanging();
                _selectedSampleSet = assaySetToUse;
                NotifyOnPropertyChanged();

                // Changing the set only regroups wells when some are selected; otherwise it just
                // chooses the set for later assignments.
                var anyWellsSelected = Plates.Any(item => item.SelectedWells.Count > 0);
                if (anyWellsSelected)
                    UpdateWellsForSelectedSampleSet(Convert.ToInt32(_selectedSampleSet));
            }
        }

        /// <summary>
        /// Assay set whose standards the grid edits and divides. Standards in that set are marked
        /// "Yes" and other standards "No", while non-standard rows are always "Yes". The divisor
        /// and direction are then recomputed for that set from the analytes.
        /// </summary>
        public string SelectedSampleSetForGrid
        {
            get
            {
                return _selectedSampleSetForGrid;
            }
            set
            {
                if (value == null) return;
                if (_selectedSampleSetForGrid != value)
                {
                    NotifyOnPropertyChanging();
                    _selectedSampleSetForGrid = value;
                    var asToUse = Convert.ToInt32(_selectedSampleSetForGrid);

                    _plateAssignmentGroups.ForEach(wgViewModel =>
                    {
                        if (wgViewModel.SampleUse == SampleUseEnum.Standard)
                            wgViewModel.SampleSetStandardSelected = wgViewModel.AssaySet == asToUse ? "Yes" : "No";
                        else
                            wgViewModel.SampleSetStandardSelected = "Yes";
                    });

                    NotifyOnPropertyChanged();
                    // The analyte points are refreshed from the current groups before the analytes
                    // are handed to CalculateInitialStandardsDivisorAndDirection.
                    UpdateApplicationModels();

                    AnalyteModelHelper.CalculateInitialStandardsDivisorAndDirection(analytes: Analytes, assaySetToUse: asToUse, standardsDivisor: out double? standardsDivisor, standardsDirectionDown: out bool standardsCheckedDown);
                    // Held true so that the divisor and direction writes, which belong to this set
                    // change, are not recorded as separate history steps.
                    UndoRedoHistoryPause = true;
                    StandardsDivisor = standardsDivisor;
                    this.StandardsDivisorDirectionIsChecked = standardsCheckedDown;
                    UndoRedoHistoryPause = false;
                }
            }
        }

        public ObservableCollection<string> SampleSetList
        {
            get
            {
                return _sampleSetList;
            }
            set
            {
                if (_sampleSetList != value)
                {
                    _sampleSetList = value;
                    NotifyOnPropertyChanged();
                }
            }
        }

        public ObservableCollection<string> SampleSetListForGrid
        {
            get
            {
                return _sampleSetListForGrid;
            }
            set
            {
                if (_sampleSetListForGrid != value)
                {
                    _sampleSetListForGrid = value;
                    NotifyOnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// One legend entry for each distinct assay set used by a group.
        /// PlateAssignmentGroups_CollectionChanged and SetIncomingWellRunData rebuild it.
        /// </summary>
        public ObservableCollection<AssaySetLegend> AssaySetsForLegend { get => this._assaySetsForLegend; set { this._assaySetsForLegend = value; this.NotifyOnPropertyChanged(); } }


        private string _selectedSampleSet = "1";
        private string _selectedSampleSetForGrid = "1";
        /// <summary>
        /// Default before run data arrives: one assay set plus the "New" entry that creates the
        /// next one.
        /// </summary>
        private ObservableCollection<string> _sampleSetList = new ObservableCollection<string>() { "1", "New" };
        private ObservableCollection<string> _sampleSetListForGrid = new ObservableCollection<string>();
        private ObservableCollection<AssaySetLegend> _assaySetsForLegend = new ObservableCollection<AssaySetLegend>();

        public Dictionary<string, string> CopiedAnalyteDefinition { get => this._copiedAnalyteDefinition; private set { if (this._copiedAnalyteDefinition != value) this._copiedAnalyteDefinition = value; } }
        private Dictionary<string, string> _copiedAnalyteDefinition = new Dictionary<string, string>();
        private bool _isFrozen = true;

        public bool IsFrozen
        {
            get { return this._isFrozen; }
            set
            {
                if (this._isFrozen != value)
                {
                    this._isFrozen = value;
                    this.NotifyOnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Wires every command to its handler and subscribes to the copied-wells reply. The
        /// CollectionChanged handler is attached here, while the item-level group handlers, the
        /// analyte handlers and the PropertyChanging undo handler are attached later in
        /// OnSetAnalytes.
        /// </summary>
        public WellAssignmentsViewModel()
        {
            LeftButtonDownCommand = new Wpf.Commands.RelayCommand(LeftButtonDown);
            ShiftModifiedLeftButtonDownCommand = new Wpf.Commands.RelayCommand(ShiftModifiedLeftButtonDown);
            ControlModifiedLeftButtonDownCommand = new Wpf.Commands.RelayCommand(ControlModifiedLeftButtonDown);
            MouseWheelZoomCommand = new Wpf.Commands.RelayCommand(MouseWheelZoom);
            // Standard, unknown and control run HelperReady when clicked, which tells the user when no
            // well is selected, while background and clear are enabled only with a selection.
            SetWellToStandardCommand = new Wpf.Commands.RelayCommand(o => { if (HelperReady(o)) SetWellToStandard(o); });
            SetWellToUnknownCommand = new Wpf.Commands.RelayCommand(o => { if (HelperReady(o)) SetWellToUnknown(o); });
            // Background and clear take AnyWellsSelected as their can-execute check, so they are
            // disabled with no selection rather than showing a message.
            SetWellToBackgroundCommand = new Wpf.Commands.RelayCommand(SetWellToBackground, AnyWellsSelected);
            SetWellToClearCommand = new Wpf.Commands.RelayCommand(SetWellToClear, AnyWellsSelected);
            SetWellToControlCommand = new Wpf.Commands.RelayCommand(o => { if (HelperReady(o)) SetWellToControl(o); });
            CopyWellAssignmentCommand = new Wpf.Commands.RelayCommand(CopyWellAssignment);
            PasteWellAssignmentCommand = new Wpf.Commands.RelayCommand(PasteWellAssignment);
            UnSelectAllWellsCommand = new Wpf.Commands.RelayCommand(UnSelectAllWells);
            SelectAllWellAssignmentCommand = new Wpf.Commands.RelayCommand(SelectAllWellAssignment);
            UndoLastActionCommand = new Wpf.Commands.RelayCommand(UndoLastAction);
            RedoLastActionCommand = new Wpf.Commands.RelayCommand(RedoLastAction);
            EditableDataGridCellEditEndingCommand = new Wpf.Commands.RelayCommand(EditableDataGridCellEditEnding);
            EditableDataGridSelectionChangedCommand = new Wpf.Commands.RelayCommand(EditableDataGridSelectionChanged);
            UpdateStandardsDivisorCommand = new Wpf.Commands.RelayCommand(UpdateStandardsDivisor);
            StandardsDivisorDirectionClickCommand = new Wpf.Commands.RelayCommand(StandardsDivisorDirectionClick);
            CopyEditableDataGridCellsCommand = new Wpf.Commands.RelayCommand(CopyEditableDataGridCells);
            PasteEditableDataGridCellsCommand = new Wpf.Commands.RelayCommand(PasteEditableDataGridCells);
            DeleteEditableDataGridCellsCommand = new Wpf.Commands.RelayCommand(DeleteEditableDataGridCells);
            PlateZoomInCommand = new Wpf.Commands.RelayCommand(PlateZoomIn);
            PlateZoomOutCommand = new Wpf.Commands.RelayCommand(PlateZoomOut);

            // Answers to RequestCopiedWells arrive through this subscription; CleanUp unregisters
            // it.
            MessengerService.Instance.Subscribe(MessengerService.MessengerMessageType.ServingCopiedWells, ServingCopiedWells);
            PlateAssignmentGroups.CollectionChanged += PlateAssignmentGroups_CollectionChanged;

        }

        ~WellAssignmentsViewModel()
        {
            Trace.WriteLine("Destructing WellAssignmentsViewModel");
        }

        #region Copy Paste Well Assignment

        /// <summary>
        /// Copies the selected wells and selected groups for a later paste. The JSON round trip
        /// yields new objects, so later edits to the live wells do not alter the copy. Bead region
        /// keys are mapped to analyte names so that a paste can check the analytes match. The copy
        /// is broadcast as a CopyingWells message rather than kept here, and the source selection
        /// is cleared.
        /// </summary>
        private void CopyWellAssignment(object sender)
        {
            var copiedPlateGroups = PlateAssignmentGroups.Where(pag => pag.WellSelected).ToList();
            var copiedWells = JsonConvert.SerializeObject(Plates.SelectMany(p => p.WellRow)
                .SelectMany(wr => wr.Wells).Where(w => w.IsSelected).ToList());
            var copiedplateGroups = JsonConvert.SerializeObject(copiedPlateGroups);
            List<WellViewModel> wellsToCopy = JsonConvert.DeserializeObject<List<WellViewModel>>(copiedWells);
            List<WellGroupViewModel> wellGroupsToCopy = JsonConvert.DeserializeObject<List<WellGroupViewModel>>(copiedplateGroups);

            var analyteDefinition = new Dictionary<string, string>();
            foreach (var item in Analytes)
            {
                // Keys use the same "_<bead id>" form as the groups' ExpectedConcentration.
                // Dictionary.Add throws if two analytes share a bead region id.
                analyteDefinition.Add($"_{item.BeadRegionId}", item.AnalyteName);
            }

            UnSelectAllWells();

            var copiedData = new Tuple<List<WellGroupViewModel>, List<WellViewModel>, Dictionary<string, string>>(wellGroupsToCopy, wellsToCopy, analyteDefinition);
            MessengerService.Instance.NotifyColleagues(MessengerService.MessengerMessageType.CopyingWells, copiedData);
        }

        /// <summary>
        /// Pastes copied wells onto the selected wells one to one. The CopiedWells and
        /// CopiedWellGroups read on the next lines are whatever ServingCopiedWells has stored by
        /// the time NotifyColleagues returns.
        /// </summary>
        private void PasteWellAssignment(object sender)
        {
            MessengerService.Instance.NotifyColleagues(MessengerService.MessengerMessageType.RequestCopiedWells, null);
            var wellGroupsToPaste = CopiedWellGroups;
            var wellsToPaste = CopiedWells;

            if (wellsToPaste.Count > 0)
            {
                var selectedWells = Plates.SelectMany(sp => sp.WellRow).SelectMany(wr => wr.Wells).Where(w => w.IsSelected).ToList();
                var analyteNames = Analytes.Select(a => a.AnalyteName).ToList();
                var analyteLibNames = CopiedAnalyteDefinition.Select(a => a.Value).ToList();
                // The names are compared as sets in both directions, so order does not matter but
                // any name on only one side blocks the paste. For example, current {IL6, TNF}
                // against copied {IL6} leaves TNF in areSame1 and fails.
                var areSame1 = analyteNames.Except(analyteLibNames);
                var areSame2 = analyteLibNames.Except(analyteNames);

                if (areSame1.Any() || areSame2.Any())
                {
                    MessageStore.Instance.SetCurrentMessage("Copied Well Analytes Do Not Match Paste Well Analytes.\r\nPlease Check and Update Analytes!", "Paste Failed!", MessageType.Error, true, 5000);

                    return;
                }

                // The selection is cleared here, before the size check, using the target list
                // captured above. A rejected paste therefore also leaves the wells unselected.
                UnSelectAllWells();

                // Source and target counts must be equal. For example, 6 copied wells onto 4
                // selected ones shows "[6] ... [4]" and returns without changes.
                if (selectedWells.Count != wellsToPaste.Count)
                {
                    if (wellsToPaste.Count - selectedWells.Count != 0)
                    {
                        var message = $"Paste Error: Copied Well Dimensions [{wellsToPaste.Count}] Don't Match Paste Well Dimensions [{selectedWells.Count}]";
                        MessageStore.Instance.SetCurrentMessage(message, "", MessageType.Notification, true, 5000);
                    }
                    return;
                }

                // Raises the "PasteWellAssignment" history snapshot before any target well is
                // written.
                if (selectedWells != null)
                    NotifyOnPropertyChanging();

                // Zip pairs wells by position: the n-th copied well, in the plate-row order of the
                // copy, goes to the n-th selected well.
                var wellsToParse = wellsToPaste.Zip(selectedWells, (s, t) => new { Source = s, Target = t });

                var wellToWellGroup = new List<WellGroupViewModel>();
                UndoRedoHistoryPause = true;
                foreach (var item in wellsToParse)
                {
                    item.Target.Concentration = item.Source.Concentration;
                    item.Target.DilutionFactor = item.Source.DilutionFactor;
                    item.Target.SampleName = item.Source.SampleName;
                    item.Target.SampleUse = item.Source.SampleUse;
                    item.Target.ReplicateGroupValue = item.Source.ReplicateGroupValue; 
                    item.Target.AssaySet = item.Source.AssaySet;
                    // Regroups the target under its new use, number and set. Only a newly created
                    // group is returned and kept for initialising its analyte columns below.
                    var wellGroup = this.WellToWellGroupHandler(item.Target.SampleUse, item.Target);
                    if (wellGroup != null) wellToWellGroup.Add(wellGroup);
                }
                UndoRedoHistoryPause = false;
                // Highest assay set among the pasted wells; if none were pasted, the current set
                // is used. For example, pasting sets {1,3} while the list is "1","2","New" counts
                // 2 numbered sets, so the list is rebuilt as "1","2","3","New".
                var sTemp = wellsToParse.Select(stw => stw.Source.AssaySet).DefaultIfEmpty((int)Convert.ToInt64(this.SelectedSampleSet)).Max();
                var collectedSetInSSList = SampleSetList.Where(s => s != "New").Count();
                if (sTemp > collectedSetInSSList)
                {
                    SampleSetList = Enumerable.Range(1, sTemp).Select(i => i.ToString()).ToObservableCollection();
                    if (this._sampleSetList.Count < _MAX_ASSAYSET)
                        SampleSetList.Add("New");
                }

                if (wellToWellGroup.Count > 0)
                {
                    UndoRedoHistoryPause = true;
                    // New groups get their dynamic analyte columns and values from the analytes'
                    // points.
                    SetAnalyteExpectedConcentrations(wellToWellGroup);
                    UndoRedoHistoryPause = false;
                }

                foreach (var assignmentGroup in PlateAssignmentGroups)
                {
                    // Existing and copied groups are matched on a single string built from
                    // SampleUse, GroupNumber and AssaySet.
                    var wellGroup = wellGroupsToPaste.FirstOrDefault(pag => $"{pag.SampleUse}{pag.GroupNumber}{pag.AssaySet}" == $"{assignmentGroup.SampleUse}{assignmentGroup.GroupNumber}{assignmentGroup.AssaySet}");
                    if (wellGroup != null && assignmentGroup.AssaySet == wellGroup.AssaySet)
                    {
                        // Each bead key of the existing group is looked up in the copied analyte
                        // definition to get an analyte name. The current analyte with that name
                        // then supplies the key used to read the copied group's value.
                        foreach (var analyteBeadRegionKey in assignmentGroup.ExpectedConcentration.Keys)
                        {
                            UndoRedoHistoryPause = true;
                            if (CopiedAnalyteDefinition.ContainsKey(analyteBeadRegionKey))
                            {
                                var analyteName = CopiedAnalyteDefinition[analyteBeadRegionKey];
                                var analyte = Analytes.FirstOrDefault(a => a.AnalyteName == analyteName);
                                if (analyte != null)
                                {
                                    var analyteKey = $"_{analyte.BeadRegionId}";
                                    var expectedConcVal = wellGroup.ExpectedConcentration[analyteKey];
                                    assignmentGroup.ExpectedConcentration[analyteKey] = expectedConcVal;
                                    assignmentGroup.SetPropertyValue(analyteKey, expectedConcVal);
                                    assignmentGroup.GroupSampleName = wellGroup.GroupSampleName;
                                    assignmentGroup.DilutionFactor = wellGroup.DilutionFactor;
                                }
                            }
                            UndoRedoHistoryPause = false;
                        }
                    }
                }

                // This query is deferred, so it is evaluated on the background task below against
                // the groups as they are then.
                var assignedGroups = PlateAssignmentGroups.Where(d => d.SampleUse != SampleUseEnum.None);
                UpdateApplicationModels();

                AnalyteModelHelper.CalculateInitialStandardsDivisorAndDirection(analytes: Analytes, assaySetToUse: Convert.ToInt32(_selectedSampleSetForGrid), standardsDivisor: out double? standardsDivisorTemp, standardsDirectionDown: out bool standardsDirectionDownTemp);
                UndoRedoHistoryPause = true;
                StandardsDivisor = standardsDivisorTemp;
                this.StandardsDivisorDirectionIsChecked = standardsDirectionDownTemp;
                UndoRedoHistoryPause = false;
                // The grid rebuild is not awaited, so PerformStandardsDivision below runs without
                // waiting for it.
                Task.Run(() => SetAnalyteExpectedConcentrationsAsync(assignedGroups));
                PerformStandardsDivision();
            }
        }
        #endregion

        #region Copy Paste Cell Data

        /// <summary>
        /// Copies the selected grid cells. Rows are ordered by SampleUse then GroupNumber, the same
        /// order paste and IsSelectionContiguous use. Columns follow AnalytesOrderCollection;
        /// "DilutionFactor" is not in that list, so IndexOf gives -1 and it sorts first, matching
        /// its place as column 0.
        /// </summary>
        private void CopyEditableDataGridCells(object sender)
        {
            // A selection that fails IsSelectionContiguous is rejected with a notification before
            // anything reaches the clipboard.
            var selection = SelectedEditableDataGridCells.OrderBy(s => s.Key.SampleUse).ThenBy(s => s.Key.GroupNumber);

            if (!IsSelectionContiguous(SelectedEditableDataGridCells))
            {
                MessageStore.Instance.SetCurrentMessage(
                message: "Copy Error: Selected Cells Not Contiguous",
                caption: "Well Assignments DataGrid Error",
                messageType: MessageType.Notification,
                true,
                2500);
                return;
            }

            var textData = "";
            var analyteIdsInData = new List<List<double?>>();
            var orderedAnalyteNames = AnalytesOrderCollection.Select(aoc => aoc.ToString()).ToList();

            foreach (var sel in selection)
            {
                var row = new List<double?>();

                foreach (var column in sel.Value.OrderBy(a => orderedAnalyteNames.IndexOf(a)))
                {
                    if (column == "DilutionFactor")
                        row.Add(sel.Key.DilutionFactor);
                    else
                    {
                        if (sel.Key.ExpectedConcentration.ContainsKey(column))
                        {
                            var concentration = sel.Key.ExpectedConcentration[column];
                            row.Add(concentration);
                        }
                        else
                            row.Add(null);
                    }
                }

                analyteIdsInData.Add(row);
            }

            foreach (var ria in analyteIdsInData)
            {
                for (int ci = 0; ci < ria.Count; ci++)
                {
                    // A null cell prints as an empty string. A row [10, null, 2.5] becomes
                    // "10\t\t2.5\r\n", which the text branch of PasteEditableDataGridCells parses
                    // back to the same values.
                    textData += $"{ria[ci]}";
                    if (ci < ria.Count - 1)
                        textData += "\t";
                }
                textData += $"\r\n";
            }

            // Two formats are placed together. Plain text serves other programs, and the typed
            // list under "ObnodexWellAssignmentsDataGrid" lets a paste here skip text parsing.
            var textClipboardData = new Tuple<object, string>(textData, DataFormats.Text);
            var obnodexClipboardData = new Tuple<object, string>(analyteIdsInData, "ObnodexWellAssignmentsDataGrid");

            var dataList = new List<Tuple<object, string>>() { textClipboardData, obnodexClipboardData };
            OSService.Instance.SetClipBoardContentsMultipleFormats(dataList);
        }

        /// <summary>
        /// Pastes a block of values into the grid. The block is anchored at the first selected row,
        /// in SampleUse/GroupNumber order, and at the leftmost selected column. Rows then run down
        /// consecutive groups in that order, which the contiguity check guarantees match the
        /// selection.
        /// </summary>
        private void PasteEditableDataGridCells(object sender)
        {
            var firstKeyValues = SelectedEditableDataGridCells.OrderBy(s => s.Key.SampleUse).ThenBy(s => s.Key.GroupNumber);

            if (!firstKeyValues.Any())
                return;

            if (!IsSelectionContiguous(SelectedEditableDataGridCells))
            {
                MessageStore.Instance.SetCurrentMessage(
                message: "Paste Error: Selected Cells Not Contiguous",
                caption: "Well Assignments DataGrid Error",
                messageType: MessageType.Notification,
                true,
                2500);
                return;
            }

            var clipboardData = OSService.Instance.GetClipBoardContents();
            if (clipboardData is null)
                return;

            var selectedGroups = this.PlateAssignmentGroups.OrderBy(s => s.SampleUse).ThenBy(s => s.GroupNumber).ToList();
            var firstSelection = firstKeyValues.FirstOrDefault();
            var selectedStore = selectedGroups.SingleOrDefault(a => a == firstSelection.Key);
            // Position of the anchor row among all groups sorted the same way, so that index++
            // below walks down the grid rows.
            var keyIndex = selectedGroups.IndexOf(selectedStore);
            var firstSelectionAnalytes = firstSelection.Value;

            // -1 stands for the DilutionFactor column. Otherwise the start is the DisplayIndex of
            // the first selected analyte in column order.
            var analyteIndexInSelection = -1;

            if (!firstSelectionAnalytes.Any(a => a == "DilutionFactor"))
            {
                var tempFirstAnalyte = AnalytesOrderCollection.FirstOrDefault(aoc => firstSelectionAnalytes.Contains(aoc.ToString()));
                if (tempFirstAnalyte != null)
                    analyteIndexInSelection = tempFirstAnalyte.DisplayIndex;
            }

            var pasteData = new List<List<double?>>();
            if (clipboardData.GetDataPresent("ObnodexWellAssignmentsDataGrid"))
            {
                pasteData = clipboardData.GetData("ObnodexWellAssignmentsDataGrid") as List<List<double?>>;
            }
            else
            {
                var textData = clipboardData.GetData(typeof(string)) as string;
                if (textData == null)
                    return;

                // Rows are split on CRLF. The empty element left after a final CRLF is dropped:
                // "1\t2\r\n3\t4\r\n" splits to three parts and keeps two.
                var splitData = textData.Split("\r\n").ToList();
                if (splitData.LastIndexOf("") == splitData.Count - 1)
                    splitData.RemoveAt(splitData.Count - 1);
                foreach (var row in splitData)
                {
                    var dataCol = row.Split("\t");
                    var doubleDataCol = new List<double?>();
                    foreach (var data in dataCol)
                    {
                        // A numeric cell becomes its value and an empty cell becomes null. Any
                        // other text stops the whole paste before anything has been written.
                        if (Double.TryParse(data, out double a))
                        {
                            doubleDataCol.Add(a);
                        }
                        else
                        {
                            if (String.IsNullOrEmpty(data))
                                doubleDataCol.Add(null);
                            else
                            {
                                MessageStore.Instance.SetCurrentMessage("Unexpected Data Format. Paste Operation Stopped!", null, MessageType.Notification, true, 2500);
                                return;
                            }
                        }
                    }

                    if (doubleDataCol.Any())
                        pasteData.Add(doubleDataCol);
                }
            }

            if (!pasteData.Any())
                return;

            int numOfRowsInData = pasteData.Count();
            // Width is the widest row on each side. A 2x3 block pasted onto a 3x2 selection fails
            // with both sizes shown in the message.
            int numOfColumnsInData = pasteData.Max(c => c.Count);
            int selRowCount = firstKeyValues.Count();
            int selColumnCount = firstKeyValues.Max(c => c.Value.Count);

            if (numOfRowsInData != selRowCount || selColumnCount != numOfColumnsInData)
            {
                MessageStore.Instance.SetCurrentMessage(
                    message: $"Paste Error: Copied Dimensions [Rows x Columns] [{numOfRowsInData}x{numOfColumnsInData}] Don't Match Paste Dimensions [{selRowCount}x{selColumnCount}]",
                    caption: null,
                    messageType: MessageType.Notification,
                    true,
                    5000);
                return;
            }

            // Raises the "PasteEditableDataGridCells" history snapshot before the writes.
            NotifyOnPropertyChanging();
            var index = keyIndex;
            foreach (var line in pasteData)
            {
                var colIndex = analyteIndexInSelection;
                WellGroupViewModel selectedGroup = selectedGroups.ElementAtOrDefault(index++);
                if (selectedGroup == null)
                    continue;

                foreach (var col in line)
                {
                    // The dilution factor is written only to Unknown rows, and analyte values only
                    // to Standard and Control rows. Other cells are passed over while the column
                    // still advances.
                    if (colIndex == -1)
                    {
                        if (selectedGroup.SampleUse == SampleUseEnum.Unknown)
                            selectedGroup.DilutionFactor = col;
                    }
                    else
                    {
                        if (selectedGroup.SampleUse == SampleUseEnum.Standard || selectedGroup.SampleUse == SampleUseEnum.Control)
                        {
                            try
                            {
                                // Single throws when no analyte, or more than one, has this
                                // DisplayIndex. The catch then skips that one cell and advances
                                // the column so later cells still line up.
                                var analyteBeadRegionkey = AnalytesOrderCollection.Single(a => a.DisplayIndex == colIndex).ToString();
                                selectedGroup.ExpectedConcentration[analyteBeadRegionkey] = col;
                                selectedGroup.SetPropertyValue(analyteBeadRegionkey, col);
                            }
                            catch (Exception)
                            {
                                colIndex++;
                                continue;
                            }

                        }
                    }

                    colIndex++;
                }
            }
            // The pasted top standard values are divided down the series when a divisor is set.
            PerformStandardsDivision();
        }

        /// <summary>
        /// Clears the selected cells and raises the "DeleteEditableDataGridCells" history snapshot
        /// first. The dilution factor of each row in the selection is reset whichever columns were
        /// chosen. Selected analyte cells are nulled in both the dictionary and the dynamic
        /// property, then the standards are re-divided.
        /// </summary>
        private void DeleteEditableDataGridCells(object sender)
        {
            var t = SelectedEditableDataGridCells;
            NotifyOnPropertyChanging();
            foreach (var s in t)
            {
                s.Key.DilutionFactor = null;
                foreach (var i in s.Value)
                {
                    if (i == "DilutionFactor")
                    {
                        continue;
                    }
                    s.Key.ExpectedConcentration[i] = null;
                    s.Key.SetPropertyValue<double?>(i, null);
                }

            }

            PerformStandardsDivision();
        }

        #endregion

        /// <summary>
        /// With nothing selected, every well on every plate is selected. Otherwise, a plate that
        /// already has a selected well gets all its wells selected, and plates without one are left
        /// alone.
        /// </summary>
        private void SelectAllWellAssignment(object sender)
        {
            var wells = Plates.SelectMany(sp => sp.WellRow).SelectMany(wr => wr.Wells);
            var anyWellsSelected = wells.Where(aw => aw.IsSelected).Any();

            if (!anyWellsSelected)
            {
                foreach (var well in wells)
                {
                    well.IsSelected = true;
                }

                return;
            }

            foreach (var plate in Plates)
            {
                var plateRowCount = plate.WellRow.Count;
                var plateColumnCount = plate.WellRow.ElementAt(0).Wells.Count;

                var plateSelectedWellCount = plate.WellRow.SelectMany(wr => wr.Wells.Where(w => w.IsSelected)).Count();

                if (plateSelectedWellCount > 0)
                {
                    foreach (var well in plate.WellRow.SelectMany(wr => wr.Wells))
                    {
                        well.IsSelected = true;
                    }
                }
            }
        }

        private void UnSelectAllWells(object sender)
        {
            UnSelectAllWells();
        }

        #region Use Mouse Buttons To Build Well Selection

        /// <summary>
        /// A plain click replaces the selection with the wells passed in by the view, skipping null
        /// entries. Shift adds them to the selection and Control toggles each one.
        /// </summary>
        private void LeftButtonDown(object selectedWells)
        {
            UnSelectAllWells();
            if (selectedWells is List<WellViewModel>)
            {
                foreach (var well in ((List<WellViewModel>)selectedWells))
                {
                    if (well != null)
                        well.IsSelected = true;
                }
            }
        }

        private void ShiftModifiedLeftButtonDown(object selectedWells)
        {
            if (selectedWells is List<WellViewModel>)
            {
                foreach (var well in ((List<WellViewModel>)selectedWells))
                {
                    well.IsSelected = true;
                }
            }
        }

        private void ControlModifiedLeftButtonDown(object selectedWells)
        {
            if (selectedWells is List<WellViewModel>)
            {
                foreach (var well in ((List<WellViewModel>)selectedWells))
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

        #endregion

        #region Use Mouse Wheel To Zoom PlateViewer

        /// <summary>
        /// The sign of the wheel delta picks the direction, and a delta of 0 counts as zooming out.
        /// Each step is 0.1. When the value is already at or beyond a limit, it is set to that
        /// limit and no step is taken.
        /// </summary>
        private void MouseWheelZoom(object sender)
        {
            var scrollDeltaValue = (int)sender;
            if (scrollDeltaValue > 0)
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

        #region Plate Manipulation Helpers

        /// <summary>
        /// Pushes one undo entry for an assignment. It holds the selected wells, the selected
        /// groups and the divisor, direction and assay set state at that moment. SetWell calls it
        /// before changing anything.
        /// </summary>
        private void UndoStackPushSelectedWells(IEnumerable<WellViewModel> selectedWells)
        {
            if (selectedWells == null)
                return;
            var selectedWellGroups = PlateAssignmentGroups.Where(pag => pag.WellSelected);
            // MaxAssaySet counts only the numbered entries, so "1","2","New" stores 2.
            var wahm = new WellAssignmentsHistoryModel(wells: selectedWells.ToList(), wellGroup: selectedWellGroups.ToList()) { StandardsDivisor = StandardsDivisor, StandardsDivisorDirectionIsChecked = StandardsDivisorDirectionIsChecked, MaxAssaySet = SampleSetList.Where(s => s != "New").Count(), SelectedAssaySet = SelectedSampleSet, SelectedAssaySetForGrid = SelectedSampleSetForGrid };
            var t = Tuple.Create<string, object>(RunName, wahm);
            UndoStackPush(t, doCommand: true);
        }

        /// <summary>
        /// Gives unnamed groups of this use a default name, such as "Standard3" for standard group
        /// 3; background groups get "Background0". History is paused because
        /// PlateAssignmentGroups_ItemPropertyChanging would otherwise push a full snapshot for
        /// every rename. The grid is then rebuilt in the background.
        /// </summary>
        private void UpdateGroupNameAndDataGrid(SampleUseEnum sampleuse)
        {
            var groups = PlateAssignmentGroups.Where(d => d.SampleUse == sampleuse);
            UndoRedoHistoryPause = true;
            foreach (var group in groups.Where(g => string.IsNullOrEmpty(g.GroupSampleName)))
            {
                group.GroupSampleName = sampleuse == SampleUseEnum.Blank ? $"Background0" : $"{group.SampleUse}{group.GroupNumber}";
            }
            UndoRedoHistoryPause = false;
            Task.Run(() => SetAnalyteExpectedConcentrationsAsync(groups));
        }

        /// <summary>
        /// Without a replicate count the assignment is abandoned and a dialog asks for one.
        /// Otherwise the selected wells are previewed, assigned and the affected groups named, in
        /// that order.
        /// </summary>
        private void SetWellToStandard(object sender)
        {
            if (ReplicateCount == null)
            {
                Task.Run(async () => await GetReplicateCountDialog());
                return;
            }

            var selectedWells = Plates.SelectMany(sp => sp.WellRow).SelectMany(wr => wr.Wells).Where(w => w.IsSelected);
            PreviewWellGroups(out int _, SampleUseEnum.Standard, selectedWells);
            SetWell(SampleUseEnum.Standard, selectedWells);
            UpdateGroupNameAndDataGrid(SampleUseEnum.Standard);
        }

        private void SetWellToUnknown(object sender)
        {
            if (ReplicateCount == null)
            {
                Task.Run(async () => await GetReplicateCountDialog());
                return;
            }

            var selectedWells = Plates.SelectMany(sp => sp.WellRow).SelectMany(wr => wr.Wells).Where(w => w.IsSelected);
            PreviewWellGroups(out int _, SampleUseEnum.Unknown, selectedWells);
            SetWell(SampleUseEnum.Unknown, selectedWells);
            UpdateGroupNameAndDataGrid(SampleUseEnum.Unknown);
        }

        /// <summary>
        /// Background wells need no replicate count, since SetWell puts them all in group 0.
        /// </summary>
        private void SetWellToBackground(object sender)
        {
            var selectedWells = Plates.SelectMany(sp => sp.WellRow).SelectMany(wr => wr.Wells).Where(w => w.IsSelected);
            SetWell(SampleUseEnum.Blank, selectedWells);
            UpdateGroupNameAndDataGrid(SampleUseEnum.Blank);
        }

        /// <summary>
        /// Clearing removes wells from their groups. The standards are re-divided because a
        /// standard group may have disappeared.
        /// </summary>
        private void SetWellToClear(object sender)
        {
            var selectedWells = Plates.SelectMany(sp => sp.WellRow).SelectMany(wr => wr.Wells).Where(w => w.IsSelected);
            SetWell(SampleUseEnum.None, selectedWells);
            PerformStandardsDivision();
            UnSelectAllWells();
        }

        private void SetWellToControl(object sender)
        {
            if (ReplicateCount == null)
            {
                Task.Run(async () => await GetReplicateCountDialog());
                return;
            }

            var selectedWells = Plates.SelectMany(sp => sp.WellRow).SelectMany(wr => wr.Wells).Where(w => w.IsSelected);
            PreviewWellGroups(out int _, SampleUseEnum.Control, selectedWells);
            SetWell(SampleUseEnum.Control, selectedWells);
            UpdateGroupNameAndDataGrid(SampleUseEnum.Control);
        }

        /// <summary>
        /// Applies one typed value to every selected cell. Text that does not parse becomes null
        /// and clears the cells. Values are rounded to two decimals. A dilution factor below 1
        /// becomes 1, and a negative concentration becomes 0. The edited cell's text is then
        /// replaced with what was stored, so typing -3 in a standard's analyte cell shows 0.
        /// </summary>
        private void EditableDataGridCellEditEnding(object sender)
        {
            var e = (DataGridCellEditEndingEventArgs)sender;
            var editor = e.EditingElement as TextBox;
            var valueBool = double.TryParse(editor.Text, out double value);
            double? doubleVal = null;
            if (valueBool)
                doubleVal = value;
            else
                doubleVal = null;
            var t = SelectedEditableDataGridCells;
            List<string> updatedAnalytes = new List<string>();
            // When division is on, only this top-of-series standard accepts typed values; the
            // other standards in the selection are skipped because their values are derived.
            var selectedStandard = GetEditableStandard();
            NotifyOnPropertyChanging();
            foreach (var s in t)
            {
                var cellsToUpdate = s.Value;
                var selectedGroup = s.Key;

                if (StandardsDivisor != null)
                {
                    if (s.Key.SampleUse == SampleUseEnum.Standard && s.Key != selectedStandard)
                        continue;
                }
                foreach (var analyteBeadRegionKey in cellsToUpdate)
                {

                    if (analyteBeadRegionKey == "DilutionFactor")
                    {
                        if (selectedGroup.SampleUse == SampleUseEnum.Unknown)
                        {
                            if (doubleVal != null)
                            {
                                // Rounds the parsed number, not the text: 2.456 becomes 2.46, and
                                // 0.4 is raised to 1.
                                doubleVal = Math.Round(value, 2);
                                if (doubleVal.Value < 1)
                                    selectedGroup.DilutionFactor = 1;
                                else
                                    selectedGroup.DilutionFactor = doubleVal;
                            }
                            else
                                selectedGroup.DilutionFactor = doubleVal;
                        }
                        else
                            selectedGroup.DilutionFactor = null;
                        continue;
                    }

                    // Only keys matching an analyte column are written, and Unknown or Blank rows
                    // ignore analyte cells.
                    var analyte = AnalytesOrderCollection.FirstOrDefault(aoc => $"_{aoc.BeadID}" == analyteBeadRegionKey);
                    if (analyte == null) continue;

                    if (selectedGroup.SampleUse == SampleUseEnum.Control || selectedGroup.SampleUse == SampleUseEnum.Standard)
                    {
                        // Collected so that the division below touches only the analytes whose
                        // standards were edited.
                        if (selectedGroup.SampleUse == SampleUseEnum.Standard)
                            updatedAnalytes.Add(analyteBeadRegionKey);

                        if (doubleVal != null)
                        {
                            doubleVal = Math.Round(value, 2);
                            if (doubleVal.Value < 0)
                            {
                                selectedGroup.ExpectedConcentration[$"_{analyte.BeadID}"] = 0;
                                selectedGroup.SetPropertyValue($"_{analyte.BeadID}", 0d);
                            }
                            else
                            {
                                selectedGroup.ExpectedConcentration[$"_{analyte.BeadID}"] = doubleVal;
                                selectedGroup.SetPropertyValue($"_{analyte.BeadID}", doubleVal);
                            }
                        }
                        else
                        {
                            selectedGroup.ExpectedConcentration[$"_{analyte.BeadID}"] = doubleVal;
                            selectedGroup.SetPropertyValue($"_{analyte.BeadID}", doubleVal);
                        }
                    }
                }
            }

            // The editor text is rebuilt from the edited row. Column 0 is treated as the
            // dilution-factor column, and other columns show that row's stored concentration or
            // nothing.
            var wgViewModel = (WellGroupViewModel)((DataGridRow)e.Row).DataContext;

            var column = e.Column;
            var index = e.Column.DisplayIndex;
            if (wgViewModel.SampleUse == SampleUseEnum.Unknown)
            {
                if (column.DisplayIndex == 0)
                    editor.Text = wgViewModel.DilutionFactor == null ? null : $"{wgViewModel.DilutionFactor}";
                else
                    editor.Text = null;
            }
            else if (wgViewModel.SampleUse == SampleUseEnum.Blank)
            {
                editor.Text = null;
            }
            else
            {
                if (column.DisplayIndex == 0)
                    editor.Text = null;
                else
                {
                    var analyte = AnalytesOrderCollection.FirstOrDefault(aoc => $"_{aoc.BeadID}" == column.SortMemberPath);
                    if (analyte != null)
                    {
                        var expConV = wgViewModel.ExpectedConcentration[$"_{analyte.BeadID}"];
                        editor.Text = expConV == null ? null : $"{expConV}";
                    }
                }
            }

            if (StandardsDivisor != null)
                PerformStandardsDivision(updatedAnalytes);
        }


        #endregion

        /// <summary>
        /// The zoom buttons reuse the wheel logic with a fixed delta of +1 or -1.
        /// </summary>
        private void PlateZoomIn(object sender)
        {
            MouseWheelZoom(1);
        }

        private void PlateZoomOut(object sender)
        {
            MouseWheelZoom(-1);
        }

        /// <summary>
        /// The view passes the new divisor as sender. Nothing happens if it equals the value the
        /// setter recorded before the change. Otherwise an undo entry holding all standard wells
        /// and groups with the previous divisor is pushed, and the standards are re-divided unless
        /// division was switched off.
        /// </summary>
        private void UpdateStandardsDivisor(object sender)
        {
            double? standardsDivisor = sender as double?;
            var valuesAreEqual = _standardsDivisorPrevious == standardsDivisor;
            if (!valuesAreEqual)
            {
                var groups = PlateAssignmentGroups.Where(s => s.SampleUse == SampleUseEnum.Standard).ToList();
                var whm = new WellAssignmentsHistoryModel(wells: groups.SelectMany(s => s.Wells).ToList(), wellGroup: groups) { StandardsDivisor = _standardsDivisorPrevious, StandardsDivisorDirectionIsChecked = StandardsDivisorDirectionIsChecked, MaxAssaySet = SampleSetList.Where(s => s != "New").Count(), SelectedAssaySet = SelectedSampleSet, SelectedAssaySetForGrid = SelectedSampleSetForGrid };
                var t = Tuple.Create<string, object>(RunName, whm);
                UndoStackPush(t, doCommand: true);
                if (standardsDivisor != null)
                    PerformStandardsDivision();
            }
        }

        /// <summary>
        /// Flips the order of the dilution series for the grid's assay set. The standards'
        /// concentration dictionaries are reversed by group number, so groups 1,2,3 holding
        /// 100,10,1 end up holding 1,10,100. With division off, nothing changes, not even the
        /// stored direction.
        /// </summary>
        private void StandardsDivisorDirectionClick(object sender)
        {
            if (SelectedSampleSetForGrid == null)
                return;

            if (StandardsDivisor != null)
            {
                StandardsDivisorDirectionIsChecked = (bool)sender;
                var standardGroups = this.PlateAssignmentGroups.Where(pag => pag.SampleUse == SampleUseEnum.Standard && pag.AssaySet == Convert.ToInt32(SelectedSampleSetForGrid)).OrderBy(pag => pag.GroupNumber);
                if (standardGroups.Count() > 0)
                {
                    // ToList captures the dictionaries before any are reassigned, so the swap does
                    // not read values it has already replaced.
                    var expectedConcs = standardGroups.Select(s => s.ExpectedConcentration).Reverse().ToList();
                    if (expectedConcs.Count > 0)
                        for (int i = 0; i < standardGroups.Count(); i++)
                        {
                            var expectedCon = expectedConcs[i];
                            standardGroups.ElementAt(i).ExpectedConcentration = expectedCon;
                            foreach (var item in expectedCon)
                            {
                                standardGroups.ElementAt(i).SetPropertyValue(item.Key, item.Value);
                            }
                        }
                }
            }
        }

        /// <summary>
        /// Keeps SelectedEditableDataGridCells in step with the grid. Added cells append their
        /// column to the row's list, with no duplicates. Removed cells drop it, and the row is
        /// deleted once its list is empty. Failures while removing are logged and the remaining
        /// cells are still processed.
        /// </summary>
        private void EditableDataGridSelectionChanged(object sender)
        {
            var e = sender as System.Windows.Controls.SelectedCellsChangedEventArgs;
            if (e != null)
            {
                if (e.AddedCells.Count > 0)
                {
                    foreach (var c in e.AddedCells)
                    {
                        var column = c.Column.SortMemberPath;
                        var wellGroup = c.Item as WellGroupViewModel;
                        if (!SelectedEditableDataGridCells.ContainsKey(wellGroup))
                            SelectedEditableDataGridCells.Add(wellGroup, new List<string>());
                        var temp = SelectedEditableDataGridCells[wellGroup];
                        if (!temp.Contains(column))
                        {
                            temp.Add(column);
                        }
                    }
                }

                if (e.RemovedCells.Count > 0)
                {
                    foreach (var c in e.RemovedCells)
                    {
                        try
                        {
                            var column = c.Column.SortMemberPath;
                            var wg = c.Item as WellGroupViewModel;
                            if (SelectedEditableDataGridCells.ContainsKey(wg))
                            {
                                var temp = SelectedEditableDataGridCells[wg];
                                if (temp.Contains(column))
                                {
                                    temp.Remove(column);
                                }

                                if (temp.Count == 0)
                                {
                                    SelectedEditableDataGridCells.Remove(wg);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Core.Logging.Logger.LogError("Couldn't Remove Cell From WellAssignments DataGrid", ex: ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows a wait cursor while the base class replays the entry through HistoryAction.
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
        /// Moves the selected wells to the given assay set and regroups each one under its
        /// unchanged use and group number. Unnamed groups in that set get default names. The
        /// selection is cleared and the grid rebuilt in the background. The _updateAssaySetChanges
        /// flag makes the next UpdateApplicationModels mark curves for recalculation.
        /// </summary>
        private void UpdateWellsForSelectedSampleSet(int sampleSet)
        {
            UndoRedoHistoryPause = true;
            _updateAssaySetChanges = true;
            Plates.ForEach(item =>
            {
                var wells = item.SelectedWells;
                if (wells == null) return;
                wells.ToList().ForEach(well =>
                {
                    well.AssaySet = sampleSet;
                    WellToWellGroupHandler(well.SampleUse, well);
                });
            });
            UndoRedoHistoryPause = true;
            foreach (var wellGroup in PlateAssignmentGroups.Where(d => d.AssaySet == sampleSet))
            {
                if (string.IsNullOrEmpty(wellGroup.GroupSampleName))
                {
                    if (wellGroup.SampleUse != SampleUseEnum.Blank)
                    {
                        wellGroup.GroupSampleName = $"{wellGroup.SampleUse}{wellGroup.GroupNumber}";
                    }
                    else
                    {
                        wellGroup.GroupSampleName = $"Background0";
                    }
                }
            }
            UnSelectAllWells();
            var assignedGroups = PlateAssignmentGroups.Where(d => d.SampleUse != SampleUseEnum.None);
            Task.Run(() => SetAnalyteExpectedConcentrationsAsync(assignedGroups));
            UndoRedoHistoryPause = false;
        }

        #region Methods to simplify checking states

        private bool AnyWellsSelected(object obj)
        {
            var condition1 = Plates.Any(p => p.WellRow.Any(wr => wr.Wells.Any(w => w.IsSelected)));
            if (condition1)
                return true;
            return false;
        }

        /// <summary>
        /// Shows a notification when no well is selected and returns whether the assignment may go
        /// ahead.
        /// </summary>
        private bool HelperReady(object obj)
        {
            var wellsAreAvailable = AnyWellsSelected(null);
            var t = "Error Setting Wells:";
            if (!wellsAreAvailable)
            {
                t += " At Least One Well Needs To Be Selected!";
                MessageStore.Instance.SetCurrentMessage(t, "", MessageType.Notification, true, 5000);
            }
            var condition = wellsAreAvailable;
            return condition;
        }

        #endregion

        /// <summary>
        /// Attached in OnSetAnalytes and detached in CleanUp; it takes no action.
        /// </summary>
        private void Analytes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }

        private void Analytes_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            _changeInAnalytesDataGrid = true;
        }

        /// <summary>
        /// Mirrors group additions and removals into EditableDataGrid and enables the grid while
        /// any group exists. It then rebuilds the grid's assay set list and the legend from the
        /// sets the groups now use. Only Add and Remove actions are mirrored into the rows.
        /// </summary>
        private void PlateAssignmentGroups_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if ((sender as IEnumerable<WellGroupViewModel>).Any())
            {
                if (!EditableDataGridInteractable)
                    EditableDataGridInteractable = true;
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        foreach (var newItem in e.NewItems)
                        {
                            EditableDataGrid.Add(newItem);
                        }
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        foreach (var oldItem in e.OldItems)
                        {
                            EditableDataGrid.Remove(oldItem);
                        }
                        break;
                }
            }
            else
            {
                if (e.Action == NotifyCollectionChangedAction.Remove)
                    foreach (var oldItem in e.OldItems)
                    {
                        EditableDataGrid.Remove(oldItem);
                    }
                EditableDataGridInteractable = false;
            }

            AssaySetsForLegend.Clear();
            var temp = PlateAssignmentGroups.Select(g => g.AssaySet).Distinct().OrderBy(n => n);
            var isSampleSetForGridChange = false;
            var asRemove = new List<string>();
            // Sets no longer used by any group are collected first and removed afterwards, because
            // the list cannot change while it is being enumerated.
            foreach (var item in this._sampleSetListForGrid)
            {
                if (!temp.Contains((int)Convert.ToInt64(item)))
                {
                    asRemove.Add(item);
                    // Records whether the set shown in the grid is among those removed, so that
                    // another set is chosen below.
                    if (!isSampleSetForGridChange && _selectedSampleSetForGrid == item)
                        isSampleSetForGridChange = true;
                }
            }
            if (asRemove != null && asRemove.Count > 0)
                asRemove.ForEach(i => this._sampleSetListForGrid.Remove(i));
            foreach (var item in temp)
            {
                if (!this._sampleSetListForGrid.Contains(item.ToString()))
                    this._sampleSetListForGrid.Add(item.ToString());
                AssaySetsForLegend.Add(new AssaySetLegend() { asNumber = item });
            }
            SampleSetListForGrid = this._sampleSetListForGrid.OrderBy(s => s).ToObservableCollection();
            // With no sets left, the field is cleared directly, bypassing the setter, which
            // ignores null.
            if (SampleSetListForGrid.Count == 0)
                this._selectedSampleSetForGrid = null;
            // Going through the setter here also refreshes the Yes/No flags, the analyte points
            // and the divisor for the newly chosen set.
            if ((SampleSetListForGrid.Count > 0 && SelectedSampleSetForGrid == null) || isSampleSetForGridChange)
                SelectedSampleSetForGrid = this._sampleSetListForGrid.FirstOrDefault();

            foreach (var item in PlateAssignmentGroups.Where(g => g.SampleUse == SampleUseEnum.Standard))
                item.SampleSetStandardSelected = item.AssaySet == Convert.ToInt64(this._selectedSampleSetForGrid) ? "Yes" : "No";
        }

        /// <summary>
        /// Selecting a group row selects exactly the wells of that group on the plate.
        /// </summary>
        private void PlateAssignmentGroups_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
            {
                UnSelectAllWells();
                foreach (var well in (sender as IEnumerable<WellGroupViewModel>).ElementAt(e.CollectionIndex).Wells)
                {
                    well.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Renaming a group pushes a full snapshot first. Code that names groups programmatically
        /// sets UndoRedoHistoryPause for this reason.
        /// </summary>
        private void PlateAssignmentGroups_ItemPropertyChanging(object sender, ItemPropertyChangingEventArgs e)
        {
            Trace.WriteLine("PlateAssignmentGroups_ItemPropertyChanging - " + e.PropertyName);
            if (e.PropertyName == "GroupSampleName")
            {
                var t = GetCurrentHistoryState();
                var z = Tuple.Create<string, object>(RunName, t);
                UndoStackPush(z, doCommand: true);
            }
        }

        /// <summary>
        /// Turns PropertyChanging events into undo entries. Besides property names, the cases list
        /// methods that call NotifyOnPropertyChanging() themselves; these store a full snapshot
        /// tagged with the name. ReplicateCount and HorizontalAutoReplicate store only [name, old
        /// value] as strings, which HistoryAction parses back.
        /// </summary>
        private void WellAssignmentsViewModel_PropertyChanging(object sender, PropertyChangingEventArgs e)
        {
            Trace.WriteLine("WellAssignmentsViewModel_PropertyChanging - " + e.PropertyName);
            Tuple<string, object> t = null;
            var toUse = new string[] { "", "" };
            switch (e.PropertyName)
            {
                case "DeleteEditableDataGridCells":
                case "PasteEditableDataGridCells":
                case "PasteWellAssignment":
                case "EditableDataGridCellEditEnding":
                case "SelectedSampleSet":
                case "SelectedSampleSetForGrid":
                case "StandardsDivisorDirectionIsChecked":
                    var wahm = GetCurrentHistoryState();
                    wahm.ChangePropertyName = e.PropertyName;
                    t = Tuple.Create<string, object>(RunName, wahm);
                    UndoStackPush(t, doCommand: true);
                    break;
                case "ReplicateCount":
                    toUse[0] = "ReplicateCount";
                    // The event fires before the field changes, so this is the value to restore on
                    // undo; null is stored as "".
                    toUse[1] = _replicateCount == null ? "" : _replicateCount.ToString();
                    t = Tuple.Create<string, object>(RunName, toUse);
                    UndoStackPush(t, doCommand: true);
                    break;
                case "HorizontalAutoReplicate":
                    toUse[0] = "HorizontalAutoReplicate";
                    toUse[1] = this._horizontalAutoReplicate.ToString();
                    t = Tuple.Create<string, object>(RunName, toUse);
                    UndoStackPush(t, doCommand: true);
                    break;
            }
        }

        /// <summary>
        /// Full state for undo: every well on every plate and every group, plus the divisor,
        /// direction and assay set selections.
        /// </summary>
        private WellAssignmentsHistoryModel GetCurrentHistoryState()
        {
            var wells = Plates.SelectMany(sp => sp.WellRow).SelectMany(wr => wr.Wells).ToList();
            var wellGroups = PlateAssignmentGroups.ToList();
            var wahm = new WellAssignmentsHistoryModel(wells: wells, wellGroup: wellGroups) { StandardsDivisor = StandardsDivisor, StandardsDivisorDirectionIsChecked = StandardsDivisorDirectionIsChecked, MaxAssaySet = SampleSetList.Where(s => s != "New").Count(), SelectedAssaySet = SelectedSampleSet, SelectedAssaySetForGrid = SelectedSampleSetForGrid };
            return wahm;
        }

        #region Background Dialogs

        /// <summary>
        /// Focuses the replicate count box once the dialog message has been set.
        /// </summary>
        private async Task GetReplicateCountDialog()
        {
            await MessageStore.Instance.SetDialogMessage("Please Enter A Well Replicate Count Value", "Missing Input", MessageType.Error);
            this.IsReplicateCountFocused = true;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns the standard at the top of the dilution series for the grid's assay set, the one
        /// PerformStandardsDivision divides from. Checked direction sorts ascending, so Last is the
        /// highest group number; unchecked gives the lowest. With no standards, a new empty group
        /// is returned, which matches no real row.
        /// </summary>
        private WellGroupViewModel GetEditableStandard()
        {
            IEnumerable<WellGroupViewModel> standards;
            WellGroupViewModel t = new WellGroupViewModel();
            if (StandardsDivisorDirectionIsChecked)
                standards = this.PlateAssignmentGroups.Where(pag => pag.SampleUse == SampleUseEnum.Standard && pag.AssaySet == Convert.ToInt32(SelectedSampleSetForGrid)).OrderBy(gn => gn.GroupNumber);
            else
                standards = this.PlateAssignmentGroups.Where(pag => pag.SampleUse == SampleUseEnum.Standard && pag.AssaySet == Convert.ToInt32(SelectedSampleSetForGrid)).OrderByDescending(gn => gn.GroupNumber);
            if (standards.Count() > 0)
            {
                t = standards.Last();
            }
            return t;
        }

        /// <summary>
        /// Next free replicate group number for this use in the current assay set. It is one above
        /// the highest number on unselected wells, or 1 if there are none. Selected wells are
        /// excluded so that reassigning them can reuse their numbers. Unselected standards holding
        /// 1, 2 and 3 give 4.
        /// </summary>
        private int GetReplicateGroupValueToUse(SampleUseEnum wellType)
        {
            var possibleReplicateGroups = Plates.SelectMany(sp => sp.WellRow)
                .SelectMany(wr => wr.Wells).Where(w => w.ReplicateGroupValue != null && w.SampleUse == wellType && w.IsSelected == false && w.AssaySet == Convert.ToInt32(SelectedSampleSet)).Select(w => w.ReplicateGroupValue);
            var replicateGroupValueToUse = 0;
            if (possibleReplicateGroups.Any())
            {
                replicateGroupValueToUse = possibleReplicateGroups.Max().Value;
                replicateGroupValueToUse++;
            }
            else
                replicateGroupValueToUse = 1;

            return replicateGroupValueToUse;
        }

        #endregion

        /// <summary>
        /// Applies a stored state and returns the current state, captured beforehand, as the
        /// inverse entry paired with RunName. Two shapes are handled: a WellAssignmentsHistoryModel
        /// and a [name, value] string array. Any exception makes it return null.
        /// </summary>
        public override object HistoryAction(object state)
        {
            try
            {
                UnSelectAllWells();
                object returnState = null;
                UndoRedoHistoryPause = true;
                if (state.GetType() == typeof(WellAssignmentsHistoryModel))
                {
                    var historyState = GetCurrentHistoryState();
                    var tempState = state as WellAssignmentsHistoryModel;
                    // An entry without wells restores only group values: dilution factors for
                    // Unknown groups and changed concentrations for Standard and Control groups.
                    // Groups are matched on use and group number alone.
                    if (tempState.Wells.Count == 0)
                    {
                        foreach (var wgItem in tempState.WellGroups)
                        {
                            var wellGroup = PlateAssignmentGroups.FirstOrDefault(pag => $"{pag.SampleUse}{pag.GroupNumber}" == $"{wgItem.SampleUse}{wgItem.GroupNumber}");
                            if (wellGroup != null)
                            {
                                if (wellGroup.SampleUse == SampleUseEnum.Unknown)
                                    wellGroup.DilutionFactor = wgItem.DilutionFactor;
                                else if (wellGroup.SampleUse == SampleUseEnum.Standard || wellGroup.SampleUse == SampleUseEnum.Control)
                                {
                                    foreach (var expC in wgItem.ExpectedConcentration)
                                    {
                                        if (wellGroup.ExpectedConcentration.ContainsKey(expC.Key))
                                        {
                                            var t = wellGroup.ExpectedConcentration[expC.Key];
                                            var u = expC.Value;
                                            if (t != u)
                                            {
                                                wellGroup.ExpectedConcentration[expC.Key] = expC.Value;
                                                wellGroup.SetPropertyValue(expC.Key, expC.Value);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }                    
                    else
                    {
                        var wellObj = tempState.Wells;
                        if (wellObj.Count > 0)
                        {
                            // Otherwise each stored well is written back onto the live well with
                            // the same plate id and name, then regrouped. Its group's name,
                            // dilution factor, assay set and concentrations are restored from the
                            // snapshot group with the same use, number and set.
                            var wellsToUpdate = Plates.SelectMany(sp => sp.WellRow).SelectMany(wr => wr.Wells).Where(aw => wellObj.Exists(a => a.PlateId == aw.PlateId && a.Name == aw.Name));
                            var wellGroupsChanging = new List<WellGroupViewModel>();
                            foreach (var well in wellObj)
                            {
                                WellViewModel wellToUpdate = wellsToUpdate.FirstOrDefault(aw => aw.PlateId == well.PlateId && aw.Name == well.Name);
                                if (wellToUpdate != null)
                                {
                                    wellToUpdate.Concentration = well.Concentration;
                                    wellToUpdate.DilutionFactor = well.DilutionFactor;
                                    wellToUpdate.SampleName = well.SampleName;
                                    wellToUpdate.SampleUse = well.SampleUse;
                                    wellToUpdate.ReplicateGroupValue = well.ReplicateGroupValue;
                                    if (wellToUpdate.AssaySet != well.AssaySet)
                                        _updateAssaySetChanges = true;
                                    wellToUpdate.AssaySet = well.AssaySet;
                                    this.WellToWellGroupHandler(wellToUpdate.SampleUse, wellToUpdate);
                                    UndoRedoHistoryPause = true;
                                    var group = PlateAssignmentGroups.FirstOrDefault(pag => $"{pag.SampleUse}{pag.GroupNumber}{pag.AssaySet}" == $"{wellToUpdate.SampleUse}{wellToUpdate.ReplicateGroupValue}{wellToUpdate.AssaySet}");
                                    var gToUpdate = tempState.WellGroups.FirstOrDefault(hag => $"{hag.SampleUse}{hag.GroupNumber}{hag.AssaySet}" == $"{wellToUpdate.SampleUse}{wellToUpdate.ReplicateGroupValue}{wellToUpdate.AssaySet}");
                                    if (group != null && gToUpdate != null)
                                    {
                                        group.GroupSampleName = gToUpdate.GroupSampleName;
                                        group.DilutionFactor = gToUpdate.DilutionFactor;
                                        group.AssaySet = gToUpdate.AssaySet;
                                        // Restored groups may be newly created by the regrouping
                                        // above, so the analyte columns are added before any
                                        // values are written.
                                        Analytes.ForEach(a => group.AddProperty<double?, WellGroupViewModel>($"_{a.BeadRegionId}", a.AnalyteName));
                                        if (group.SampleUse == SampleUseEnum.Standard || group.SampleUse == SampleUseEnum.Control)
                                        {
                                            if (group.ExpectedConcentration.Count == 0)
                                                Analytes.ForEach(a => group.ExpectedConcentration.Add($"_{a.BeadRegionId}", null));
                                            foreach (var expC in group.ExpectedConcentration)
                                            {
                                                group.ExpectedConcentration[expC.Key] = gToUpdate.ExpectedConcentration[expC.Key];
                                                group.SetPropertyValue(expC.Key, group.ExpectedConcentration[expC.Key]);
                                            }
                                        }
                                        wellGroupsChanging.Add(group);
                                    }
                                }
                            }
                        }
                    }

                    // The divisor and direction are restored after the wells so that any division
                    // uses the restored values.
                    var tempHDC = tempState.StandardsDivisorDirectionIsChecked;
                    this.StandardsDivisorDirectionIsChecked = tempHDC;
                    var tempSDV = tempState.StandardsDivisor;
                    this.StandardsDivisor = tempSDV;
                    var tempCollectedAS = SampleSetList.Where(s => s != "New").Count();
                    // The numbered set list is rebuilt only for paste entries whose count differs.
                    // The inverse entry is tagged the same way so that redo can grow the list
                    // again.
                    if (tempState.ChangePropertyName == "PasteWellAssignment" && tempCollectedAS != tempState.MaxAssaySet)
                    {
                        SampleSetList = Enumerable.Range(1, tempState.MaxAssaySet).Select(i => i.ToString()).ToObservableCollection();                        
                        if (this._sampleSetList.Count < _MAX_ASSAYSET)
                            SampleSetList.Add("New");
                        historyState.ChangePropertyName = "PasteWellAssignment";
                    }
                    SelectedSampleSetForGrid = tempState.SelectedAssaySetForGrid;
                    // Paused again because the SelectedSampleSetForGrid setter sets
                    // UndoRedoHistoryPause to false when the value changes.
                    UndoRedoHistoryPause = true;
                    SelectedSampleSet = tempState.SelectedAssaySet;

                    returnState = historyState;
                }
                else if (state.GetType() == typeof(String[]))
                {
                    // For example, ["ReplicateCount","3"] while the count is 4 sets it to 3 and
                    // returns ["ReplicateCount","4"]; an empty value restores null.
                    var t = state as string[];
                    var localToUse = new string[] { t[0], "" };
                    switch (t[0])
                    {
                        case "ReplicateCount":
                            localToUse[1] = _replicateCount == null ? "" : _replicateCount.ToString();
                            ReplicateCount = string.IsNullOrEmpty(t[1]) ? null : (double?)Convert.ToDouble(t[1]);
                            break;
                        case "StandardsDivisor":
                            localToUse[1] = _standardsDivisor == null ? "" : _standardsDivisor.ToString();
                            StandardsDivisor = string.IsNullOrEmpty(t[1]) ? null : (double?)Convert.ToDouble(t[1]);
                            break;
                        case "HorizontalAutoReplicate":
                            localToUse[1] = this._horizontalAutoReplicate.ToString();
                            HorizontalAutoReplicate = Convert.ToBoolean(t[1]);
                            break;
                    }
                    returnState = localToUse;
                }
                else
                {
                    returnState = null;
                }

                UndoRedoHistoryPause = false;
                return Tuple.Create(RunName, returnState);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A well count of exactly 96 builds 96-well plates; any other value builds 384-well
        /// plates. Plate ids start at 1, so (2, 384) gives plates 1 and 2. The starting zoom is
        /// chosen per plate size.
        /// </summary>
        public void Initialize(int plateCount = 1, int wellCount = 96)
        {
            var plates = new List<PlateViewModelBase>();

            if (wellCount == 96)
            {
                for (int i = 0; i < plateCount; i++)
                {
                    plates.Add(new Plate96WellViewModel(plateId: (i + 1)));
                }

                PlateZoomValue = 0.8;
            }
            else
            {
                for (int i = 0; i < plateCount; i++)
                {
                    plates.Add(new Plate384WellViewModel(plateId: (i + 1)));
                }

                PlateZoomValue = 0.4;
            }

            Plates = new FullyObservableCollection<PlateViewModelBase>(plates);
        }

        /// <summary>
        /// Builds the initial grid rows on a pool thread. Each group gets one dynamic column per
        /// analyte, named by analyte name and keyed "_&lt;bead id&gt;". Standard, Control and
        /// Unknown groups take the value and dilution factor of the analyte point with the same
        /// group number, use and set, rounded to two decimals. Other groups are cleared and
        /// numbered 0.
        /// </summary>
        private async Task InitializesAnalyteExpectedConcentrationsAsync()
        {
            this.EditableDataGrid = await Task.Run(() =>
            {
                var editableDataGrid = new ObservableCollection<object>();

                foreach (var assignmentGroup in PlateAssignmentGroups)
                {
                    var wellGroupModel = assignmentGroup;

                    foreach (var item in Analytes)
                    {
                        var propertyKey = $"_{item.BeadRegionId}";
                        var propDisplayName = item.AnalyteName;
                        wellGroupModel.AddProperty<double?, WellGroupViewModel>(propertyKey, propDisplayName);

                        if (wellGroupModel.SampleUse == SampleUseEnum.Standard || wellGroupModel.SampleUse == SampleUseEnum.Control || wellGroupModel.SampleUse == SampleUseEnum.Unknown)
                        {
                            var t = item.Points.FirstOrDefault(ap => ap.GroupNumber == wellGroupModel.GroupNumber && ap.SampleUse == wellGroupModel.SampleUse && ap.AssaySet == wellGroupModel.AssaySet);
                            if (t != null)
                            {
                                var u = t.ExpectedConcentration;
                                if (u == null)
                                    wellGroupModel.SetPropertyValue(propertyKey, t.ExpectedConcentration);
                                else
                                    wellGroupModel.SetPropertyValue<double?>(propertyKey, Math.Round(t.ExpectedConcentration.Value, 2));

                                wellGroupModel.DilutionFactor = t.DilutionFactor;
                            }
                        }
                        else
                        {
                            wellGroupModel.SetPropertyValue<double?>(propertyKey, null);
                            wellGroupModel.DilutionFactor = null;

                            wellGroupModel.GroupNumber = 0;
                            wellGroupModel.GroupSampleName = assignmentGroup.GroupSampleName;
                        }

                        // The dictionary is seeded only where the key is missing, so values
                        // already in ExpectedConcentration take precedence over the property value
                        // here.
                        if (!wellGroupModel.ExpectedConcentration.ContainsKey(propertyKey))
                        {
                            wellGroupModel.ExpectedConcentration.Add(propertyKey, wellGroupModel.GetPropertyValue<double?>(propertyKey));
                        }
                    }

                    editableDataGrid.Add(wellGroupModel);
                }

                return editableDataGrid;
            });
        }

        /// <summary>
        /// One column descriptor per analyte, with a null name shown as empty text. The property
        /// setter then sorts them by DisplayIndex.
        /// </summary>
        private void InitializeAnalyteOrderCollection()
        {
            var t = new List<AnalyteDetailModel>();
            foreach (var item in this.Analytes)
            {
                var temp = item.AnalyteName;
                if (item.AnalyteName == null)
                    temp = string.Empty;
                t.Add(new AnalyteDetailModel() { Name = temp, BeadID = item.BeadRegionId, DisplayIndex = item.DisplayIndex, IsVisible = item.Included });
            }
            AnalytesOrderCollection = new ObservableCollection<AnalyteDetailModel>(t);
        }

        /// <summary>
        /// Accepts a grid selection only if it is a rectangle. The selected rows must be a run of
        /// consecutive groups in SampleUse/GroupNumber order: with rows [S1,S2,S3,U1], picking
        /// S2,S3 passes but S1,S3 fails. Every row must also hold the same columns, starting at the
        /// leftmost selected column and as wide as the narrowest row.
        /// </summary>
        private bool IsSelectionContiguous(Dictionary<WellGroupViewModel, List<string>> selection)
        {
            var mainCondition = true;
            var finalTest = true;
            try
            {
                if (selection.Count > 1)
                {
                    var firstSelect = selection.OrderBy(s => s.Key.SampleUse).ThenBy(s => s.Key.GroupNumber).First().Key;
                    var firstSelectRowCount = selection.Count();

                    var allWellGroups = PlateAssignmentGroups.OrderBy(pag => pag.SampleUse).ThenBy(pag => pag.GroupNumber).ToList();
                    var firstSelectRow = allWellGroups.IndexOf(firstSelect);
                    var firstElements = allWellGroups.GetRange(firstSelectRow, firstSelectRowCount).OrderBy(s => s.SampleUse).ThenBy(s => s.GroupNumber);
                    mainCondition = selection.Select(s => s.Key).OrderBy(s => s.SampleUse).ThenBy(s => s.GroupNumber).SequenceEqual(firstElements);
                }

                if (mainCondition)
                {
                    var selectRows = selection.Select(c => c.Value);

                    // Width is the size of the smallest row list, so a 2-column row beside a
                    // 3-column row produces an expected set that the wider row fails.
                    var firstSelectCount = selectRows.OrderBy(x => x.Count()).FirstOrDefault().Count();
                    var firstSelectCol = Int32.MaxValue;
                    var dilFactInFirstSelect = false;
                    foreach (var selectRow in selectRows)
                    {
                        foreach (var col in selectRow)
                        {
                            if(col== "DilutionFactor")
                            {
                                // DilutionFactor is treated as position 0, so the expected set is
                                // DilutionFactor plus the first (width - 1) analytes.
                                firstSelectCol = 0;
                                dilFactInFirstSelect = true;
                            }
                            else
                            {
                                var analyte = AnalytesOrderCollection.FirstOrDefault(aoc => aoc.ToString() == col);
                                var kal = AnalytesOrderCollection.IndexOf(analyte);
                                if (kal < firstSelectCol)
                                    firstSelectCol = kal;
                            }
                            if (firstSelectCol == 0)
                                break;
                        }
                        if (firstSelectCol == 0)
                            break;
                    }

                    var firstElementsInRest = new List<string>();
                    if (dilFactInFirstSelect)
                    {
                        firstElementsInRest.Add("DilutionFactor");
                        firstElementsInRest.AddRange(AnalytesOrderCollection.Select(a => a.ToString().ToString()).ToList().GetRange(firstSelectCol, firstSelectCount - 1));
                    }
                    else
                    {
                        // For analytes [A,B,C] and rows {B,C},{B,C}, the start is 1 and the width
                        // 2, so the expected set is [B,C] and both rows pass.
                        firstElementsInRest = AnalytesOrderCollection.Select(a => a.ToString().ToString()).ToList().GetRange(firstSelectCol, firstSelectCount);
                    }

                    foreach (var selectRow in selectRows)
                    {
                        var areSame = selectRow.Except(firstElementsInRest);
                        var areSame1 = firstElementsInRest.Except(selectRow);

                        if (areSame.Any() || areSame1.Any())
                        {
                            finalTest = false;
                            break;
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // Any exception inside, such as a range running past the end of a list, is
                // reported and logged, and the selection counts as not contiguous.
                MessageStore.Instance.SetCurrentMessage(
                    message: $"Copy Error: {e}",
                    caption: "",
                    messageType: MessageType.Notification,
                    true,
                    5000
                );
                Core.Logging.Logger.LogError("Well Assignments Copy Error", ex: e);
                return false;
            }

            return (mainCondition && finalTest);
        }

        /// <summary>
        /// Derives each standard after the first from the one before it: previous value divided by
        /// StandardsDivisor, rounded to two decimals. With divisor 3 and a top of 100, the series
        /// is 33.33, 11.11, 3.7, each step using the rounded value. A null value stays null down
        /// the series. Nothing happens without a divisor or a chosen grid set.
        /// </summary>
        private void PerformStandardsDivision(List<string> analytesToUpdate = null, bool bubbleAnalyteMaxValue = false)
        {
            IEnumerable<WellGroupViewModel> standards;

            if (StandardsDivisor == null)
                return;
            if (SelectedSampleSetForGrid == null)
                return;
            standards = this.PlateAssignmentGroups.Where(pag => pag.SampleUse == SampleUseEnum.Standard && pag.AssaySet == Convert.ToInt32(SelectedSampleSetForGrid));

            // Without an explicit list, every analyte key of the first standard is divided.
            if (analytesToUpdate == null)
            {
                var standard = standards.FirstOrDefault();
                if (standard != null)
                    analytesToUpdate = standard.ExpectedConcentration.Keys.ToList();
            }

            // The checked direction starts from the highest group number, matching
            // GetEditableStandard's choice of top standard.
            if (StandardsDivisorDirectionIsChecked)
                standards = standards.OrderByDescending(pag => pag.GroupNumber);
            else
                standards = standards.OrderBy(pag => pag.GroupNumber);

            // Optionally places each analyte's largest value in the top standard before dividing.
            if (bubbleAnalyteMaxValue)
            {
                var analyteMaxes = GetMaxExpectedConcentrationsOfEachAnalyte(standards, analytesToUpdate);
                var firstStandard = standards.FirstOrDefault();
                if (firstStandard != null)
                    foreach (var analyteMax in analyteMaxes)
                    {
                        var key = analyteMax.Key;
                        var value = analyteMax.Value;
                        firstStandard.ExpectedConcentration[key] = value;
                        firstStandard.SetPropertyValue(key, value);
                    }
            }

            for (int expValIndex = 1; expValIndex < standards.Count(); expValIndex++)
            {
                foreach (var key in analytesToUpdate)
                {
                    var divisorResult = standards.ElementAt(expValIndex - 1).ExpectedConcentration[key] / StandardsDivisor;
                    if (divisorResult != null)
                    {
                        var roundedDivisionResult = Math.Round(divisorResult.Value, 2);

                        standards.ElementAt(expValIndex).ExpectedConcentration[key] = roundedDivisionResult;
                        standards.ElementAt(expValIndex).SetPropertyValue(key, roundedDivisionResult);
                    }
                    else
                    {
                        standards.ElementAt(expValIndex).ExpectedConcentration[key] = null;
                        standards.ElementAt(expValIndex).SetPropertyValue<double?>(key, null);
                    }
                }
            }
        }

        /// <summary>
        /// Per analyte key, the largest value found across the given standards; the first value
        /// seen starts the comparison.
        /// </summary>
        private Dictionary<string, double?> GetMaxExpectedConcentrationsOfEachAnalyte(IEnumerable<WellGroupViewModel> standards, List<string> analytesToUpdate)
        {
            Dictionary<string, double?> analyteMaxes = new Dictionary<string, double?>();
            foreach (var wg in standards)
            {
                foreach (var key in analytesToUpdate)
                {
                    var temp = wg.ExpectedConcentration[key];
                    if (!analyteMaxes.ContainsKey(key))
                    {
                        analyteMaxes.Add(key, temp);
                    }
                    else
                    {
                        if (temp > analyteMaxes[key])
                            analyteMaxes[key] = temp;
                    }
                }
            }
            return analyteMaxes;
        }

        /// <summary>
        /// Counts how many new replicate group numbers an assignment would use. The counter starts
        /// full, so the first well opens a group. For ReplicateCount 2 and four wells starting at
        /// 5, groups 6 and 7 are opened and 2 is returned. Callers check that ReplicateCount is not
        /// null first.
        /// </summary>
        private int PreviewWellGroups(out int startingValue, SampleUseEnum wellType, IEnumerable<WellViewModel> selectedWells = null)
        {
            int replicateGroupValueToUse = GetReplicateGroupValueToUse(wellType);

            startingValue = replicateGroupValueToUse;

            int rollingReplicateCount;
            if (!HorizontalAutoReplicate)
            {
                var vSelectedWells = selectedWells.OrderBy(sw => sw.IndexColumn);
                selectedWells = vSelectedWells;
            }
            rollingReplicateCount = (int)ReplicateCount.Value;
            foreach (var well in selectedWells)
            {
                if (ReplicateCount == rollingReplicateCount)
                {
                    rollingReplicateCount = 0;
                    replicateGroupValueToUse++;
                }
                rollingReplicateCount++;
            }

            return (replicateGroupValueToUse - startingValue);
        }

        /// <summary>
        /// Stores a copy broadcast by any view model. Payloads of another shape are ignored.
        /// </summary>
        private void ServingCopiedWells(object sender)
        {
            var setOfLists = sender as Tuple<List<WellGroupViewModel>, List<WellViewModel>,Dictionary<string,string>>;
            if (setOfLists != null)
            {
                CopiedWellGroups = setOfLists.Item1;
                CopiedWells = setOfLists.Item2;
                CopiedAnalyteDefinition = setOfLists.Item3;
            }
        }

        /// <summary>
        /// Synchronous form of the initial fill, limited to the given groups: it adds the analyte
        /// columns and loads values from the analyte points. It does not rebuild EditableDataGrid.
        /// </summary>
        private void SetAnalyteExpectedConcentrations(IEnumerable<WellGroupViewModel> wellsGroupChanging = null)
        {
            foreach (var assignmentGroup in wellsGroupChanging)
            {
                var wellGroupModel = assignmentGroup;

                foreach (var item in Analytes)
                {
                    var propertyKey = $"_{item.BeadRegionId}";
                    var propDisplayName = item.AnalyteName;
                    wellGroupModel.AddProperty<double?, WellGroupViewModel>(propertyKey, propDisplayName);

                    if (wellGroupModel.SampleUse == SampleUseEnum.Standard || wellGroupModel.SampleUse == SampleUseEnum.Control || wellGroupModel.SampleUse == SampleUseEnum.Unknown)
                    {
                        var t = item.Points.FirstOrDefault(ap => ap.GroupNumber == wellGroupModel.GroupNumber && ap.SampleUse == wellGroupModel.SampleUse && ap.AssaySet == wellGroupModel.AssaySet);
                        if (t != null)
                        {
                            var u = t.ExpectedConcentration;
                            if (u == null)
                                wellGroupModel.SetPropertyValue(propertyKey, t.ExpectedConcentration);
                            else
                                wellGroupModel.SetPropertyValue<double?>(propertyKey, Math.Round(t.ExpectedConcentration.Value, 2));

                            wellGroupModel.DilutionFactor = t.DilutionFactor;
                        }
                    }
                    else
                    {
                        wellGroupModel.SetPropertyValue<double?>(propertyKey, null);
                        wellGroupModel.DilutionFactor = null;

                        wellGroupModel.GroupNumber = 0;
                        wellGroupModel.GroupSampleName = assignmentGroup.GroupSampleName;
                    }

                    if (!wellGroupModel.ExpectedConcentration.ContainsKey(propertyKey))
                    {
                        wellGroupModel.ExpectedConcentration.Add(propertyKey, wellGroupModel.GetPropertyValue<double?>(propertyKey));
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the grid rows in PlateAssignmentGroups order on a pool thread. Changing groups
        /// refresh their dynamic columns from their own ExpectedConcentration. With division on and
        /// a Standard first among the changes, the top standard is filled if needed before
        /// dividing. Assigning the result also clears the grid cell selection.
        /// </summary>
        private async Task SetAnalyteExpectedConcentrationsAsync(IEnumerable<WellGroupViewModel> wellsGroupChanging)
        {
            var editableDataGrid = await Task.Run(() =>
            {
                var editableDataGrid = new ObservableCollection<object>();
                foreach (var assignmentGroup in PlateAssignmentGroups)
                {
                    if (wellsGroupChanging.Contains(assignmentGroup))
                    {
                        var wellGroupModel = assignmentGroup;

                        foreach (var item in Analytes)
                        {
                            var propertyKey = $"_{item.BeadRegionId}";
                            var propDisplayName = item.AnalyteName;
                            wellGroupModel.AddProperty<double?, WellGroupViewModel>(propertyKey, propDisplayName);

                            double? temp = null;
                            if (wellGroupModel.ExpectedConcentration.ContainsKey(propertyKey))
                            {
                                temp = wellGroupModel.ExpectedConcentration[propertyKey];
                            }

                            if (temp == null)
                                wellGroupModel.SetPropertyValue(propertyKey, temp);
                            else
                                wellGroupModel.SetPropertyValue<double?>(propertyKey, Math.Round(temp.Value, 2));

                            if (!wellGroupModel.ExpectedConcentration.ContainsKey(propertyKey))
                            {
                                wellGroupModel.ExpectedConcentration.Add(propertyKey, wellGroupModel.GetPropertyValue<double?>(propertyKey));
                            }
                        }
                    }
                    editableDataGrid.Add(assignmentGroup);
                }

                if (StandardsDivisor != null)
                {
                    var assGroup = wellsGroupChanging.FirstOrDefault();
                    if (assGroup != null && assGroup.SampleUse == SampleUseEnum.Standard)
                        ShiftTopStandardToLargestGroupNumber();
                    PerformStandardsDivision();
                }
                return editableDataGrid;
            });
            EditableDataGrid = editableDataGrid;
        }

        /// <summary>
        /// Loads the saved assignments from the first analyte's points into the wells and builds
        /// the groups from them. A well with no point keeps its state. Unassigned wells get
        /// AssaySet -1. The set lists are rebuilt: sets {1,3} give "1","2","3","New" for new
        /// assignments and "1","3" for the grid.
        /// </summary>
        private void SetIncomingWellRunData(RunModel run = null)
        {
            var assaySets = new List<int>();
            if (this.Analytes != null)
            {
                var aList = Analytes.ToList();
                var points = aList.FirstOrDefault().Points;
                foreach (var plate in Plates)
                {
                    foreach (var well in plate.WellRow.Select(p => p.Wells).SelectMany(w => w))
                    {
                        var wPoint = points.FirstOrDefault(ap => ap.WellName == well.Name && ap.PlateId == well.PlateId.ToString());
                        if (wPoint != null)
                        {
                            well.SampleName = wPoint.SampleName;
                            well.SampleUse = wPoint.SampleUse;
                            well.DilutionFactor = wPoint.DilutionFactor;
                            if (well.SampleUse == SampleUseEnum.None)
                            {
                                well.ReplicateGroupValue = null;
                                well.SampleName = null;
                                well.SampleUse = SampleUseEnum.None;
                                well.DilutionFactor = null;
                                well.AssaySet = -1;
                            }
                            else
                            {
                                well.ReplicateGroupValue = wPoint.GroupNumber;
                                well.SampleName = wPoint.SampleName;
                                well.SampleUse = wPoint.SampleUse;
                                well.DilutionFactor = wPoint.DilutionFactor;
                                well.AssaySet = wPoint.AssaySet;
                            }
                            // A well with imported measurement data is flagged whether or not it
                            // is assigned.
                            if (wPoint.NetMfi != null)
                                well.ContainsImportData = true;
                            var group = this.PlateAssignmentGroups.FirstOrDefault(pag => pag.SampleUse == well.SampleUse && pag.GroupNumber == well.ReplicateGroupValue && pag.AssaySet == well.AssaySet);
                            if (group != null)
                            {
                                group.Wells.Add(well);
                                group.AssaySet = well.AssaySet;
                                assaySets.Add(well.AssaySet);
                                // At load time, set 1 is treated as the grid's selected set,
                                // matching the "1" default of SelectedSampleSetForGrid.
                                if (group.SampleUse == SampleUseEnum.Standard)
                                    group.SampleSetStandardSelected = group.AssaySet == 1 ? "Yes" : "No";
                            }
                            else
                            {
                                var sn = well.SampleName;
                                if (well.SampleUse != SampleUseEnum.None)
                                {
                                    var t = new WellGroupViewModel()
                                    {
                                        DilutionFactor = well.DilutionFactor.GetValueOrDefault(),
                                        GroupNumber = well.ReplicateGroupValue.GetValueOrDefault(),
                                        SampleUse = well.SampleUse,
                                        GroupSampleName = sn,
                                        AssaySet = well.AssaySet
                                    };
                                    assaySets.Add(well.AssaySet);
                                    t.Wells.Add(well);
                                    if (t.SampleUse == SampleUseEnum.Standard)
                                        t.SampleSetStandardSelected = t.AssaySet == 1 ? "Yes" : "No";
                                    this.PlateAssignmentGroups.Add(t);
                                }
                            }
                        }
                    }
                }
            }

            this.SampleSetList.Clear();
            this.SampleSetListForGrid.Clear();
            this.AssaySetsForLegend.Clear();
            assaySets = assaySets.OrderBy(x => x).ToList().Distinct().ToList();
            // With no assigned wells, the list still starts with "1".
            Enumerable.Range(1, (assaySets.Count > 0) ? assaySets.Last() : 1).ToList().ForEach(n => { this.SampleSetList.Add(n.ToString()); });
            if (this.SampleSetList.Count < _MAX_ASSAYSET)
                this.SampleSetList.Add("New");
            assaySets.ForEach(i => { this.SampleSetListForGrid.Add(i.ToString()); this.AssaySetsForLegend.Add(new AssaySetLegend() { asNumber = i }); });
            if(this.SampleSetListForGrid.Count==0)
                this._selectedSampleSetForGrid = null;
        }

        /// <summary>
        /// Assigns the given use to the wells, first pushing their prior state onto the undo stack.
        /// Background wells all join group 0. Cleared wells lose their group and set. The other
        /// uses give runs of ReplicateCount wells one number: a count of 3 over six wells starting
        /// at 4 gives 4,4,4,5,5,5. The selection is cleared afterwards.
        /// </summary>
        private void SetWell(SampleUseEnum wellType, IEnumerable<WellViewModel> selectedWells = null)
        {
            UndoStackPushSelectedWells(selectedWells);
            int replicateGroupValueToUse = GetReplicateGroupValueToUse(wellType);

            int rollingReplicateCount;
            if (!HorizontalAutoReplicate)
            {
                var vSelectedWells = selectedWells.OrderBy(sw => sw.PlateId).ThenBy(sw => sw.IndexColumn);
                selectedWells = vSelectedWells;
            }
            rollingReplicateCount = 1;
            foreach (var well in selectedWells)
            {
                // Clearing when there are no groups returns at once, leaving the wells selected.
                if (PlateAssignmentGroups.Count == 0 && wellType == SampleUseEnum.None)
                    return;

                well.SampleUse = wellType;

                if (wellType == SampleUseEnum.Blank)
                {
                    well.ReplicateGroupValue = 0;
                    well.AssaySet = Convert.ToInt32(SelectedSampleSet);
                }
                else if (wellType == SampleUseEnum.None)
                {
                    well.ReplicateGroupValue = null;
                    well.AssaySet = -1;
                }
                else
                {
                    well.ReplicateGroupValue = replicateGroupValueToUse;
                    if (ReplicateCount == rollingReplicateCount)
                    {
                        rollingReplicateCount = 0;
                        replicateGroupValueToUse++;
                    }
                    well.AssaySet = Convert.ToInt32(SelectedSampleSet);
                    rollingReplicateCount++;
                }

                // Paused because regrouping can add or remove groups, which raises change events
                // on the collection.
                UndoRedoHistoryPause = true;
                var t = WellToWellGroupHandler(wellType, well);
                UndoRedoHistoryPause = false;
            }
            UnSelectAllWells();
        }

        /// <summary>
        /// If the first standard in division order across all sets has only empty values, it takes
        /// a copy of the values of the first standard whose first value is set. This gives the
        /// division a starting row. Callers reach it only after checking that a standard exists, as
        /// ElementAt(0) needs one.
        /// </summary>
        private void ShiftTopStandardToLargestGroupNumber()
        {
            var standards = this.PlateAssignmentGroups.Where(pag => pag.SampleUse == SampleUseEnum.Standard);

            if (StandardsDivisorDirectionIsChecked)
                standards = standards.OrderByDescending(pag => pag.GroupNumber);
            else
                standards = standards.OrderBy(pag => pag.GroupNumber);

            var firstStandard = standards.ElementAt(0);
            var expCons = firstStandard.ExpectedConcentration.Values.Distinct();
            var keys = firstStandard.ExpectedConcentration.Keys.ToList();
            if (expCons.Count() == 1)
            {
                var val = expCons.ElementAt(0);
                if (val == null)
                {
                    var firstANullStanard = standards.FirstOrDefault(s => s.ExpectedConcentration.Values.Distinct().ElementAt(0) != null);
                    if (firstANullStanard != null)
                    {
                        var t = new Dictionary<string, double?>();
                        foreach (var item in firstANullStanard.ExpectedConcentration)
                        {
                            // Copied into a new dictionary so that the two standards do not share
                            // one ExpectedConcentration instance.
                            t.Add(item.Key, item.Value);
                        }
                        firstStandard.ExpectedConcentration = t;

                        foreach (var item in keys)
                        {
                            firstStandard.SetPropertyValue(item, firstStandard.ExpectedConcentration[item]);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Syncs the column descriptors with the analytes by bead id, taking name, order and
        /// visibility, and renames each group's dynamic column. Reassigning a copy of the
        /// collection makes the setter sort it again by the updated DisplayIndex values.
        /// </summary>
        private void UpdateAnalyteOrderCollection()
        {
            foreach (var analyte in Analytes)
            {
                var editAnalyte = AnalytesOrderCollection.FirstOrDefault(aoc => aoc.BeadID == analyte.BeadRegionId);
                editAnalyte.BeadID = analyte.BeadRegionId;
                editAnalyte.Name = analyte.AnalyteName;
                editAnalyte.DisplayIndex = analyte.DisplayIndex;
                editAnalyte.IsVisible = analyte.Included;

                if (analyte.AnalyteName == null)
                    editAnalyte.Name = string.Empty;

                var beadRegionKey = $"_{editAnalyte.BeadID}";
                double? val = null;
                foreach (var wellGroup in PlateAssignmentGroups)
                {
                    wellGroup.SetPropertyDisplayName(beadRegionKey, editAnalyte.Name, val);
                }
            }

            NotifyOnPropertyChanged("AnalytesOrderCollection");
            var t = new List<AnalyteDetailModel>(AnalytesOrderCollection);
            AnalytesOrderCollection = new ObservableCollection<AnalyteDetailModel>(t);

            _changeInAnalytesDataGrid = false;
        }

        /// <summary>
        /// Writes the wells' use, assay set and group data into every analyte point for the same
        /// well and plate. Recalculation is flagged where the result can change. A use change
        /// involving Background marks background and curve work. One involving Standard, a pending
        /// assay set move, or a changed standard concentration marks curve work. Each analyte's
        /// curve and graph lists are then synced to the grid's sets.
        /// </summary>
        private void UpdateApplicationModels()
        {
            foreach (var well in Plates.Select(p => p.WellRow).SelectMany(wr => wr.Select(w => w.Wells)).SelectMany(w => w))
            {
                var assignmentGroup = PlateAssignmentGroups.FirstOrDefault(pag => pag.Wells.Contains(well));
                bool wasABackgroundWell = false;
                bool wasAnAssaySetWell = false;
                // Points are matched on well name and plate id.
                var analytePoint = Analytes.SelectMany(a => a.Points.Where(ap => ap.WellName == well.Name && ap.PlateId == well.PlateId.ToString())).FirstOrDefault();
                if (Analytes.Any(a => a.Points.Any(apoint => apoint.WellName == well.Name && apoint.PlateId == well.PlateId.ToString())))
                {
                    // The first matching point's old use, compared with the well's new one,
                    // decides the kind of recalculation for all analytes of this well.
                    if (analytePoint.SampleUse != well.SampleUse)
                    {
                        if (analytePoint.SampleUse == SampleUseEnum.Blank || well.SampleUse == SampleUseEnum.Blank)
                            wasABackgroundWell = true;
                        else if (analytePoint.SampleUse == SampleUseEnum.Standard || well.SampleUse == SampleUseEnum.Standard)
                            wasAnAssaySetWell = true;
                    }
                    foreach (var analyte in Analytes)
                    {
                        var beadDictKey = $"_{analyte.BeadRegionId}";
                        if (wasABackgroundWell)
                        {
                            analyte.NeedsBackgroundCalculation = true;
                            analyte.NeedsCurveAndLoqCalculation = true;
                        }
                        else if (wasAnAssaySetWell || _updateAssaySetChanges)
                        {
                            analyte.NeedsCurveAndLoqCalculation = true;
                        }

                        foreach (var aPoint in analyte.Points.Where(apoint => apoint.WellName == well.Name && apoint.PlateId == well.PlateId.ToString()))
                        {
                            aPoint.SampleUse = well.SampleUse;
                            aPoint.PlateId = well.PlateId.ToString();
                            aPoint.AssaySet = well.AssaySet;
                            // Name and group number come from the group the well now belongs to;
                            // unassigned points keep their old name.
                            if (aPoint.SampleUse != SampleUseEnum.None && assignmentGroup != null)
                            {
                                aPoint.SampleName = assignmentGroup.GroupSampleName;
                                aPoint.GroupNumber = assignmentGroup.GroupNumber;
                            }

                            if (aPoint.SampleUse == SampleUseEnum.Standard && assignmentGroup != null)
                            {
                                if (assignmentGroup.ExpectedConcentration.Count > 0)
                                {
                                    var aa = assignmentGroup.ExpectedConcentration[beadDictKey];
                                    var bb = aPoint.ExpectedConcentration;
                                    if (bb != aa)
                                    {
                                        aPoint.ExpectedConcentration = aa;
                                        analyte.NeedsCurveAndLoqCalculation = true;
                                    }
                                }
                                aPoint.DilutionFactor = null;
                            }
                            else if (aPoint.SampleUse == SampleUseEnum.Control && assignmentGroup != null)
                            {
                                try
                                {
                                    if (assignmentGroup.ExpectedConcentration.Count > 0)
                                    {
                                        aPoint.ExpectedConcentration = assignmentGroup.ExpectedConcentration[beadDictKey];
                                    }
                                    aPoint.DilutionFactor = null;
                                }
                                catch (Exception) { continue; }
                            }
                            else if (aPoint.SampleUse == SampleUseEnum.Unknown && assignmentGroup != null)
                            {
                                aPoint.DilutionFactor = assignmentGroup.DilutionFactor;
                                aPoint.ExpectedConcentration = null;
                            }
                            else if (aPoint.SampleUse == SampleUseEnum.Blank)
                            {
                                aPoint.DilutionFactor = null;
                                aPoint.ExpectedConcentration = null;
                            }
                        }
                        UpdateListForRemovedAssaySets(analyte);
                        UpdateListForAddedAssaySets(analyte);
                    }
                }
            }
            this._updateAssaySetChanges = false;
        }

        /// <summary>
        /// Every grid assay set missing from the analyte gets a default curve, using 4PL, no
        /// weighting, a CV20 limit and a twenty recovery range, with the units of the analyte's
        /// first existing curve. A missing graph setting is added as well.
        /// </summary>
        private void UpdateListForAddedAssaySets(AnalyteModel analyte)
        {
            var defaultUnits = analyte.CurveData.FirstOrDefault()?.Units;
            this.SampleSetListForGrid.ToList().ForEach(assayset => {
                if (!analyte.CurveData.Any(cd => cd.AssaySet == assayset))
                    analyte.CurveData.Add(new CurveModel() { AssaySet = assayset, CurveFit = Jaldevan.Core.Curve.CurveFitEnum.FourPL, CurveWeighting = Jaldevan.Core.Curve.CurveWeightingEnum.None, ConcentrationCvLimit = Jaldevan.Core.Curve.ConcentrationCvLimitEnum.CV20, RecoveryRange = Jaldevan.Core.Curve.RecoveryRangeEnum.Twenty, Units = defaultUnits });
                if (!analyte.GraphSettings.Any(gs => gs.AssaySet == assayset))
                    analyte.GraphSettings.Add(new GraphSetting() { AssaySet = assayset });
            });
        }

        /// <summary>
        /// Curve and graph entries for sets no longer in the grid list are dropped; the add step
        /// runs after this one.
        /// </summary>
        private void UpdateListForRemovedAssaySets(AnalyteModel analyte)
        {
            analyte.CurveData.RemoveAll(cd => !this.SampleSetListForGrid.Contains(cd.AssaySet));
            analyte.GraphSettings.RemoveAll(gs => !this.SampleSetListForGrid.Contains(gs.AssaySet));
        }

        /// <summary>
        /// Clears the selection on wells, plates and group rows with history paused, so deselecting
        /// is never recorded as an undoable change.
        /// </summary>
        private void UnSelectAllWells()
        {
            var selwells = Plates.Where(p => p.SelectedWells.Any()).SelectMany(p => p.SelectedWells);
            UndoRedoHistoryPause = true;
            foreach (var well in selwells)
            {
                well.IsSelected = false;
            }
            foreach (var plate in _plates)
            {
                plate.LastSelectedWell = null;
                plate.SelectedWells.Clear();
            }
            foreach (var wellGroup in PlateAssignmentGroups)
            {
                wellGroup.WellSelected = false;
            }
            UndoRedoHistoryPause = false;
        }

        /// <summary>
        /// Removes the well from every group that holds it and deletes groups left empty, which
        /// also removes their grid rows. Unless the use is None, the well then joins the group with
        /// the same use, number and set, or a new one is made. Only a newly made group is returned.
        /// </summary>
        private WellGroupViewModel WellToWellGroupHandler(SampleUseEnum wellType, WellViewModel well)
        {
            WellGroupViewModel returnGroup = null;
            foreach (var pag in PlateAssignmentGroups.Where(p => p.Wells.Contains(well)).ToList())
            {
                pag.Wells.Remove(well);
                if (!pag.Wells.Any())
                    PlateAssignmentGroups.Remove(pag);
            }

            if (wellType != SampleUseEnum.None)
            {
                var relevantGroup = PlateAssignmentGroups.Where(pag => pag.SampleUse == wellType && pag.GroupNumber == well.ReplicateGroupValue && pag.AssaySet == well.AssaySet);
                if (relevantGroup.Any())
                {
                    foreach (var pag in PlateAssignmentGroups.Where(p => p.SampleUse == wellType && p.GroupNumber == well.ReplicateGroupValue && p.AssaySet == well.AssaySet).ToList())
                    {
                        pag.Wells.Add(well);
                    }
                }
                else
                {
                    // Callers set ReplicateGroupValue before this point for every use except None.
                    var wg = new WellGroupViewModel() { GroupNumber = well.ReplicateGroupValue.Value, SampleUse = wellType, AssaySet = well.AssaySet };
                    returnGroup = wg;
                    wg.Wells.Add(well);
                    PlateAssignmentGroups.Add(wg);
                }
            }
            return returnGroup;
        }



        /// <summary>
        /// Unregisters the messenger reply and the handlers attached in OnSetAnalytes, then lets
        /// each plate clean up.
        /// </summary>
        public void CleanUp()
        {
            MessengerService.Instance.Unregister(MessengerService.MessengerMessageType.ServingCopiedWells, ServingCopiedWells);
            PlateAssignmentGroups.ItemPropertyChanged -= PlateAssignmentGroups_ItemPropertyChanged;
            PlateAssignmentGroups.ItemPropertyChanging -= PlateAssignmentGroups_ItemPropertyChanging;
            Analytes.CollectionChanged -= Analytes_CollectionChanged;
            Analytes.ItemPropertyChanged -= Analytes_ItemPropertyChanged;
            PropertyChanging -= WellAssignmentsViewModel_PropertyChanging;

            foreach (var plate in Plates)
            {
                plate.CleanUp();
            }
        }

        /// <summary>
        /// When the groups differ from the snapshot taken on becoming visible, the analyte points
        /// are rewritten and a new snapshot is stored. Groups are compared first as sequences. Each
        /// live group is then matched by ToString against the snapshot, and its concentrations and
        /// dilution factor are checked. The first mismatch forces the write.
        /// </summary>
        public void FlushBeforeSaving()
        {
            if (_initialPlateGroupAssignmentState != null)
            {
                var t = true;
                var a = JsonConvert.DeserializeObject<FullyObservableCollection<WellGroupViewModel>>(_initialPlateGroupAssignmentState);
                t = a.SequenceEqual(PlateAssignmentGroups);

                if(t)
                {
                    foreach (var i in this.PlateAssignmentGroups)
                    {
                        var jt = a.FirstOrDefault(iS => iS.ToString() == i.ToString());
                        if (jt == null)
                        {
                            t = false; break;
                        }
                        // Counts are compared and Except is applied to key/value pairs, so any
                        // changed value for the same key counts as a difference.
                        if (jt.ExpectedConcentration.Count == i.ExpectedConcentration.Count && !jt.ExpectedConcentration.Except(i.ExpectedConcentration).Any())
                        {
                            var g = jt.DilutionFactor;
                            var h = i.DilutionFactor;
                            if (g == h)
                            { t = true; continue; }
                            else 
                            { t = false; break; }
                        }
                        else
                        { t = false; break; }
                    }
                }

                if (!t)
                {
                    UpdateApplicationModels();
                    var g = JsonConvert.SerializeObject(this.PlateAssignmentGroups);
                    this._initialPlateGroupAssignmentState = g;
                }
            }
        }

        /// <summary>
        /// Becoming visible refreshes the analyte columns if the analytes changed meanwhile, and
        /// snapshots the groups for FlushBeforeSaving. Becoming hidden flushes changes into the
        /// analyte points.
        /// </summary>
        protected override void OnIsVisibleChanging(bool isBecomingVisible)
        {
            base.OnIsVisibleChanging(isBecomingVisible);
            if (isBecomingVisible)
            {
                if (_changeInAnalytesDataGrid)
                    UpdateAnalyteOrderCollection();
                this._initialPlateGroupAssignmentState = JsonConvert.SerializeObject(this.PlateAssignmentGroups);
                IsPlateFocused = true;
            }
            else
            {
                FlushBeforeSaving();
            }
        }

        /// <summary>
        /// Handlers are detached before a new analyte set is loaded. The divisor and direction for
        /// set 1 are computed, the wells and groups loaded, and the grid started in the background.
        /// Attaching the undo handlers last keeps these setup writes out of the history.
        /// </summary>
        protected override void OnSetAnalytes(FullyObservableCollection<AnalyteModel> oldAnalytes, FullyObservableCollection<AnalyteModel> newAnalytes)
        {
            base.OnSetAnalytes(oldAnalytes, newAnalytes);
            if (oldAnalytes != null)
            {
                Analytes.CollectionChanged -= Analytes_CollectionChanged;
                Analytes.ItemPropertyChanged -= Analytes_ItemPropertyChanged;
                PlateAssignmentGroups.ItemPropertyChanged -= PlateAssignmentGroups_ItemPropertyChanged;
                PlateAssignmentGroups.ItemPropertyChanging -= PlateAssignmentGroups_ItemPropertyChanging;
                PropertyChanging -= WellAssignmentsViewModel_PropertyChanging;
            }

            AnalyteModelHelper.CalculateInitialStandardsDivisorAndDirection(analytes: newAnalytes, assaySetToUse: 1, standardsDivisor: out double? standardsDivisor, standardsDirectionDown: out bool standardsDirectionDown);
            StandardsDivisor = standardsDivisor;
            StandardsDivisorDirectionIsChecked = standardsDirectionDown;
            SetIncomingWellRunData();

            Task.Run(() => InitializesAnalyteExpectedConcentrationsAsync());
            InitializeAnalyteOrderCollection();

            Analytes.CollectionChanged += Analytes_CollectionChanged;
            Analytes.ItemPropertyChanged += Analytes_ItemPropertyChanged;
            PlateAssignmentGroups.ItemPropertyChanged += PlateAssignmentGroups_ItemPropertyChanged;
            PlateAssignmentGroups.ItemPropertyChanging += PlateAssignmentGroups_ItemPropertyChanging;
            PropertyChanging += WellAssignmentsViewModel_PropertyChanging;
        }

        /// <summary>
        /// Both protocol values must parse as integers before plates are built; otherwise the
        /// existing plates stay. The plate type is passed as the well count, so 96 gives 96-well
        /// plates and any other number 384-well plates.
        /// </summary>
        protected override void OnSetRunData(RunData run)
        {
            var plateCount = 0;
            var pCount = Int32.TryParse(run.InfoData?.BatchSampleData?.ProtocolPlateCount, out plateCount);
            var plateType = 0;
            var pType = Int32.TryParse(run.InfoData?.BatchSampleData?.ProtocolPlateType, out plateType);
            if (pCount && pType)
                Initialize(plateCount, plateType);
        }
    }
}
