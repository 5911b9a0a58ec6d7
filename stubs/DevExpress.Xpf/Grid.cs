// Stand-in for the DevExpress tree-list grid (DevExpress.Xpf.Grid), which no package registry here serves.
// It is plain: TreeListControl shows its TreeListView, a stock ListView whose rows are the nodes built from
// ItemsSource (children from ChildNodesPath, expanded as ExpandStateFieldName says) and whose GridView columns
// are the TreeListColumns, a bool column as a check box. Only the members this program's code and XAML use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using DevExpress.Xpf.Grid.TreeList;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/grid", "DevExpress.Xpf.Grid")]

namespace DevExpress.Xpf.Grid.TreeList
{
	public enum TreeListViewHitTest
	{
		None,
		Row,
		EmptyArea,
		EmptySpaceAtTheRight,
	}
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

		public TreeListNode ParentNode { get; }

		public List<TreeListNode> Nodes { get; }

		public int RowHandle { get; internal set; }

		/// <summary>Indented caption of the row, for the first column.</summary>
		public string Indent => ParentNode == null ? (Nodes.Count > 0 ? (IsExpanded ? "- " : "+ ") : string.Empty) : "    ";

		internal string ExpandStateFieldName { get; set; }

		public bool IsExpanded
		{
			get { return ExpandStateFieldName != null && TreeListControl.GetPropertyValue(Content, ExpandStateFieldName) as bool? == true; }
			set { TreeListControl.SetPropertyValue(Content, ExpandStateFieldName, value); }
		}
	}

	public class TreeListColumn : DependencyObject
	{
		public string FieldName { get; set; }

		public object Header { get; set; }

		public object HeaderCaption => Header ?? FieldName;

		public bool Visible { get; set; } = true;
	}

	public class TreeListViewHitInfo
	{
		public int RowHandle { get; internal set; }

		public bool InNodeExpandButton { get; internal set; }

		public TreeListViewHitTest HitTest { get; internal set; }
	}

	public class TreeListCellValueChangedEventArgs : RoutedEventArgs
	{
		public TreeListCellValueChangedEventArgs(RoutedEvent routedEvent, TreeListView source, TreeListNode node, TreeListColumn column, object value)
			: base(routedEvent, source)
		{
			Node = node;
			Row = node.Content;
			Column = column;
			Value = value;
		}

		public TreeListNode Node { get; }

		public object Row { get; }

		public TreeListColumn Column { get; }

		public object Value { get; }
	}

	public delegate void TreeListCellValueChangedEventHandler(object sender, TreeListCellValueChangedEventArgs e);

	public class TreeListControl : ContentControl
	{
		public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource",
			typeof(IEnumerable), typeof(TreeListControl), new PropertyMetadata(null, (d, e) => ((TreeListControl)d).RefreshData()));

		public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem",
			typeof(object), typeof(TreeListControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				(d, e) => ((TreeListControl)d).View?.SelectContent(e.NewValue)));

		public static readonly DependencyProperty CurrentItemProperty = DependencyProperty.Register("CurrentItem",
			typeof(object), typeof(TreeListControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public static readonly DependencyProperty ViewProperty = DependencyProperty.Register("View",
			typeof(TreeListView), typeof(TreeListControl), new PropertyMetadata(null, (d, e) => ((TreeListControl)d).OnViewChanged((TreeListView)e.NewValue)));

		private int _dataUpdateLocks;

		public TreeListControl()
		{
			Columns = new ObservableCollection<TreeListColumn>();
			Columns.CollectionChanged += (s, e) => View?.RefreshColumns();
			SelectedItems = new ObservableCollection<object>();
		}

		public ObservableCollection<TreeListColumn> Columns { get; }

		public IList SelectedItems { get; }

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
			return node == null ? string.Empty : Convert.ToString(GetPropertyValue(node.Content, fieldName)) ?? string.Empty;
		}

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

		internal static object GetPropertyValue(object item, string path)
		{
			foreach (string name in (path ?? string.Empty).Split('.'))
			{
				item = item?.GetType().GetProperty(name)?.GetValue(item);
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
			};
			MouseDoubleClick += (s, e) => RaiseEvent(new RoutedEventArgs(RowDoubleClickEvent, this));
		}

		public static readonly RoutedEvent RowDoubleClickEvent = EventManager.RegisterRoutedEvent("RowDoubleClick",
			RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TreeListView));

		public event RoutedEventHandler RowDoubleClick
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

		public IList<TreeListColumn> VisibleColumns => DataControl?.Columns.Where(c => c.Visible).ToList() ?? new List<TreeListColumn>();

		public TreeListNode GetNodeByRowHandle(int rowHandle)
		{
			return rowHandle >= 0 && rowHandle < _allNodes.Count ? _allNodes[rowHandle] : null;
		}

		public TreeListViewHitInfo CalcHitInfo(Point point)
		{
			var hitInfo = new TreeListViewHitInfo { RowHandle = -1, HitTest = TreeListViewHitTest.EmptyArea };
			DependencyObject hit = InputHitTest(point) as DependencyObject;
			while (hit != null && !(hit is ListViewItem))
			{
				hit = VisualTreeHelper.GetParent(hit);
			}

			if (hit is ListViewItem item && item.Content is TreeListNode node)
			{
				hitInfo.RowHandle = node.RowHandle;
				hitInfo.HitTest = TreeListViewHitTest.Row;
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

		/// <summary>The stand-in has no cell editors open, so there is nothing to post or close.</summary>
		public void PostEditor()
		{
		}

		public void HideEditor()
		{
		}

		public void CloseEditor()
		{
		}

		internal void SelectContent(object content)
		{
			SelectedItem = Items.OfType<TreeListNode>().FirstOrDefault(n => Equals(n.Content, content));
		}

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
				SelectContent(DataControl.SelectedItem);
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
				var cell = new FrameworkElementFactory(typeof(StackPanel));
				cell.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
				if (first)
				{
					var indent = new FrameworkElementFactory(typeof(TextBlock));
					indent.SetBinding(TextBlock.TextProperty, new Binding("Indent"));
					cell.AppendChild(indent);
					first = false;
				}

				var valueType = DataControl?.ItemsSource?.Cast<object>().FirstOrDefault()?.GetType().GetProperty(column.FieldName ?? string.Empty)?.PropertyType;
				FrameworkElementFactory value;
				if (valueType == typeof(bool) || valueType == typeof(bool?))
				{
					value = new FrameworkElementFactory(typeof(CheckBox));
					value.SetBinding(ToggleButtonIsChecked, new Binding("Content." + column.FieldName));
					value.SetValue(FrameworkElement.TagProperty, column);
					value.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(CheckBox_PreviewMouseLeftButtonDown));
					value.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(CheckBox_Click));
				}
				else
				{
					value = new FrameworkElementFactory(typeof(TextBlock));
					value.SetBinding(TextBlock.TextProperty, new Binding("Content." + column.FieldName));
				}

				cell.AppendChild(value);
				gridColumn.CellTemplate = new DataTemplate { VisualTree = cell };
				gridView.Columns.Add(gridColumn);
			}

			View = gridView;
		}

		private static readonly DependencyProperty ToggleButtonIsChecked = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty;

		/// <summary>Selects the row and raises CellValueChanging before the check box changes the value.</summary>
		private void CheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			var checkBox = (CheckBox)sender;
			var node = (TreeListNode)checkBox.DataContext;
			DataControl.SelectedItem = node.Content;
			RaiseEvent(new TreeListCellValueChangedEventArgs(CellValueChangingEvent, this, node, (TreeListColumn)checkBox.Tag, !(checkBox.IsChecked == true)));
		}

		private void CheckBox_Click(object sender, RoutedEventArgs e)
		{
			var checkBox = (CheckBox)sender;
			RaiseEvent(new TreeListCellValueChangedEventArgs(CellValueChangedEvent, this, (TreeListNode)checkBox.DataContext, (TreeListColumn)checkBox.Tag, checkBox.IsChecked));
		}
	}
}
