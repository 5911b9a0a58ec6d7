/*
 * A view model that lets the user pick one measured field and pushes that choice to two places:
 * the grid columns, which get a column name and number format, and every point of every analyte,
 * which gets its active field type. Setting SelectedField updates both. Replacing Columns, or
 * adding or removing columns in it, reapplies the column settings. Replacing Analytes reapplies
 * the point setting. The columns list starts null until assigned, and the analytes list starts
 * empty.
 */
using Obnodex.Core.DataClasses;
using Obnodex.Results.Models;
using System.Collections.ObjectModel;
using System.Collections.Specialized;


namespace Obnodex.Results.ViewModels
{
    public class FieldSelectorViewModel : ViewModelBase
    {
        ObservableCollection<FieldEnum> _fields;

        FieldEnum? _selectedField;

        ObservableCollection<ColumnInfo> _columns;

        FullyObservableCollection<AnalyteModel> _analytes;

        public FieldSelectorViewModel()
        {

            // These eleven values, in this order, are the choices offered; FieldEnum.None is not
            // among them, and the selection starts empty.
            _fields = new ObservableCollection<FieldEnum>();
            _fields.Add(FieldEnum.Concentration);
            _fields.Add(FieldEnum.ExpectedConcentration);
            _fields.Add(FieldEnum.Mfi);        
            _fields.Add(FieldEnum.RecoveryPercent);
            _fields.Add(FieldEnum.DilutionFactor);
            _fields.Add(FieldEnum.NetMfi);
            _fields.Add(FieldEnum.ConcentrationStatus);
            _fields.Add(FieldEnum.ConcentrationCvPercent);
            _fields.Add(FieldEnum.MfiCvPercent );
            _fields.Add(FieldEnum.Included);
            _fields.Add(FieldEnum.BeadCount);

            _selectedField = null;
            _analytes = new FullyObservableCollection<AnalyteModel>();
        }

        public ObservableCollection<FieldEnum> Fields
            {
            get { return _fields; }
            set
            {
                if (_fields != value)
                {
                    _fields = value;
                    NotifyOnPropertyChanged("Fields");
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
                    // The changing notice goes out before the store, and the changed notice goes
                    // out only after columns and points are refreshed. A listener reacting to the
                    // changed notice therefore already sees the new formats and point field types.
                    NotifyOnPropertyChanging("SelectedField");
                    _selectedField = value;
                    
                    RefreshColumnsForSelectedField(_selectedField);
                    RefreshActiveFieldInAllPoints();
                    NotifyOnPropertyChanged("SelectedField");
                }
            }

            }

        public ObservableCollection<ColumnInfo> Columns
            {
            get { return _columns; }
            set
            {
                if (_columns != value)
                {

                    // The handler is detached from the old collection so that later edits to a
                    // replaced collection no longer trigger refreshes here. It is then attached to
                    // the new one.
                    if (_columns != null)
                    {
                        _columns.CollectionChanged -= _columns_CollectionChanged;
                    }
                    _columns = value;
                    if (_columns != null)
                    {
                        _columns.CollectionChanged += _columns_CollectionChanged;
                    }
                    // Columns in a newly assigned collection get the current field's name and
                    // format at once, without waiting for a selection change.
                    RefreshColumnsForSelectedField(_selectedField);
                    NotifyOnPropertyChanged("Columns");
                }
            }

            }

       

        /// <summary>
        /// Any change to the collection, such as an add, remove or reset, reapplies the settings to
        /// every column, so newly added columns pick up the current field too.
        /// </summary>
        private void _columns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshColumnsForSelectedField(_selectedField);
        }

        public FullyObservableCollection<AnalyteModel> Analytes
            {
            get { return _analytes; }
            set
            {
                if (_analytes != value)
                {
                   
                    // Points in the new collection get the current field. The replaced
                    // collection's points keep whatever field type they last had.
                    _analytes = value;                    
                    RefreshActiveFieldInAllPoints();                    
                    NotifyOnPropertyChanged("Analytes");

                    


                }
            }

            }

        /// <summary>
        /// Writes the field name and number format onto each column. A null collection does
        /// nothing.
        /// </summary>
        void RefreshColumnsForSelectedField(FieldEnum? selectedField)
        {

            if (_columns != null)
            {
                foreach (ColumnInfo colInfo in _columns)
                {


                    // Columns with no BindingPath are left untouched.
                    if (colInfo.BindingPath != null)
                    {

                        // When the selection is cleared, columns keep their last name and format,
                        // while points are reset to None.
                        if (selectedField != null)
                        {
                            // The column name is the enum member's name, so NetMfi gives "NetMfi".
                            colInfo.ColumnNameForDTSetter = selectedField.Value.ToString();

                            // Format choice: Included uses "0"; Concentration and Mfi use "0.0";
                            // every other field uses "0.00". For example, 12.3456 displays as
                            // "12.3" under "0.0" and as "12.35" under "0.00".
                            if (selectedField.Value == FieldEnum.Included)
                            {
                                colInfo.DisplayFormat = "0";
                            }
                            else
                            if (selectedField.Value == FieldEnum.ConcentrationStatus)
                            {
                                colInfo.DisplayFormat = "0.00";
                            }
                            else
                            if (selectedField.Value == FieldEnum.RecoveryPercent)
                            {
                                colInfo.DisplayFormat = "0.00";
                            }
                            else
                            if (selectedField.Value == FieldEnum.Concentration)
                            {
                                colInfo.DisplayFormat = "0.0";
                            }
                            else
                            if (selectedField.Value == FieldEnum.Mfi)
                            {
                                colInfo.DisplayFormat = "0.0";
                            }
                            else
                            {
                                colInfo.DisplayFormat = "0.00";
                            }


                        }

                    }
                  
                }

            }
              
            
        }

        /// <summary>
        /// Sets ActiveFieldType on every point of every analyte to the selected field, or to
        /// FieldEnum.None when nothing is selected.
        /// </summary>
        void RefreshActiveFieldInAllPoints()
        {

            if (Analytes != null)
            {
                foreach (var analyte in Analytes)
                {
                    // Analytes whose Points list is null are skipped; a null Analytes collection
                    // skips everything.
                    if (analyte.Points != null)
                    {

                        if (_selectedField == null)
                        {

                            foreach (var point in analyte.Points)
                            {
                                point.ActiveFieldType =  FieldEnum.None;
                            }
                        }
                        else
                        {

                            foreach (var point in analyte.Points)
                            {
                                point.ActiveFieldType = _selectedField.Value;
                            }

                        }




                    }

                }
            }
           

        }


    }
}
