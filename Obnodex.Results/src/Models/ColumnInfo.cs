/*
 * Holds the settings of one grid column as observable properties. Every setter compares the new
 * value with the stored one and raises PropertyChanged with the property's name only when they
 * differ. A listener thus receives each real change once, and reassigning the same value is
 * silent. The names are passed as string literals, not through CallerMemberName, so a renamed
 * property needs its string updated as well.
 */
using Obnodex.Core.DataClasses;

namespace Obnodex.Results.Models
{
    /// <summary>
    /// One column of the multi-analyte grid: ColumnInfoBehavior copies it onto a TreeListColumn
    /// and follows its changes. Analyte columns are bound through BindingPath and tagged with the
    /// analyte's bead region; the fixed columns use FieldName.
    /// </summary>
    public class ColumnInfo : ViewModelBase
    {
        #region Backing Values
        private string _header;
        private string _fieldName;
        private string _sortFieldName;
        private string _bindingPath;
        private string _columnNameForDTSetter;
        private string _displayFormat;
        private bool _allowEditing;
        private bool? _sortedAscending;
        private bool? _visible;
        private double? _width;
        private int? _visibleIndex;
        private int? _tag;
        #endregion Backing Values

        #region Properties
        public string Header
        {
            get { return _header; }
            set
            {
                // Strings compare by value and case-sensitively, so changing "Conc" to "conc"
                // raises a notice, while assigning an equal string does not.
                if (_header != value)
                {
                    _header = value;
                    NotifyOnPropertyChanged("Header");
                }
            }
        }

        public string FieldName
        {
            get { return _fieldName; }
            set
            {
                if (_fieldName != value)
                {
                    _fieldName = value;
                    NotifyOnPropertyChanged("FieldName");
                }
            }
        }

        public string SortFieldName
        {
            get { return _sortFieldName; }
            set
            {
                if (_sortFieldName != value)
                {
                    _sortFieldName = value;
                    NotifyOnPropertyChanged("SortFieldName");
                }
            }
        }

        public string BindingPath
        {
            get { return _bindingPath; }
            set
            {
                if (_bindingPath != value)
                {
                    _bindingPath = value;
                    NotifyOnPropertyChanged("BindingPath");
                }
            }
        }

        public string ColumnNameForDTSetter
        {
            get { return _columnNameForDTSetter; }
            set
            {
                if (_columnNameForDTSetter != value)
                {
                    _columnNameForDTSetter = value;
                    NotifyOnPropertyChanged("ColumnNameForDTSetter");
                }
            }
        }

        /// <summary>
        /// The format is stored as given; nothing here checks that it is a valid format string.
        /// </summary>
        public string DisplayFormat
        {
            get { return _displayFormat; }
            set
            {
                if (_displayFormat != value)
                {
                    _displayFormat = value;
                    NotifyOnPropertyChanged("DisplayFormat");
                }
            }
        }

        /// <summary>
        /// The field is never initialized, so a new column starts with AllowEditing false until it
        /// is set.
        /// </summary>
        public bool AllowEditing
        {
            get { return _allowEditing; }
            set
            {
                if (_allowEditing != value)
                {
                    _allowEditing = value;
                    NotifyOnPropertyChanged("AllowEditing");
                }
            }
        }

        /// <summary>
        /// Being nullable, this has three states: true, false and null. A change from null to
        /// false, or from false to null, counts as a change and is announced.
        /// </summary>
        public bool? SortedAscending
        {
            get { return _sortedAscending; }
            set
            {
                if (_sortedAscending != value)
                {
                    _sortedAscending = value;
                    NotifyOnPropertyChanged("SortedAscending");
                }
            }
        }

        /// <summary>
        /// Visible, Width and VisibleIndex start as null, unlike AllowEditing, so a column can
        /// leave them unset. Setting Width from null to 0 is still a change and raises a notice.
        /// </summary>
        public bool? Visible
        {
            get { return _visible; }
            set
            {
                if (_visible != value)
                {
                    _visible = value;
                    NotifyOnPropertyChanged("Visible");
                }
            }
        }

        public double? Width
        {
            get { return _width; }
            set
            {
                if (_width != value)
                {
                    _width = value;
                    NotifyOnPropertyChanged("Width");
                }
            }
        }

        public int? VisibleIndex
        {
            get { return _visibleIndex; }
            set
            {
                if (_visibleIndex != value)
                {
                    _visibleIndex = value;
                    NotifyOnPropertyChanged("VisibleIndex");
                }
            }
        }

        /// <summary>
        /// Null and 0 are different values here, so assigning 0 to an untagged column raises a
        /// notice and gives it a real tag of 0.
        /// </summary>
        public int? Tag
        {
            get { return _tag; }
            set
            {
                if (_tag != value)
                {
                    _tag = value;
                    NotifyOnPropertyChanged("Tag");
                }
            }
        }
        #endregion Properties
    }
}
