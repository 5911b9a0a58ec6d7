/*
 * Configures DevExpress TreeList columns from ColumnInfo objects through an attached property.
 * Setting ColumnInfo on a column adds a behavior instance that holds that info. When the behavior
 * attaches, it copies the field name, sorting, binding, header, format, editing, width,
 * visibility, tag and index onto the column. It also builds a cell style whose data triggers
 * recolor cells from flags on the bound row object. It then listens to the info's PropertyChanged
 * to push later changes, and for four column kinds it rebuilds the whole column configuration.
 */
namespace Obnodex.Results.Models
{
    using System;
    using System.Windows;
    using DevExpress.Mvvm.UI.Interactivity;
    using DevExpress.Xpf.Grid;
    using DevExpress.Xpf.Editors.Settings;
    using System.Windows.Data;
    using System.Windows.Media;
    using Obnodex.Core.DataClasses;
    using Obnodex.Core;

    public class ColumnInfoBehavior : Behavior<TreeListColumn>
    {
        /// <summary>
        /// Attached property read and written by the accessors below; its change callback creates
        /// the behavior, so assigning this property in XAML is enough to configure a column.
        /// </summary>
        public static readonly DependencyProperty ColumnInfoProperty =
            DependencyProperty.RegisterAttached("ColumnInfo", typeof(ColumnInfo), typeof(ColumnInfoBehavior), new PropertyMetadata(null,
                new PropertyChangedCallback(OnColumnInfoChanged)));
        public static ColumnInfo GetColumnInfo(DependencyObject obj)
        {
            return (ColumnInfo)obj.GetValue(ColumnInfoProperty);
        }
        public static void SetColumnInfo(DependencyObject obj, ColumnInfo value)
        {
            obj.SetValue(ColumnInfoProperty, value);
        }

        private static void OnColumnInfoChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var gridColumn = o as TreeListColumn;
            // Each non-null assignment adds a further behavior to the column's collection; a null
            // assignment or a replacement value removes none, and earlier behaviors keep their own
            // Info.
            if (e.NewValue != null)
            {
                Interaction
                    .GetBehaviors(gridColumn)
                    .Add(new ColumnInfoBehavior()
                    {
                        Info = (ColumnInfo)e.NewValue
                    });
            }
        }

        /// <summary>
        /// Column description applied by this behavior; set once at creation in OnColumnInfoChanged
        /// and read again on every PropertyChanged notification.
        /// </summary>
        public ColumnInfo Info { get; set; }

        /// <summary>
        /// Copies Info onto AssociatedObject. It runs on attach and again from the PropertyChanged
        /// handler, so every step must be repeatable: properties set only when the info value is
        /// non-null keep whatever the column already had, while AllowEditing, SortOrder and, when
        /// set in Info, CellStyle and EditSettings are overwritten on each run.
        /// </summary>
        private void InitializeTreeListColumnFromColumnInfo()
        {
            if (Info == null)
            {
                return;
            }
            else
            {
                // Returns without effect until the behavior is attached; OnAttached calls this
                // method after base.OnAttached, so the column is available there.
                if (AssociatedObject == null)
                {
                    return;
                }
                //Поле для привязки данных (обязательный параметр)
                if (Info.FieldName != null)
                {
                    AssociatedObject.FieldName = Info.FieldName;
                }

                if (Info.SortFieldName != null)
                {
                    AssociatedObject.SortFieldName = Info.SortFieldName;
                }

                // A binding path turns on sorting and replaces the column's cell style with a
                // freshly built one; without a path the existing CellStyle is left as it is.
                if (Info.BindingPath != null)
                {
                    AssociatedObject.AllowSorting = DevExpress.Utils.DefaultBoolean.True;

                    AssociatedObject.Binding = new Binding()
                    {
                        Path = new PropertyPath(Info.BindingPath)
                    };
                    // Only the first segment is used: for a path such as "Analyte.Value", every
                    // trigger below binds to "Data.Analyte.<flag>", so the flags must live on the
                    // object named by that first segment.
                    var boundItem = Info.BindingPath.Split('.');
                    // Base style: a fixed custom foreground color on a transparent background; the
                    // triggers added later override it when their conditions hold.
                    var dtStyle = new Style(typeof(LightweightCellEditor));

                    var dtSetterFont = new Setter(LightweightCellEditorBase.ForegroundProperty, new SolidColorBrush(Color.FromArgb(255, 170, 102, 54)));
                    var dtSetterBackG = new Setter(LightweightCellEditor.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
                    dtStyle.Setters.Add(dtSetterFont);
                    dtStyle.Setters.Add(dtSetterBackG);

                    // Only one of the three column kinds below gets this first trigger; for any
                    // other ColumnNameForDTSetter value it is never added to the style and is
                    // replaced further down.
                    var dt = new DataTrigger();

                    // A concentration CV inside its range turns the text black; otherwise the base
                    // foreground stays.
                    if (Info.ColumnNameForDTSetter == "ConcentrationCvPercent")
                    {
                        dt.Binding = new Binding($"Data.{boundItem[0]}.{"ConcCVInRange"}");
                        dt.Value = true;
                        dtSetterFont = new Setter(LightweightCellEditorBase.ForegroundProperty, System.Windows.Media.Brushes.Black);
                        dtSetterBackG = new Setter(LightweightCellEditor.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
                        dt.Setters.Add(dtSetterFont);
                        dt.Setters.Add(dtSetterBackG);

                        dtStyle.Triggers.Add(dt);
                    }
                    else
                    if (Info.ColumnNameForDTSetter == "RecoveryPercent")
                    {
                        // Same pattern, keyed on the recovery range flag.
                        dt.Binding = new Binding($"Data.{boundItem[0]}.{"RecoveryInRange"}");
                        dt.Value = true;
                        dtSetterFont = new Setter(LightweightCellEditorBase.ForegroundProperty, System.Windows.Media.Brushes.Black);
                        dtSetterBackG = new Setter(LightweightCellEditor.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
                        dt.Setters.Add(dtSetterFont);
                        dt.Setters.Add(dtSetterBackG);

                        dtStyle.Triggers.Add(dt);
                    }
                    else
                    if (Info.ColumnNameForDTSetter == "ConcentrationStatus" || Info.ColumnNameForDTSetter == "Concentration") 
                    {
                        dt.Binding = new Binding($"Data.{boundItem[0]}.{"ConcentrationStatus"}");
                        // Matches when the row's ConcentrationStatus is null, so cells without a
                        // status show black text.
                        dt.Value = null;
                        dtSetterFont = new Setter(LightweightCellEditorBase.ForegroundProperty, System.Windows.Media.Brushes.Black);
                        dtSetterBackG = new Setter(LightweightCellEditor.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
                        dt.Setters.Add(dtSetterFont);
                        dt.Setters.Add(dtSetterBackG);

                        dtStyle.Triggers.Add(dt);
                    }



                    // The triggers below are added for every bound column. WPF gives precedence to
                    // later triggers in the collection when several match, so order matters: the
                    // bead-count-below-50 trigger follows the plain BeadCount one and supplies its
                    // tinted background, and the Included=false trigger, added last, greys the
                    // text over any earlier match.
                    dt = new DataTrigger();

                    dt.Binding = new Binding($"Data.{boundItem[0]}.{"ActiveFieldType"}");
                    dt.Value = FieldEnum.BeadCount;
                    dtSetterFont = new Setter(LightweightCellEditorBase.ForegroundProperty, System.Windows.Media.Brushes.Black);
                    dtSetterBackG = new Setter(LightweightCellEditor.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
                    dt.Setters.Add(dtSetterFont);
                    dt.Setters.Add(dtSetterBackG);

                    dtStyle.Triggers.Add(dt);

                    dt = new DataTrigger();

                    dt.Binding = new Binding($"Data.{boundItem[0]}.{"ActiveFieldTypeIsBeadCountAndLessThan50"}");
                    dt.Value = true;
                    dtSetterFont = new Setter(LightweightCellEditorBase.ForegroundProperty, new SolidColorBrush(System.Windows.Media.Colors.Black));
                    // The alpha is 0x11 out of 0xff, so this background tint stays faint.
                    dtSetterBackG = new Setter(LightweightCellEditor.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x11, 0xff, 0xff, 0x00)));
                    dt.Setters.Add(dtSetterFont);
                    dt.Setters.Add(dtSetterBackG);

                    dtStyle.Triggers.Add(dt);

                    dt = new DataTrigger();

                    dt.Binding = new Binding($"Data.{boundItem[0]}.{"ActiveFieldType"}");
                    dt.Value = FieldEnum.Mfi;
                    dtSetterFont = new Setter(LightweightCellEditorBase.ForegroundProperty, System.Windows.Media.Brushes.Black);
                    dtSetterBackG = new Setter(LightweightCellEditor.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
                    dt.Setters.Add(dtSetterFont);
                    dt.Setters.Add(dtSetterBackG);

                    dtStyle.Triggers.Add(dt);

                    dt = new DataTrigger();

                    dt.Binding = new Binding($"Data.{boundItem[0]}.{"ActiveFieldType"}");
                    dt.Value = FieldEnum.NetMfi;
                    dtSetterFont = new Setter(LightweightCellEditorBase.ForegroundProperty, System.Windows.Media.Brushes.Black);
                    dtSetterBackG = new Setter(LightweightCellEditor.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
                    dt.Setters.Add(dtSetterFont);
                    dt.Setters.Add(dtSetterBackG);

                    dtStyle.Triggers.Add(dt);

                    dt = new DataTrigger();

                    dt.Binding = new Binding($"Data.{boundItem[0]}.{"ActiveFieldType"}");
                    dt.Value = FieldEnum.MfiCvPercent;
                    dtSetterFont = new Setter(LightweightCellEditorBase.ForegroundProperty, System.Windows.Media.Brushes.Black);
                    dtSetterBackG = new Setter(LightweightCellEditor.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
                    dt.Setters.Add(dtSetterFont);
                    dt.Setters.Add(dtSetterBackG);

                    dtStyle.Triggers.Add(dt);

                    dt = new DataTrigger();

                    dt.Binding = new Binding($"Data.{boundItem[0]}.{"ActiveFieldType"}");
                    dt.Value = FieldEnum.ExpectedConcentration;
                    dtSetterFont = new Setter(LightweightCellEditorBase.ForegroundProperty, System.Windows.Media.Brushes.Black);
                    dtSetterBackG = new Setter(LightweightCellEditor.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
                    dt.Setters.Add(dtSetterFont);
                    dt.Setters.Add(dtSetterBackG);

                    dtStyle.Triggers.Add(dt);

                    dt = new DataTrigger();

                    dt.Binding = new Binding($"Data.{boundItem[0]}.{"ActiveFieldType"}");
                    dt.Value = FieldEnum.DilutionFactor;
                    dtSetterFont = new Setter(LightweightCellEditorBase.ForegroundProperty, System.Windows.Media.Brushes.Black);
                    dtSetterBackG = new Setter(LightweightCellEditor.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
                    dt.Setters.Add(dtSetterFont);
                    dt.Setters.Add(dtSetterBackG);

                    dtStyle.Triggers.Add(dt);

                    dt = new DataTrigger();

                    dt.Binding = new Binding($"Data.{boundItem[0]}.{"ActiveFieldType"}");
                    dt.Value = FieldEnum.Included;
                    dtSetterFont = new Setter(LightweightCellEditorBase.ForegroundProperty, System.Windows.Media.Brushes.Black);
                    dtSetterBackG = new Setter(LightweightCellEditor.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
                    dt.Setters.Add(dtSetterFont);
                    dt.Setters.Add(dtSetterBackG);

                    dtStyle.Triggers.Add(dt);

                    dt = new DataTrigger();

                    dt.Binding = new Binding($"Data.{boundItem[0]}.{"Included"}");
                    dt.Value = false;
                    // Light gray (204, 204, 204) text for rows whose Included flag is false.
                    dtSetterFont = new Setter(LightweightCellEditorBase.ForegroundProperty, new SolidColorBrush(Color.FromArgb(255, 204, 204, 204)));
                    dtSetterBackG = new Setter(LightweightCellEditor.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
                    dt.Setters.Add(dtSetterFont);
                    dt.Setters.Add(dtSetterBackG);

                    dtStyle.Triggers.Add(dt);

                    // Each run builds a new Style, so a rerun from PropertyChanged replaces the
                    // triggers instead of adding to them.
                    AssociatedObject.CellStyle = dtStyle;
                }

                if (Info.Header != null)
                {
                    AssociatedObject.Header = Info.Header;
                }

                // A new TextEditSettings with right-aligned content replaces any existing edit
                // settings; without a format the current edit settings are left untouched.
                if (Info.DisplayFormat != null)
                {
                    AssociatedObject.EditSettings = new TextEditSettings();
                    AssociatedObject.EditSettings.DisplayFormat = Info.DisplayFormat;
                    AssociatedObject.EditSettings.HorizontalContentAlignment = EditSettingsHorizontalAlignment.Right;
                }

                if (Info.AllowEditing)
                {
                    AssociatedObject.AllowEditing = DevExpress.Utils.DefaultBoolean.True;
                }
                else
                {
                    AssociatedObject.AllowEditing = DevExpress.Utils.DefaultBoolean.False;

                }

                // A null sort direction sets SortOrder to None, so each rerun resets whatever sort
                // order the column had since the last run.
                if (Info.SortedAscending != null)
                {
                    if ((bool)Info.SortedAscending)
                    {
                        AssociatedObject.SortOrder = DevExpress.Data.ColumnSortOrder.Ascending;
                    }
                    else
                    {
                        AssociatedObject.SortOrder = DevExpress.Data.ColumnSortOrder.Descending;
                    }
                }
                else
                {
                    AssociatedObject.SortOrder = DevExpress.Data.ColumnSortOrder.None;
                }

                // Nullable values are applied only when set; a null Width, Visible, Tag or
                // VisibleIndex keeps the column's current value.
                if (Info.Width != null)
                {
                    AssociatedObject.Width = (Double)Info.Width;
                }

                if (Info.Visible != null)
                {
                    AssociatedObject.Visible = (Boolean)Info.Visible;
                }

                if (Info.Tag != null)
                {
                    AssociatedObject.Tag = (Object)Info.Tag;
                }

                if (Info.VisibleIndex != null)
                {
                    AssociatedObject.VisibleIndex = (int)Info.VisibleIndex;
                }


            }
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            // The column is populated before subscribing, so the handler only reacts to changes
            // made to Info after attach.
            InitializeTreeListColumnFromColumnInfo();
            if (Info != null)
            {
                Info.PropertyChanged += AssociatedObject_PropertyChanged;
            }
        }

        protected override void OnDetaching()
        {
            // Removes the same handler, so the info object no longer holds this behavior or
            // updates a detached column.
            if (Info != null)
            {
                Info.PropertyChanged -= AssociatedObject_PropertyChanged;
            }
            base.OnDetaching();
        }


        /// <summary>
        /// Mirrors single-property changes on Info onto the column, then applies a full rerun for
        /// some column kinds (see below).
        /// </summary>
        private void AssociatedObject_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Header")
            {
                AssociatedObject.Header = Info.Header;
            }
            else if (e.PropertyName == "Visible")
            {
                // Unlike initialization, which ignores a null Visible, a null value here hides the
                // column.
                if (Info.Visible != null)
                {
                    AssociatedObject.Visible = (Boolean)Info.Visible;
                }
                else
                {
                    AssociatedObject.Visible = false;
                }
            }
            else if (e.PropertyName == "VisibleIndex")
            {
                // A null VisibleIndex leaves the current position, whereas Tag below is cleared on
                // null.
                if (Info.VisibleIndex != null)
                {
                    AssociatedObject.VisibleIndex = (int)Info.VisibleIndex;

                }
            }
            else if (e.PropertyName == "Tag")
            {
                if (Info.Tag != null)
                {
                    AssociatedObject.Tag = (object)Info.Tag;
                }
                else
                {
                    AssociatedObject.Tag = null;
                }
            }
            else if (e.PropertyName == "DisplayFormat")
            {
                // Existing edit settings are reused and only their format is replaced, which keeps
                // their other settings; clearing the format sets it to null but keeps the editor.
                if (Info.DisplayFormat != null)
                {
                    // EditSettings is created here when initialization did not create it.
                    if (AssociatedObject.EditSettings == null)
                    {
                        AssociatedObject.EditSettings = new TextEditSettings();
                        AssociatedObject.EditSettings.HorizontalContentAlignment = EditSettingsHorizontalAlignment.Right;
                    }
                    AssociatedObject.EditSettings.DisplayFormat = Info.DisplayFormat;
                }
                else
                {
                    if (AssociatedObject.EditSettings != null)
                    {
                        AssociatedObject.EditSettings.DisplayFormat = null;
                    }
                }
            }
            // For these four names this check runs after every property change, including the ones
            // handled above. For example, a Header change on a "RecoveryPercent" column sets the
            // header and then also rebuilds the style and reapplies the sort order and edit
            // settings.
            if (Info.ColumnNameForDTSetter == "Concentration" || Info.ColumnNameForDTSetter == "ConcentrationStatus" || Info.ColumnNameForDTSetter == "ConcentrationCvPercent" || Info.ColumnNameForDTSetter == "RecoveryPercent")
            {
                InitializeTreeListColumnFromColumnInfo();
            }
        }
    }
}
