/*
 * Holds the state of one well on a plate. The layout properties (PlateId, Row, RowName, Column,
 * Index, IndexColumn and Name) are plain auto-properties. Plate Initialize sets them when it
 * builds the wells, and they raise no notifications. The editable values raise a change
 * notification only when the new value differs from the old one. ToString supplies the text that a
 * group shows for each of its wells.
 */
using Obnodex.Core.DataClasses;
using System;

namespace Obnodex.WellAssignments.ViewModels
{
    public class WellViewModel : ViewModelBase
    {
        #region Fields

        private string _sampleName = "";
        private double? _dilutionFactor;
        /// <summary>
        /// A new well starts at a concentration of 1.0, not 0.
        /// </summary>
        private double _contentration = 1.0d;
        /// <summary>
        /// -1 is the starting assay set of a new well, while a new group starts at 1.
        /// </summary>
        private int _assaySet = -1;
        private bool _isSelected;
        private bool _containsImportData;
        private bool _groupSelected;
        private int? _replicateGroupValue;
        private SampleUseEnum _sampleUse;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Set when the plate is built, as the row letter followed by the column number, for
        /// example "C7".
        /// </summary>
        public string Name { get; set; }

        public string SampleName
        {
            get { return _sampleName; }
            set
            {
                if (_sampleName != value)
                {
                    _sampleName = value;
                    NotifyOnPropertyChanged(nameof(SampleName));
                }
            }
        }

        public double Concentration
        {
            get { return _contentration; }
            set
            {
                // This is an exact floating-point comparison, so any change in value, however
                // small, raises the notification.
                if (_contentration != value)
                {
                    _contentration = value;
                    NotifyOnPropertyChanged(nameof(Concentration));
                    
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

        
        public int PlateId { get; set; }

        public int Row { get; set; }

        public char RowName { get; set; }

        public int Column { get; set; }

        /// <summary>
        /// Row-major position counted from 0, assigned in the plate's Initialize.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Column-major position counted from 1, assigned in the plate's Initialize.
        /// </summary>
        public int IndexColumn { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    // A group that contains this well listens for this notification to update its
                    // WellSelected flag.
                    NotifyOnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public bool ContainsImportData
        {
            get { return _containsImportData; }
            set
            {
                if (value != _containsImportData)
                {
                    _containsImportData = value;
                    NotifyOnPropertyChanged(nameof(ContainsImportData));
                }
            }
        }

        public bool GroupSelected
        {
            get { return _groupSelected; }
            set
            {
                if (value != _groupSelected)
                {
                    _groupSelected = value;
                    NotifyOnPropertyChanged(nameof(GroupSelected));
                }
            }
        }

        

        public double? DilutionFactor
        {
            get { return _dilutionFactor; }
            set
            {
                // The nullable comparison treats null and a number as different, so a change
                // between them raises the notification, while null to null does not.
                if (_dilutionFactor != value)
                {
                    _dilutionFactor = value;
                    NotifyOnPropertyChanged(nameof(DilutionFactor));
                }
            }
        }

        public int? ReplicateGroupValue
        {
            get { return _replicateGroupValue; }
            set
            {
                if (_replicateGroupValue != value)
                {
                    _replicateGroupValue = value;
                    NotifyOnPropertyChanged(nameof(ReplicateGroupValue));
                }
            }
        }

        public SampleUseEnum SampleUse
        {
            get { return _sampleUse; }
            set
            {
                if (value != _sampleUse)
                {
                    _sampleUse = value;
                    NotifyOnPropertyChanged(nameof(SampleUse));
                }
            }
        }

        

        #endregion Properties

        #region Constructors

        public WellViewModel()
        {
        }

        #endregion Constructors

        #region Methots

        /// <summary>
        /// Produces the plate id and well name in parentheses, for example "(3,B7)";
        /// WellGroupViewModel joins these strings to build its WellNames list.
        /// </summary>
        public override string ToString() => $"({PlateId},{Name})";

        #endregion Methots
    }
}
