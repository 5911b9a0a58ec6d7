/*
 * Holds the state a point table binds to: the points, their curve, whether the run spans several
 * plates, and the selected row. Each setter stores the value and raises PropertyChanged only when
 * it differs. Nothing here subscribes to the points or the curve, or recalculates anything.
 */
using Obnodex.Core.DataClasses;
using System.Collections.ObjectModel;

namespace Obnodex.Curve.ViewModels
{
    /// <summary>
    /// The points of the selected analyte and assay set, one row per well, with the selected row.
    /// </summary>
    public class PointListViewModel : ViewModelBase
    {
        #region Backing Values
        private ObservableCollection<AnalytePoint> _points;
        private CurveModel _curve;
        private bool _runHasMultiplePlates;
        private AnalytePoint _selectedItem;
        #endregion Backing Values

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

        public bool RunHasMultiplePlates
        {
            get => _runHasMultiplePlates;
            set
            {
                if (_runHasMultiplePlates != value)
                {
                    _runHasMultiplePlates = value;
                    NotifyOnPropertyChanged("RunHasMultiplePlates");
                }
            }
        }

        /// <summary>
        /// SelectedItem is not checked against Points, so after Points is replaced it can still
        /// hold a point from the previous list until it is set again.
        /// </summary>
        public AnalytePoint SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (_selectedItem != value)
                {
                    _selectedItem = value;
                    NotifyOnPropertyChanged("SelectedItem");
                }
            }
        }
        #endregion Properties
    }
}
