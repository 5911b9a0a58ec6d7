// Stand-in for the DevExpress tree-list grid (DevExpress.Xpf.Grid), which no package registry here serves.
// It is plain: TreeListControl shows its TreeListView, a stock ListView whose rows are the nodes built from
// ItemsSource (children from ChildNodesPath, expanded as ExpandStateFieldName says, a row with children opened and
// closed by a toggle in its first cell) and whose GridView columns are the visible TreeListColumns (from Columns or
// generated from ColumnsSource with ColumnGeneratorStyle), each cell a LightweightCellEditor in the column's
// CellStyle showing the value in the column's DisplayFormat, a bool column as a check box whose click is posted as a
// cell edit. The selected row, SelectedItem and SelectedItems follow each other. Only the members this program's
// code and XAML use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.Xpf.Editors.Settings;
using DevExpress.Xpf.Grid.TreeList;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/grid", "DevExpress.Xpf.Grid")]

namespace DevExpress.Utils
{
	/// <summary>
	/// DevExpress declares these values as True, False, Default, which makes True its zero value.
	/// Here Default comes first, so default(DefaultBoolean) and any number cast to this enum mean
	/// something different in this stub.
	/// </summary>
	public enum DefaultBoolean
	{
		Default,
		True,
		False,
	}
}

namespace DevExpress.Data
{
	public enum ColumnSortOrder
	{
		None,
		Ascending,
		Descending,
	}
}

namespace DevExpress.Xpf.Editors.Settings
{
	public enum EditSettingsHorizontalAlignment
	{
		Default,
		Left,
		Center,
		Right,
		Stretch,
	}

	public class TextEditSettings
	{
		private string _displayFormat;

		internal event Action Changed;

		/// <summary>A change remakes the cells of the column that uses these settings.</summary>
		public string DisplayFormat
		{
			get { return _displayFormat; }
			set { _displayFormat = value; Changed?.Invoke(); }
		}

		/// <summary>
		/// This stub only stores the value and never reads it, whereas the library aligns the
		/// cell's content by it.
		/// </summary>
		public EditSettingsHorizontalAlignment HorizontalContentAlignment { get; set; }
	}
}

namespace DevExpress.Xpf.Grid.TreeList
{
	public enum TreeListViewHitTest
	{
		Row,
		EmptyArea,
		EmptySpaceAtTheRight,
		ColumnHeader,
		ScrollBar,
	}

	public class TreeListCellValueChangedEventArgs : RoutedEventArgs
	{
		public TreeListCellValueChangedEventArgs(RoutedEvent routedEvent, TreeListView source, TreeListNode node, TreeListColumn column, object value)
			: base(routedEvent, source)
		{
			Row = node.Content;
			Column = column;
			Value = value;
		}

		public object Row { get; }

		public TreeListColumn Column { get; }

		public object Value { get; }
	}

	public delegate void TreeListCellValueChangedEventHandler(object sender, TreeListCellValueChangedEventArgs e);
}

namespace DevExpress.Xpf.Grid
{
	public class TreeListNode
	{
		public TreeListNode(object content, TreeListNode parent)
		{
			Content = content;
			ParentNode = parent;
			Nodes = new List<TreeListNode>();
		}

		public object Content { get; }

		/// <summary>The row object, as cell bindings and cell styles read it ("Data.Name").</summary>
		public object Data => Content;

		public TreeListNode ParentNode { get; }

		public List<TreeListNode> Nodes { get; }

		public int RowHandle { get; internal set; }

		/// <summary>Indent of a child row, before its first cell.</summary>
		public string Indent => ParentNode == null ? string.Empty : "    ";

		/// <summary>The expand toggle shows on a row with children; on other rows its room stays empty.</summary>
		public Visibility ExpandButtonVisibility => Nodes.Count > 0 ? Visibility.Visible : Visibility.Hidden;

		public string ExpandButtonText => IsExpanded ? "-" : "+";

		internal string ExpandStateFieldName { get; set; }

		public bool IsExpanded
		{
			get { return ExpandStateFieldName != null && TreeListControl.GetPropertyValue(Content, ExpandStateFieldName) as bool? == true; }
			set { TreeListControl.SetPropertyValue(Content, ExpandStateFieldName, value); }
		}
	}

	/// <summary>
	/// A column keeps what is set on it; any change rebuilds the columns of the view that shows it.
	/// </summary>
	public class GridColumnBase : FrameworkContentElement
	{
		private string _fieldName;
		private object _header;
		private bool _visible = true;
		private int? _visibleIndex;
		private double _width;
		private BindingBase _binding;
		private Style _cellStyle;
		private TextEditSettings _editSettings;
		private DefaultBoolean _allowEditing;

		internal event Action Changed;

		/// <summary>The row property shown; a column bound through Binding reads its binding's path.</summary>
		public string FieldName
		{
			get { return _fieldName ?? (_binding as Binding)?.Path?.Path; }
			set { _fieldName = value; Changed?.Invoke(); }
		}

		public object Header
		{
			get { return _header; }
			set { _header = value; Changed?.Invoke(); }
		}

		public object HeaderCaption => Header ?? FieldName;

		public bool Visible
		{
			get { return _visible; }
			set { _visible = value; Changed?.Invoke(); }
		}

		public int VisibleIndex
		{
			get { return _visibleIndex ?? int.MaxValue; }
			set { _visibleIndex = value; Changed?.Invoke(); }
		}

		public double Width
		{
			get { return _width; }
			set { _width = value; Changed?.Invoke(); }
		}

		public BindingBase Binding
		{
			get { return _binding; }
			set { _binding = value; Changed?.Invoke(); }
		}

		public Style CellStyle
		{
			get { return _cellStyle; }
			set { _cellStyle = value; Changed?.Invoke(); }
		}

		public TextEditSettings EditSettings
		{
			get { return _editSettings; }
			set
			{
				if (_editSettings != null)
				{
					_editSettings.Changed -= OnEditSettingsChanged;
				}

				_editSettings = value;
				if (value != null)
				{
					value.Changed += OnEditSettingsChanged;
				}

				Changed?.Invoke();
			}
		}

		public DefaultBoolean AllowEditing
		{
			get { return _allowEditing; }
			set { _allowEditing = value; Changed?.Invoke(); }
		}

		/// <summary>
		/// The three sort members are plain stored values in this stub. Setting them neither sorts
		/// the rows nor rebuilds the columns, whereas the library sorts the grid by a column whose
		/// SortOrder is set.
		/// </summary>
		public string SortFieldName { get; set; }

		public DefaultBoolean AllowSorting { get; set; }

		public ColumnSortOrder SortOrder { get; set; }

		private void OnEditSettingsChanged()
		{
			Changed?.Invoke();
		}
	}

	public class TreeListColumn : GridColumnBase
	{
	}

	public class LightweightCellEditorBase : ContentControl
	{
	}

	public class LightweightCellEditor : LightweightCellEditorBase
	{
	}

	public class TreeListViewHitInfo
	{
		public int RowHandle { get; internal set; }

		public bool InNodeExpandButton { get; internal set; }

		public TreeListViewHitTest HitTest { get; internal set; }

		public TreeListColumn Column { get; internal set; }
	}

	public class RowDoubleClickEventArgs : RoutedEventArgs
	{
		public RowDoubleClickEventArgs(RoutedEvent routedEvent, TreeListView source, TreeListViewHitInfo hitInfo)
			: base(routedEvent, source)
		{
			HitInfo = hitInfo;
		}

		public TreeListViewHitInfo HitInfo { get; }
	}

	public delegate void RowDoubleClickEventHandler(object sender, RowDoubleClickEventArgs e);


	public class TreeListControl : ContentControl
	{
		/// <summary>The first row decides which columns show check boxes, so new rows make the cells again.</summary>
		public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource",
			typeof(IEnumerable), typeof(TreeListControl), new PropertyMetadata(null, (d, e) =>
			{
				((TreeListControl)d).View?.RefreshColumns();
				((TreeListControl)d).RefreshData();
			}));

		public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem",
			typeof(object), typeof(TreeListControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				(d, e) => ((TreeListControl)d).View?.SelectContent(e.NewValue, true)));

		/// <summary>
		/// Nothing in this stub sets CurrentItem, whereas the library keeps it on the focused row.
		/// </summary>
		public static readonly DependencyProperty CurrentItemProperty = DependencyProperty.Register("CurrentItem",
			typeof(object), typeof(TreeListControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public static readonly DependencyProperty ColumnsSourceProperty = DependencyProperty.Register("ColumnsSource",
			typeof(IEnumerable), typeof(TreeListControl), new PropertyMetadata(null, (d, e) => ((TreeListControl)d).OnColumnsSourceChanged(e.OldValue, e.NewValue)));

		public static readonly DependencyProperty ViewProperty = DependencyProperty.Register("View",
			typeof(TreeListView), typeof(TreeListControl), new PropertyMetadata(null, (d, e) => ((TreeListControl)d).OnViewChanged((TreeListView)e.NewValue)));

		private int _dataUpdateLocks;
		private bool _selectionInStep;

		public TreeListControl()
		{
			Columns = new ObservableCollection<TreeListColumn>();
			Columns.CollectionChanged += (s, e) =>
			{
				foreach (TreeListColumn column in e.NewItems ?? new TreeListColumn[0])
				{
					column.Changed += () => View?.RefreshColumns();
				}

				View?.RefreshColumns();
			};
			// Only the first item of this list becomes the selection, and the view selects a
			// single row. The library can select several rows when multiple selection is on.
			var selectedItems = new ObservableCollection<object>();
			selectedItems.CollectionChanged += (s, e) =>
			{
				if (!_selectionInStep)
				{
					_selectionInStep = true;
					SelectedItem = selectedItems.FirstOrDefault();
					_selectionInStep = false;
				}
			};
			SelectedItems = selectedItems;
		}

		public ObservableCollection<TreeListColumn> Columns { get; }

		/// <summary>The selected row's item, or none; emptying it clears the selection.</summary>
		public IList SelectedItems { get; }

		/// <summary>Each item gets a column in ColumnGeneratorStyle, with the item as its DataContext.</summary>
		public IEnumerable ColumnsSource
		{
			get { return (IEnumerable)GetValue(ColumnsSourceProperty); }
			set { SetValue(ColumnsSourceProperty, value); }
		}

		public Style ColumnGeneratorStyle { get; set; }

		public IEnumerable ItemsSource
		{
			get { return (IEnumerable)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		public object SelectedItem
		{
			get { return GetValue(SelectedItemProperty); }
			set { SetValue(SelectedItemProperty, value); }
		}

		public object CurrentItem
		{
			get { return GetValue(CurrentItemProperty); }
			set { SetValue(CurrentItemProperty, value); }
		}

		public TreeListView View
		{
			get { return (TreeListView)GetValue(ViewProperty); }
			set { SetValue(ViewProperty, value); }
		}

		public void BeginDataUpdate()
		{
			_dataUpdateLocks++;
		}

		/// <summary>Ends one BeginDataUpdate; the rows are rebuilt once no update is open.</summary>
		public void EndDataUpdate()
		{
			_dataUpdateLocks = Math.Max(0, _dataUpdateLocks - 1);
			RefreshData();
		}

		public string GetCellDisplayText(int rowHandle, string fieldName)
		{
			TreeListNode node = View?.GetNodeByRowHandle(rowHandle);
			object value = node == null ? null : GetPropertyValue(node.Content, fieldName);
			string format = Columns.FirstOrDefault(c => c.FieldName == fieldName)?.EditSettings?.DisplayFormat;
			return format != null && value is IFormattable formattable ? formattable.ToString(format, null) : Convert.ToString(value) ?? string.Empty;
		}

		private void OnColumnsSourceChanged(object oldSource, object newSource)
		{
			if (oldSource is INotifyCollectionChanged oldNotifying)
			{
				oldNotifying.CollectionChanged -= ColumnsSource_CollectionChanged;
			}

			if (newSource is INotifyCollectionChanged newNotifying)
			{
				newNotifying.CollectionChanged += ColumnsSource_CollectionChanged;
			}

			ColumnsSource_CollectionChanged(null, null);
		}

		private void ColumnsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			Columns.Clear();
			foreach (object item in ColumnsSource ?? new object[0])
			{
				Columns.Add(new TreeListColumn { DataContext = item, Style = ColumnGeneratorStyle });
			}
		}

		/// <summary>SelectedItems follows the row selected in the view.</summary>
		internal void SelectedRowChanged(object content)
		{
			if (!_selectionInStep)
			{
				_selectionInStep = true;
				SelectedItems.Clear();
				if (content != null)
				{
					SelectedItems.Add(content);
				}

				_selectionInStep = false;
			}
		}

		/// <summary>
		/// The rows are remade only when ItemsSource is set, when EndDataUpdate runs, or when an
		/// expand state changes. This stub does not listen for a collection's change notifications,
		/// whereas the library updates its rows when an observable ItemsSource adds or removes
		/// items.
		/// </summary>
		internal void RefreshData()
		{
			if (_dataUpdateLocks == 0)
			{
				View?.RefreshNodes();
			}
		}

		private void OnViewChanged(TreeListView view)
		{
			Content = view;
			if (view != null)
			{
				view.DataControl = this;
				view.RefreshColumns();
				view.RefreshNodes();
			}
		}

		/// <summary>Reads a property path such as "AnalytePoints[2].ActiveFieldValue".</summary>
		internal static object GetPropertyValue(object item, string path)
		{
			foreach (string part in (path ?? string.Empty).Split('.'))
			{
				string[] nameAndIndex = part.TrimEnd(']').Split('[');
				item = item?.GetType().GetProperty(nameAndIndex[0])?.GetValue(item);
				if (nameAndIndex.Length > 1 && item is IList list)
				{
					int index = int.Parse(nameAndIndex[1]);
					item = index < list.Count ? list[index] : null;
				}
			}

			return item;
		}

		internal static void SetPropertyValue(object item, string name, object value)
		{
			item?.GetType().GetProperty(name ?? string.Empty)?.SetValue(item, value);
		}
	}

	public class TreeListView : ListView
	{
		public static readonly RoutedEvent CellValueChangingEvent = EventManager.RegisterRoutedEvent("CellValueChanging",
			RoutingStrategy.Bubble, typeof(TreeListCellValueChangedEventHandler), typeof(TreeListView));

		public static readonly RoutedEvent CellValueChangedEvent = EventManager.RegisterRoutedEvent("CellValueChanged",
			RoutingStrategy.Bubble, typeof(TreeListCellValueChangedEventHandler), typeof(TreeListView));

		private readonly List<TreeListNode> _allNodes = new List<TreeListNode>();
		private readonly List<INotifyPropertyChanged> _watched = new List<INotifyPropertyChanged>();

		public TreeListView()
		{
			Nodes = new List<TreeListNode>();
			SelectionChanged += (s, e) =>
			{
				if (DataControl != null && SelectedItem is TreeListNode node)
				{
					DataControl.SelectedItem = node.Content;
				}

				DataControl?.SelectedRowChanged((SelectedItem as TreeListNode)?.Content);
			};
			MouseDoubleClick += (s, e) =>
			{
				TreeListViewHitInfo hitInfo = CalcHitInfo(e.GetPosition(this));
				if (hitInfo.RowHandle >= 0)
				{
					RaiseEvent(new RowDoubleClickEventArgs(RowDoubleClickEvent, this, hitInfo));
				}
			};
		}

		public static readonly RoutedEvent RowDoubleClickEvent = EventManager.RegisterRoutedEvent("RowDoubleClick",
			RoutingStrategy.Bubble, typeof(RowDoubleClickEventHandler), typeof(TreeListView));

		public event RowDoubleClickEventHandler RowDoubleClick
		{
			add { AddHandler(RowDoubleClickEvent, value); }
			remove { RemoveHandler(RowDoubleClickEvent, value); }
		}

		public event TreeListCellValueChangedEventHandler CellValueChanging
		{
			add { AddHandler(CellValueChangingEvent, value); }
			remove { RemoveHandler(CellValueChangingEvent, value); }
		}

		public event TreeListCellValueChangedEventHandler CellValueChanged
		{
			add { AddHandler(CellValueChangedEvent, value); }
			remove { RemoveHandler(CellValueChangedEvent, value); }
		}

		public TreeListControl DataControl { get; internal set; }

		/// <summary>Property of a row that holds its child rows.</summary>
		public string ChildNodesPath { get; set; }

		/// <summary>Bool property of a row that says whether its child rows are shown.</summary>
		public string ExpandStateFieldName { get; set; }

		public List<TreeListNode> Nodes { get; }

		public IList<TreeListColumn> VisibleColumns => DataControl?.Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex).ToList() ?? new List<TreeListColumn>();

		public TreeListNode GetNodeByRowHandle(int rowHandle)
		{
			return rowHandle >= 0 && rowHandle < _allNodes.Count ? _allNodes[rowHandle] : null;
		}

		public TreeListViewHitInfo CalcHitInfo(Point point)
		{
			var hitInfo = new TreeListViewHitInfo { RowHandle = -1, HitTest = TreeListViewHitTest.EmptyArea };
			DependencyObject hit = InputHitTest(point) as DependencyObject;
			DependencyObject cell = null;
			while (hit != null && !(hit is ListViewItem) && !(hit is ScrollBar) && !(hit is GridViewHeaderRowPresenter))
			{
				if (VisualTreeHelper.GetParent(hit) is GridViewRowPresenter)
				{
					cell = hit;
				}

				hitInfo.InNodeExpandButton |= hit.GetType() == typeof(ToggleButton);
				hit = VisualTreeHelper.GetParent(hit);
			}

			if (hit is ScrollBar || hit is GridViewHeaderRowPresenter)
			{
				hitInfo.HitTest = hit is ScrollBar ? TreeListViewHitTest.ScrollBar : TreeListViewHitTest.ColumnHeader;
			}
			else if (hit is ListViewItem item && item.Content is TreeListNode node)
			{
				hitInfo.RowHandle = node.RowHandle;
				hitInfo.HitTest = TreeListViewHitTest.Row;
				if (cell != null)
				{
					DependencyObject rowPresenter = VisualTreeHelper.GetParent(cell);
					int columnIndex = Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(rowPresenter)).First(i => VisualTreeHelper.GetChild(rowPresenter, i) == cell);
					hitInfo.Column = VisibleColumns.ElementAtOrDefault(columnIndex);
				}
			}

			return hitInfo;
		}

		public void ExpandAllNodes()
		{
			SetExpanded(true);
		}

		public void CollapseAllNodes()
		{
			SetExpanded(false);
		}

		private TreeListCellValueChangedEventArgs _pendingEdit;

		/// <summary>Writes the value of the cell being edited to its row.</summary>
		public void PostEditor()
		{
			if (_pendingEdit != null)
			{
				TreeListControl.SetPropertyValue(_pendingEdit.Row, _pendingEdit.Column.FieldName, _pendingEdit.Value);
				_pendingEdit = null;
			}
		}

		public void HideEditor()
		{
			_pendingEdit = null;
		}

		public void CloseEditor()
		{
			PostEditor();
		}

		/// <summary>Scrolls to the node that shows the row.</summary>
		public new void ScrollIntoView(object row)
		{
			base.ScrollIntoView(Items.OfType<TreeListNode>().FirstOrDefault(n => Equals(n.Content, row)) ?? row);
		}

		/// <summary>
		/// Selects the row's node. With expand (the row was set as SelectedItem), a row under a collapsed parent is
		/// selected once its parent is expanded and the rows are made again.
		/// </summary>
		internal void SelectContent(object content, bool expand)
		{
			TreeListNode parent = _allNodes.FirstOrDefault(n => Equals(n.Content, content))?.ParentNode;
			if (expand && parent != null && !parent.IsExpanded)
			{
				parent.IsExpanded = true;
				DataControl.RefreshData();
				return;
			}

			SelectedItem = Items.OfType<TreeListNode>().FirstOrDefault(n => Equals(n.Content, content));
		}

		/// <summary>
		/// When ExpandStateFieldName is unset, the setter finds no property, so ExpandAllNodes and
		/// CollapseAllNodes change nothing in this stub. The library expands or collapses its nodes
		/// whether or not an expand field is bound.
		/// </summary>
		private void SetExpanded(bool expanded)
		{
			foreach (TreeListNode node in _allNodes.Where(n => n.Nodes.Count > 0))
			{
				node.IsExpanded = expanded;
			}

			RefreshNodes();
		}

		internal void RefreshNodes()
		{
			foreach (INotifyPropertyChanged watched in _watched)
			{
				watched.PropertyChanged -= Row_PropertyChanged;
			}

			_watched.Clear();
			_allNodes.Clear();
			Nodes.Clear();
			if (DataControl?.ItemsSource != null)
			{
				foreach (object item in DataControl.ItemsSource)
				{
					Nodes.Add(CreateNode(item, null));
				}
			}

			var rows = new List<TreeListNode>();
			foreach (TreeListNode node in Nodes)
			{
				rows.Add(node);
				if (node.IsExpanded)
				{
					rows.AddRange(node.Nodes);
				}
			}

			ItemsSource = rows;
			if (DataControl != null)
			{
				SelectContent(DataControl.SelectedItem, false);
			}
		}

		private TreeListNode CreateNode(object item, TreeListNode parent)
		{
			var node = new TreeListNode(item, parent) { RowHandle = _allNodes.Count, ExpandStateFieldName = ExpandStateFieldName };
			_allNodes.Add(node);
			if (item is INotifyPropertyChanged notifying)
			{
				notifying.PropertyChanged += Row_PropertyChanged;
				_watched.Add(notifying);
			}

			// Only top-level rows get child nodes, so this stub shows at most two levels, while
			// the library follows ChildNodesPath at every depth.
			if (parent == null && ChildNodesPath != null && TreeListControl.GetPropertyValue(item, ChildNodesPath) is IEnumerable children)
			{
				foreach (object child in children)
				{
					node.Nodes.Add(CreateNode(child, node));
				}
			}

			return node;
		}

		private void Row_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == ExpandStateFieldName)
			{
				Dispatcher.BeginInvoke(new Action(RefreshNodes));
			}
		}

		internal void RefreshColumns()
		{
			var gridView = new GridView();
			var first = true;
			foreach (TreeListColumn column in VisibleColumns)
			{
				var gridColumn = new GridViewColumn { Header = column.HeaderCaption };
				if (column.Width > 0)
				{
					gridColumn.Width = column.Width;
				}

				var cell = new FrameworkElementFactory(typeof(StackPanel));
				cell.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
				if (first)
				{
					var indent = new FrameworkElementFactory(typeof(TextBlock));
					indent.SetBinding(TextBlock.TextProperty, new Binding("Indent"));
					cell.AppendChild(indent);
					var expander = new FrameworkElementFactory(typeof(ToggleButton));
					expander.SetBinding(ToggleButtonIsChecked, new Binding("IsExpanded"));
					expander.SetBinding(ContentControl.ContentProperty, new Binding("ExpandButtonText"));
					expander.SetBinding(VisibilityProperty, new Binding("ExpandButtonVisibility"));
					expander.SetValue(WidthProperty, 16.0);
					cell.AppendChild(expander);
					first = false;
				}

				var valueType = DataControl?.ItemsSource?.Cast<object>().FirstOrDefault()?.GetType().GetProperty(column.FieldName ?? string.Empty)?.PropertyType;
				var binding = new Binding("Data." + column.FieldName) { Mode = BindingMode.OneWay };
				FrameworkElementFactory value;
				if (valueType == typeof(bool) || valueType == typeof(bool?))
				{
					value = new FrameworkElementFactory(typeof(CheckBox));
					value.SetBinding(ToggleButtonIsChecked, binding);
					value.SetValue(FrameworkElement.TagProperty, column);
					value.SetValue(IsEnabledProperty, column.AllowEditing != DefaultBoolean.False);
					value.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(CheckBox_PreviewMouseLeftButtonDown));
				}
				else
				{
					if (column.EditSettings?.DisplayFormat != null)
					{
						binding.StringFormat = "{0:" + column.EditSettings.DisplayFormat + "}";
					}

					// Text cells are read-only TextBlocks in this stub, and only bool cells take
					// edits. The library opens an editor in a cell unless editing is turned off.
					value = new FrameworkElementFactory(typeof(TextBlock));
					value.SetBinding(TextBlock.TextProperty, binding);
				}

				var editor = new FrameworkElementFactory(typeof(LightweightCellEditor));
				if (column.CellStyle != null)
				{
					editor.SetValue(StyleProperty, column.CellStyle);
				}

				editor.AppendChild(value);
				cell.AppendChild(editor);
				gridColumn.CellTemplate = new DataTemplate { VisualTree = cell };
				gridView.Columns.Add(gridColumn);
			}

			View = gridView;
		}

		private static readonly DependencyProperty ToggleButtonIsChecked = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty;

		/// <summary>
		/// A click on a check box is a cell edit: the row is selected, CellValueChanging is raised with the new value,
		/// the value is posted (unless a handler already posted or hid the editor) and CellValueChanged is raised.
		/// </summary>
		private void CheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true;
			var checkBox = (CheckBox)sender;
			var node = (TreeListNode)checkBox.DataContext;
			var column = (TreeListColumn)checkBox.Tag;
			DataControl.SelectedItem = node.Content;
			_pendingEdit = new TreeListCellValueChangedEventArgs(CellValueChangingEvent, this, node, column, !(checkBox.IsChecked == true));
			RaiseEvent(_pendingEdit);
			PostEditor();
			RaiseEvent(new TreeListCellValueChangedEventArgs(CellValueChangedEvent, this, node, column, TreeListControl.GetPropertyValue(node.Content, column.FieldName)));
		}
	}
}
