/*
 * Wraps one view model of a run as a child entry under that run in the menu tree, built from a
 * name, icon and view model triple. Its two commands send their parameter out as messenger
 * notifications and can run only while IsActive is true. CleanUp passes disposal on to the wrapped
 * view model.
 */
using System;
using Obnodex.Core.DataClasses;
using Obnodex.Core.Messenger;
using Obnodex.Wpf.Commands;
using System.Windows.Input;
using Obnodex.Wpf.Helpers.TreeViewDragAndDrop;
using System.Diagnostics;
using System.Windows;

namespace Obnodex.Wpf.ViewModels
{
    public class RunMenuChildItemViewModel : ViewModelBase, IChildrenDisposableViewModel
    {
        //V1.0 Feature 2 Selecting A Child And Closing From Menu While Keeping it in the Run.Tab
        public ICommand CloseRelatedViewModelCommand { get; set; }
        public ICommand ExpandRelatedViewModelCommand { get; set; }


        public string RunItemParentName { get; set; }
        public string RunItemName { get; set; }
        public string RunItemIcon { get; set; }
        public RunViewModelBase RunItemViewModel { get; set; }

        
        public bool IsSelected { get; set; }
        public bool IsExpanded { get; set; }
        private bool _isActive;

        
        public bool IsActive
        {
            get => _isActive;
            set
            {
                _isActive = value;
                NotifyOnPropertyChanged(nameof(IsActive));
            }
        }

        /// <summary>
        /// Item1 becomes the name, Item2 the icon and Item3 the wrapped view model;
        /// RunItemParentName is left for the creator to set.
        /// </summary>
        public RunMenuChildItemViewModel(Tuple<string, string, RunViewModelBase> packedRunItems)
        {
            CloseRelatedViewModelCommand = new RelayCommand(CloseRelatedViewModel, RunMenuChildIsActive);
            ExpandRelatedViewModelCommand = new RelayCommand(ExpandRelatedViewModel, RunMenuChildIsActive);
            RunItemName = packedRunItems.Item1;
            RunItemIcon = packedRunItems.Item2;
            RunItemViewModel = packedRunItems.Item3;
        }

        private void CloseRelatedViewModel(object obj)
        {
            // The listeners receive the command parameter, not this instance.
            MessengerService.Instance.NotifyColleagues("CloseContentView",obj);
        }

        private void ExpandRelatedViewModel(object obj)
        {
            MessengerService.Instance.NotifyColleagues("ExpandContentView", obj);
        }

        /// <summary>
        /// Both commands share this can-execute check; it ignores its parameter and reads the field
        /// behind IsActive.
        /// </summary>
        private bool RunMenuChildIsActive(object obj)
        {
            return _isActive;
        }

        public void CleanUp()
        {
            // Only a view model that implements IChildrenDisposableViewModel is cleaned up; for
            // any other, the call just writes a trace line.
            if (RunItemViewModel is IChildrenDisposableViewModel child)
            {
                child.CleanUp();
                Trace.WriteLine("Succss unRegister MessengerServices");
                return;
            }

            Trace.WriteLine("Did Not Unregister MessengerServices");
        }
    }
}
