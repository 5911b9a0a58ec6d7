/*
 * Tracks progress through a fixed number of steps as a whole-number percentage and raises
 * PropertyChanged when it changes. Each TickOne call adds one to the completed count through the
 * internal TotalCompleted setter. That setter recomputes PercentageComplete, whose setter notifies
 * only on an actual change. The same instance is then passed to the given progress sink.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Obnodex.Reporting.Models
{
    public class ProgressReportModel : INotifyPropertyChanged
    {
        private int _percentageComplete;
        private int _totalCompleted;
        private int _totalToComplete;

        public ProgressReportModel(int totalToComplete)
        {
            _totalToComplete = totalToComplete;
        }

        public int PercentageComplete
        {
            get { return _percentageComplete; }
            set
            {
                if (_percentageComplete != value)
                {
                    _percentageComplete = value;
                    OnPropertyChanged(nameof(PercentageComplete));
                }
            }
        }

        internal int TotalCompleted
        {
            set
            {
                if (value != _totalCompleted)
                {
                    _totalCompleted = value;
                    // Multiplying before dividing keeps small fractions from truncating to 0.
                    // Integer division still truncates, so 1 of 3 gives 33 and 2 of 3 gives 66. A
                    // total of zero makes this division throw.
                    PercentageComplete = (_totalCompleted * 100) / _totalToComplete;
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void TickOne(IProgress<ProgressReportModel> p)
        {
            TotalCompleted = _totalCompleted + 1;
            if (p != null)
                p.Report(this);
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
