using Jaldevan.Core;
using Obnodex.Core.DataClasses;
using System;
using System.Windows.Input;

namespace Obnodex.Results.ViewModels
{
    /// <summary>
    /// Table options of the results screen: copy the rows or their replicates, expand or collapse
    /// every row, put inclusion back as the import set it, and exclude wells with too few beads.
    /// The two inclusion changes raise PropertyChanging with their own name first, so the results
    /// view model can snapshot the rows for undo.
    /// </summary>
    public class TableMultiOptionsViewModel : ViewModelBase
    {
        /// <summary>The bead count under which a well is excluded, as AnalytePoint marks it.</summary>
        private const int MinimumBeadCount = 50;

        #region Backing Values
        private FullyObservableCollection<AnalyteModel> _analytes;
        private FieldEnum? _selectedField;
        #endregion Backing Values

        public TableMultiOptionsViewModel()
        {
            CopyRowsCommand = new RelayCommand(o => CopyRowsToClipboardRequested?.Invoke(false));
            CopyReplicatesCommand = new RelayCommand(o => CopyRowsToClipboardRequested?.Invoke(true));
            ExpandAllRowsCommand = new RelayCommand(o => ExpandCollapseAllRowsRequested?.Invoke(true));
            CollapseAllRowsCommand = new RelayCommand(o => ExpandCollapseAllRowsRequested?.Invoke(false));
            ResetIncludedCommand = new RelayCommand(ResetIncluded);
            RemoveLowBeadCountsCommand = new RelayCommand(RemoveLowBeadCounts);
        }

        #region Properties
        public FullyObservableCollection<AnalyteModel> Analytes
        {
            get { return _analytes; }
            set
            {
                if (_analytes != value)
                {
                    _analytes = value;
                    NotifyOnPropertyChanged("Analytes");
                }
            }
        }

        public FieldEnum? SelectedField
        {
            get { return _selectedField; }
            set
            {
                if (_selectedField != value)
                {
                    _selectedField = value;
                    NotifyOnPropertyChanged("SelectedField");
                }
            }
        }
        #endregion Properties

        #region Commands
        public ICommand CopyRowsCommand { get; }

        public ICommand CopyReplicatesCommand { get; }

        public ICommand ExpandAllRowsCommand { get; }

        public ICommand CollapseAllRowsCommand { get; }

        public ICommand ResetIncludedCommand { get; }

        public ICommand RemoveLowBeadCountsCommand { get; }
        #endregion Commands

        /// <summary>True copies the replicate rows, false the aggregate rows.</summary>
        public event Action<bool> CopyRowsToClipboardRequested;

        /// <summary>True expands every row, false collapses them.</summary>
        public event Action<bool> ExpandCollapseAllRowsRequested;

        public void ResetIncluded(object obj)
        {
            if (Analytes == null)
                return;

            NotifyOnPropertyChanging("ResetIncluded");
            foreach (AnalyteModel analyte in Analytes)
            {
                foreach (AnalytePoint point in analyte.Points)
                {
                    point.ResetIncludedToImported();
                }
            }
            RecalculateAnalytes();
        }

        /// <summary>
        /// Excludes every well whose bead count is known and under 50; other wells keep their
        /// inclusion.
        /// </summary>
        public void RemoveLowBeadCounts(object obj)
        {
            if (Analytes == null)
                return;

            NotifyOnPropertyChanging("RemoveLowBeadCounts");
            foreach (AnalyteModel analyte in Analytes)
            {
                foreach (AnalytePoint point in analyte.Points)
                {
                    if (point.BeadCount.HasValue && point.BeadCount < MinimumBeadCount)
                        point.Included = false;
                }
            }
            RecalculateAnalytes();
        }

        private void RecalculateAnalytes()
        {
            foreach (AnalyteModel analyte in Analytes)
            {
                analyte.NeedsBackgroundCalculation = true;
                analyte.NeedsCurveAndLoqCalculation = true;
                analyte.PerformCalculations(true);
            }
        }
    }
}
