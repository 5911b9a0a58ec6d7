using Jaldevan.Core;
using Obnodex.Core.DataClasses;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Obnodex.Curve.ViewModels
{
    /// <summary>
    /// Table options of the curve builder: copy the rows or their replicates, expand or collapse
    /// every row, and put each point's inclusion back as the import set it.
    /// </summary>
    public class TableOptionsViewModel : ViewModelBase
    {
        #region Backing Values
        private ObservableCollection<AnalytePoint> _points;
        private CurveModel _curve;
        #endregion Backing Values

        public TableOptionsViewModel()
        {
            CopyRowsCommand = new RelayCommand(o => CopyRowsToClipboardRequested?.Invoke(false));
            CopyReplicatesCommand = new RelayCommand(o => CopyRowsToClipboardRequested?.Invoke(true));
            ExpandAllRowsCommand = new RelayCommand(o => ExpandCollapseAllRowsRequested?.Invoke(true));
            CollapseAllRowsCommand = new RelayCommand(o => ExpandCollapseAllRowsRequested?.Invoke(false));
            ResetIncludedCommand = new RelayCommand(ResetIncluded);
        }

        #region Properties
        public ObservableCollection<AnalytePoint> Points
        {
            get => _points;
            set
            {
                if (_points != value)
                {
                    _points = value;
                    NotifyOnPropertyChanged("Points");
                }
            }
        }

        public CurveModel Curve
        {
            get => _curve;
            set
            {
                if (_curve != value)
                {
                    _curve = value;
                    NotifyOnPropertyChanged("Curve");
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
        #endregion Commands

        /// <summary>True copies the replicate rows, false the aggregate rows.</summary>
        public event Action<bool> CopyRowsToClipboardRequested;

        /// <summary>True expands every row, false collapses them.</summary>
        public event Action<bool> ExpandCollapseAllRowsRequested;

        /// <summary>
        /// The changing notice goes out first, so the curve builder snapshots the curve settings
        /// for undo; then inclusion is reset and background, curve and limits are recalculated.
        /// </summary>
        public void ResetIncluded(object obj)
        {
            if (Points == null || Curve == null)
                return;

            NotifyOnPropertyChanging("ResetIncluded");
            foreach (AnalytePoint point in Points)
            {
                point.ResetIncludedToImported();
            }

            AnalytePoint.CalculateBackground(Points, true);
            Curve.CalculateCurve(Points, true);
            Curve.CalculateLoq(Points, true);
        }
    }
}
