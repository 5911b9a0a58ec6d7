/*
 * Holds the full analyte list and a derived, DisplayIndex-sorted list of the included analytes,
 * plus the selected analyte and assay set. Each analyte's PropertyChanged is hooked, and a change
 * to Included or DisplayIndex only sets a dirty flag. The included list is then rebuilt lazily
 * when PerformBecomingVisibleTasks is called. Every rebuild replaces IncludedAnalytes, which
 * re-checks the selection and falls back to the first included analyte or null. Selecting an
 * analyte copies the current assay set into it and runs its calculations.
 */
using Obnodex.Core.DataClasses;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Obnodex.Curve.ViewModels
{
    public  class AnalyteSelectorViewModel : ViewModelBase
    {
        #region Backing Values	
        private ObservableCollection<AnalyteModel> _analytes;
        private ObservableCollection<AnalyteModel> _includedAnalytes;
        private AnalyteModel _selectedAnalyte;
        private bool _needsIncludedAnalytesRefreshWhenBecomingVisible;

        /// <summary>
        /// SelectedAssaySet starts null, so an analyte selected before an assay set is chosen
        /// receives null.
        /// </summary>
        private ObservableCollection<string> _assaySetList = new ObservableCollection<string> { "1" };
        private string _selectedAssaySet;

        public ObservableCollection<string> AssaySetList
        {
            get => _assaySetList;
            set
            {
                if (_assaySetList != value)
                {
                    NotifyOnPropertyChanging(nameof(AssaySetList));
                    _assaySetList = value;
                    NotifyOnPropertyChanged(nameof(AssaySetList));
                }
            }
        }
        /// <summary>
        /// A new assay set is not pushed into the already selected analyte. It reaches an analyte
        /// only when SelectedAnalyte next changes.
        /// </summary>
        public string SelectedAssaySet
        {
            get => _selectedAssaySet;
            set
            {
                if (_selectedAssaySet != value)
                {
                    NotifyOnPropertyChanging(nameof(SelectedAssaySet));
                    _selectedAssaySet = value;
                    NotifyOnPropertyChanged(nameof(SelectedAssaySet));

                }
            }
        }

        #endregion Backing Values
        public AnalyteSelectorViewModel()
        {
            _analytes = new ObservableCollection<AnalyteModel>();
            _includedAnalytes = new ObservableCollection<AnalyteModel>();
            _needsIncludedAnalytesRefreshWhenBecomingVisible = false;
            _selectedAnalyte = null;
        }

        #region Properties
        /// <summary>
        /// Handlers are removed from the old items before the swap and attached to the new ones.
        /// Only the items present at assignment time are hooked. The included list is rebuilt
        /// immediately, so the dirty flag is cleared.
        /// </summary>
        public ObservableCollection<AnalyteModel> Analytes
        {
            get => _analytes;

            set
            {
                if (_analytes != value)
                {
                    if (_analytes != null)
                    {
                        UnsubscribeFromAnalyteChanges();
                    }
                    _analytes = value;
                    if (_analytes != null)
                    {
                        SubscribeToAnalyteChanges();
                    }
                    RefreshIncludedAnalytes();
                    _needsIncludedAnalytesRefreshWhenBecomingVisible = false;
                    NotifyOnPropertyChanged("Analytes");
                }
            }
        }

        public ObservableCollection<AnalyteModel> IncludedAnalytes
        {
            get => _includedAnalytes;

            // Each new collection reruns the selection check, so the selection always lies in the
            // current included list or falls back.
            private set
            {
                if (_includedAnalytes != value)
                {
                    _includedAnalytes = value;
                    RefreshSelectedAnalyte();
                    NotifyOnPropertyChanged("IncludedAnalytes");
                }
            }
        }

        public AnalyteModel SelectedAnalyte
        {
            get => _selectedAnalyte;

            // Reassigning the same analyte skips recalculation, and assigning null skips the assay
            // set copy and the calculations.
            set
            {
                if (_selectedAnalyte != value)
                {
                    NotifyOnPropertyChanging("SelectedAnalyte");

                    _selectedAnalyte = value;
                    if (_selectedAnalyte != null)
                    {
                        _selectedAnalyte.SelectedAssaySet = SelectedAssaySet;
                        _selectedAnalyte.PerformCalculations(true);
                    }
                    NotifyOnPropertyChanged("SelectedAnalyte");
                }
            }
        }

        #endregion Properties

        #region Public methods
        // The Selectedanalyte might end up not being in the filtered list of IncluddedAnalytes so we need to update it
        private void RefreshSelectedAnalyte()
        {
            // For example, if B is selected and the list is rebuilt as [A, C], A becomes selected.
            // If it is rebuilt empty, the selection becomes null. If B is still present, it stays
            // selected.
            if (SelectedAnalyte != null)
            {
                if (!IncludedAnalytes.Contains(SelectedAnalyte))
                {
                    if (IncludedAnalytes.Count > 0)
                    {
                        SelectedAnalyte = IncludedAnalytes[0];
                    }
                    else
                    {
                        SelectedAnalyte = null;
                    }
                }
            }
        }

        private void UnsubscribeFromAnalyteChanges()
        {
            foreach (AnalyteModel analyte in _analytes)
            {
                analyte.PropertyChanged -= analyte_PropertyChanged;
            }
        }

        private void SubscribeToAnalyteChanges()
        {
            foreach (AnalyteModel analyte in _analytes)
            {
                analyte.PropertyChanged += analyte_PropertyChanged;
            }
        }

        /// <summary>
        /// Only Included and DisplayIndex affect the filtered, sorted list. Nothing is rebuilt
        /// here; the flag defers the work until the selector becomes visible.
        /// </summary>
        void analyte_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AnalyteModel.Included))
            {
                _needsIncludedAnalytesRefreshWhenBecomingVisible = true;
            }
            else if (e.PropertyName == nameof(AnalyteModel.DisplayIndex))
            {
                _needsIncludedAnalytesRefreshWhenBecomingVisible = true;
            }
        }

        /// <summary>
        /// A null Analytes yields an empty list. OrderBy is stable, so analytes with equal
        /// DisplayIndex keep their original order. A fresh collection is always built, so the
        /// IncludedAnalytes setter always sees a new value and notifies.
        /// </summary>
        private void RefreshIncludedAnalytes()
        {
            var includedAnalytes = new System.Collections.Generic.List<AnalyteModel>();
            if (_analytes != null)
            {
                foreach (AnalyteModel analyte in _analytes)
                {
                    if (analyte.Included)
                    {
                        includedAnalytes.Add(analyte);
                    }
                }
            }

            var sortedIncludedAnalytes = new ObservableCollection<AnalyteModel>(includedAnalytes.OrderBy(x => x.DisplayIndex));
            IncludedAnalytes = sortedIncludedAnalytes;
        }

        /// <summary>
        /// Meant to be called when the selector is shown. It does nothing if no Included or
        /// DisplayIndex change has arrived since the last rebuild.
        /// </summary>
        public void PerformBecomingVisibleTasks()
        {
            if (_needsIncludedAnalytesRefreshWhenBecomingVisible)
            {
                RefreshIncludedAnalytes();
                _needsIncludedAnalytesRefreshWhenBecomingVisible = false;
            }
        }
        #endregion // Public methods
    }
}
