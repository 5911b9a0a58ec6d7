/*
 * Groups a set of well view models and keeps two summary values in step with them: a text list of
 * the wells, held in WellNames, and the WellSelected flag, which tells whether any well is
 * selected. Handlers on the wells collection recompute both values when wells are added, removed
 * or replaced, or when a well's IsSelected changes. The Wells setter moves those handlers from the
 * old collection to the new one, and CleanUp detaches them from the current collection. The other
 * properties are plain values that raise a change notification when set.
 */
using Obnodex.Core.DataClasses;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnodex.WellAssignments.ViewModels
{
    public class WellGroupViewModel : DynamicPropertyViewModelBase, IChildrenDisposableViewModel
    {
        #region fields

        /// <summary>
        /// The setter compares references only, so adding or changing entries in this dictionary
        /// raises no notification for ExpectedConcentration.
        /// </summary>
        private Dictionary<string, double?> _expectedConcentrations = new Dictionary<string, double?>();
        private double? _dilutionFactor;
        private int _groupNumber;
        private string _groupSampleName;
        private bool _isSelected;
        private bool _wellSelected;
        private SampleUseEnum _sampleUse;
        /// <summary>
        /// A group starts in assay set 1, while a new WellViewModel starts at -1.
        /// </summary>
        private int _assaySet = 1;
        private FullyObservableCollection<WellViewModel> _wells = new FullyObservableCollection<WellViewModel>();
        private string _sampleSetStandardSelected;
        private string _wellNames;

        #endregion fields

        #region Constructor

        public WellGroupViewModel()
        {
            // These subscriptions cover the collection created by the field initializer; a later
            // collection is hooked up by the Wells setter instead.
            Wells.CollectionChanged += Wells_CollectionChanged;
            Wells.ItemPropertyChanged += Wells_ItemPropertyChanged;
        }

        #endregion Constructor

        #region Properties

        public double? DilutionFactor
        {
            get { return _dilutionFactor; }
            set
            {
                if (_dilutionFactor != value)
                {
                    _dilutionFactor = value;
                    NotifyOnPropertyChanged(nameof(DilutionFactor));
                }
            }
        }

        public Dictionary<string, double?> ExpectedConcentration
        {
            get { return _expectedConcentrations; }
            set
            {
                if (_expectedConcentrations != value)
                {
                    _expectedConcentrations = value;
                    NotifyOnPropertyChanged(nameof(ExpectedConcentration));
                }
            }
        }

        public int GroupNumber
        {
            get { return _groupNumber; }
            set
            {
                if (_groupNumber != value)
                {
                    _groupNumber = value;

                    NotifyOnPropertyChanged(nameof(GroupNumber));
                }
            }
        }

        public string GroupSampleName
        {
            get { return _groupSampleName; }
            set
            {
                if (_groupSampleName != value)
                {
                    // PropertyChanging is raised before the field is assigned, so its listeners
                    // can still read the old name.
                    NotifyOnPropertyChanging(nameof(GroupSampleName));

                    _groupSampleName = value;
                    NotifyOnPropertyChanged(nameof(GroupSampleName));
                }
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    NotifyOnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public bool WellSelected
        {
            get { return _wellSelected; }
            set
            {
                if (value != _wellSelected)
                {
                    _wellSelected = value;
                    NotifyOnPropertyChanged(nameof(WellSelected));
                }
            } // Is only true if wells are selected.
        }

        public SampleUseEnum SampleUse
        {
            get { return _sampleUse; }
            set
            {
                if (_sampleUse != value)
                {
                    _sampleUse = value;
                    NotifyOnPropertyChanged(nameof(SampleUse));
                }
            }
        }

        public int AssaySet
        {
            get { return _assaySet; }
            set
            {
                if (_assaySet != value)
                {
                    _assaySet = value;
                    NotifyOnPropertyChanged(nameof(AssaySet));
                }
            }
        }

        public string SampleSetStandardSelected
        {
            get { return _sampleSetStandardSelected; }
            set
            {
                // There is no equality check here, so assigning the same value again still raises
                // PropertyChanged.
                _sampleSetStandardSelected = value;
                NotifyOnPropertyChanged(nameof(SampleSetStandardSelected));
            }
        }

        public FullyObservableCollection<WellViewModel> Wells
        {
            get { return _wells; }
            set
            {
                if (_wells != value)
                {
                    // The handlers are removed from the old collection first, so it can no longer
                    // change WellNames or WellSelected after it is replaced.
                    if (_wells != null)
                    {
                        _wells.CollectionChanged -= Wells_CollectionChanged;
                        _wells.ItemPropertyChanged -= Wells_ItemPropertyChanged;
                    }
                    _wells = value;
                    if (_wells != null)
                    {
                        _wells.CollectionChanged += Wells_CollectionChanged;
                        _wells.ItemPropertyChanged += Wells_ItemPropertyChanged;
                        SetWellNames();
                        // The new collection raised no CollectionChanged event for this group, so
                        // both summaries are recomputed here.
                        WellSelected = _wells.Any(w => w.IsSelected);
                    }
                    NotifyOnPropertyChanged(nameof(Wells));
                }
            }
        }

        public string WellNames
        {
            get { return _wellNames; }
            set
            {
                if (_wellNames != value)
                {
                    _wellNames = value;
                    NotifyOnPropertyChanged(nameof(WellNames));
                }
            }
        }

        #endregion Properties

        private void Wells_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            // Only IsSelected affects this group's state; changes to other well properties are
            // ignored here.
            if (e.PropertyName == "IsSelected")
            {
                if (Wells.Any(w => w.IsSelected))
                {
                    WellSelected = true;
                }
                else
                {
                    WellSelected = false;
                }
            }
        }

        private void Wells_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SetWellNames();
            // Recomputing from the whole collection covers every kind of change: add, remove,
            // replace, move and reset.
            WellSelected = Wells.Any(w => w.IsSelected);
        }

        protected void SetWellNames()
        {
            // Each well's ToString is followed by a space, and a line break follows every fifth
            // well unless it is the last one. For example, seven wells give five entries, a line
            // break, then two entries; exactly five wells give one line with no line break.
            var newWellNames = "";
            var counter = 1;
            foreach (var well in Wells)
            {
                newWellNames += well.ToString() + " ";
                // The last-well check stops a list whose length is a multiple of five from ending
                // in an empty line.
                if (counter % 5 == 0 && well != Wells[Wells.Count - 1])
                {
                    newWellNames += Environment.NewLine;
                }

                counter++;
            }
            WellNames = newWellNames;
        }

        public void CleanUp()
        {
            // Call this before dropping the group, so that its Wells collection no longer calls
            // back into this view model.
            Wells.CollectionChanged -= Wells_CollectionChanged;
            Wells.ItemPropertyChanged -= Wells_ItemPropertyChanged;
        }

        /// <summary>
        /// Combines the sample use and the group number with no separator between them.
        /// </summary>
        public override string ToString() => $"{_sampleUse}{_groupNumber}";
    }
}
