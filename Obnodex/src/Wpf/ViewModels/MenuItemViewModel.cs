/*
 * Plain data for one menu entry: header text, icon, shortcut text, command and a separator flag,
 * with nested entries in SubItems forming a tree.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Obnodex.Core.DataClasses;
using Obnodex.Wpf.Helpers.TreeViewDragAndDrop;


namespace Obnodex.Wpf.ViewModels
{
    public class MenuItemViewModel : ViewModelBase
    {
        public string Header { get; set; }
        public string Icon { get; set; }
        public string InputGestureText { get; set; }
        public ICommand Command { get; set; }
        public bool IsSeparator { get; set; }
        public ObservableCollection<MenuItemViewModel> SubItems { get; set; }
    }
}
