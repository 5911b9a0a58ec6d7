/*
 * Represents one opened run in the run menu tree. It holds the run's data, name and file location,
 * and builds one child entry for each view of the run from a fixed list of name, icon and view
 * model triples. Renames, expand changes and removal are announced through MessengerService
 * notifications. Unsaved changes are found by flushing saveable child view models, serializing the
 * run and comparing the bytes with RunCompareState. RemoveRun flushes first, then cleans up the
 * children, then sends the removal message.
 */
using Obnodex.Panel.ViewModels;
using Obnodex.RunInfo.ViewModels;
using Obnodex.WellAssignments.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Obnodex.Core.DataClasses;
using Obnodex.Core.Messenger;
using Obnodex.Curve.ViewModels;
using Obnodex.Wpf.Commands;
using Obnodex.Wpf.Helpers.TreeViewDragAndDrop;
using Obnodex.Results.ViewModels;

namespace Obnodex.Wpf.ViewModels
{
    /// <summary>
    /// The child list is an instance field initializer, so each run gets its own five new view
    /// models, which the constructor wraps in list order.
    /// </summary>
    public class RunMenuItemViewModel : ViewModelBase, IDraggableDroppable
    {
        //Children viewmodel/tabitem/view order matter! Because of the binding in RunMenuTemplate.Children
        private readonly List<Tuple<string, string, RunViewModelBase>> _childrenProperties =
            new List<Tuple<string, string, RunViewModelBase>>()
            {
                Tuple.Create<string, string, RunViewModelBase>(
                    "Single Analyte Results", "\uE903",
                    new CurveBuilderViewModel()),//CurveBuilderVM
                Tuple.Create<string, string, RunViewModelBase>("Multi-Analyte Results",
                    "\uE901", new ResultsViewModel()),//ResultsVM
                Tuple.Create<string, string, RunViewModelBase>(
                    "Well Assignments", "\uE905",
                    new WellAssignmentsViewModel()),//WellAssignmentsVM
                Tuple.Create<string, string, RunViewModelBase>(
                    "Analytes Panel", "\uE902", new PanelViewModel()),//PanelVM
                Tuple.Create<string, string, RunViewModelBase>(
                    "Run Information", "\uE900",
                    new InfoViewModel())//RunInformationVM
            };

        //V1.0 Feature 1 Selecting a Run and removing this from the View
        public ICommand RemoveRunCommand { get; set; }

        /// <summary>
        /// Kept in step with RunName by its setter, though IsXponentFile can also be set directly.
        /// </summary>
        private bool _isXponentFile;
        /// <summary>
        /// Baseline bytes that IsSavedStateEqual compares with the freshly serialized Run; equal
        /// contents mean there are no unsaved changes.
        /// </summary>
        private byte[] _runCompareState;

        private string _runName;

        private string _runFileLocation;
        private DateTime _runSaveSessionTime;
        private bool _isSelected;
        private bool _isActive;
        
        private bool _isMenuCommandActive;



        /// <summary>
        /// Leaves Children, Run and RemoveRunCommand null.
        /// </summary>
        public RunMenuItemViewModel()
        {
        }

        public RunMenuItemViewModel(string runName, RunData run, string filePath)
        {            
            RemoveRunCommand = new RelayCommandAsync(RemoveRun);
            

            // RunName is assigned while Children is still null, so its setter skips the children,
            // and each child gets its parent name in the loop below. The setter also sends
            // RunNameChange from null to runName.
            RunName = runName;
            Run = run;
            RunFileLocation = filePath;


            Children = new ObservableCollection<RunMenuChildItemViewModel>();
            foreach (var childrenProperty in _childrenProperties)
            {
                // Only the parent name and the view model's RunName are set here. A later rename
                // through the RunName setter updates RunItemParentName but not the view model's
                // RunName.
                RunMenuChildItemViewModel runMenuChild = new RunMenuChildItemViewModel(childrenProperty)
                {
                    RunItemParentName = this.RunName
                };
                // Views of a run are found by their run's name (content list, grid, undo routing).
                runMenuChild.RunItemViewModel.RunName = this.RunName;
                
                Children.Add(runMenuChild);
            }
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task. Flushing comes before CleanUp
        /// so the children's pending state is pushed while they are still registered.
        /// </summary>
        private Task RemoveRun(object obj)
        {
            FlushModelAndDetectSaveChanges();

            //Clean Up MessengerService
            foreach (var child in Children)
            {
                (child.RunItemViewModel as IChildrenDisposableViewModel)?.CleanUp();
            }

            // The removal message is sent on the caller's (UI) thread: its handlers change the
            // run menu's items and the content grid's children.
            MessengerService.Instance.NotifyColleagues("RemoveRun", this);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Calls FlushBeforeSaving on each child view model that implements
        /// IChildrenSaveableViewModel, in Children order, and skips the others. It only flushes;
        /// the comparison is done in IsSavedStateEqual.
        /// </summary>
        private void FlushModelAndDetectSaveChanges()
        {
            foreach (var runMenuChildItemViewModel in Children)
            {
                if (runMenuChildItemViewModel.RunItemViewModel is IChildrenSaveableViewModel saveableChild)
                {
                    saveableChild.FlushBeforeSaving();
                }
            }
        }

        /// <summary>
        /// Compares the serialized current Run against RunCompareState; true means no unsaved
        /// changes. With flushAllChildren the children are flushed even when none is active, as
        /// when the program closes.
        /// </summary>
        public bool IsSavedStateEqual(bool flushAllChildren = false)
        {
            //Before Comparing, each child ViewModel must be flushed if this call is for the single opened run
            var possiblySingleRunOpened =
                Children.FirstOrDefault(c => c.IsActive);

            // A flush happens when it is forced or when the first active child's view model is
            // saveable, and then every saveable child is flushed, not only the active one. With no
            // active child and no force, the run is serialized as it stands.
            if (flushAllChildren || possiblySingleRunOpened?.RunItemViewModel is IChildrenSaveableViewModel)
            {
                FlushModelAndDetectSaveChanges();
            }
            

            byte[] currentModelState = this.Run.SaveToByteArray();
            
            byte[] savedModelState = this.RunCompareState;

            return EqualBytesLongUnrolled(currentModelState, savedModelState);
        }

        
        
        /// <summary>
        /// Returns true for the same array reference and false when the lengths differ. Otherwise
        /// it pins both arrays, compares 128 bytes at a time as sixteen longs, then checks the tail
        /// byte by byte. Example: for 300 bytes, rem is 44, the block loop makes two passes over
        /// bytes 0 to 255, and the tail loop checks indices 299 down to 256.
        /// </summary>
        static unsafe bool EqualBytesLongUnrolled(byte[] data1, byte[] data2)
        {
            if (data1 == data2)
                return true;
            if (data1.Length != data2.Length)
                return false;

            fixed (byte* bytes1 = data1, bytes2 = data2)
            {
                int len = data1.Length;
                // rem is the byte count left after the whole 128-byte blocks, and e1 marks where
                // the block loop stops, so no long read runs past the array end.
                int rem = len % (sizeof(long) * 16);
                long* b1 = (long*)bytes1;
                long* b2 = (long*)bytes2;
                long* e1 = (long*)(bytes1 + len - rem);

                while (b1 < e1)
                {
                    if (*(b1) != *(b2) || *(b1 + 1) != *(b2 + 1) ||
                        *(b1 + 2) != *(b2 + 2) || *(b1 + 3) != *(b2 + 3) ||
                        *(b1 + 4) != *(b2 + 4) || *(b1 + 5) != *(b2 + 5) ||
                        *(b1 + 6) != *(b2 + 6) || *(b1 + 7) != *(b2 + 7) ||
                        *(b1 + 8) != *(b2 + 8) || *(b1 + 9) != *(b2 + 9) ||
                        *(b1 + 10) != *(b2 + 10) || *(b1 + 11) != *(b2 + 11) ||
                        *(b1 + 12) != *(b2 + 12) || *(b1 + 13) != *(b2 + 13) ||
                        *(b1 + 14) != *(b2 + 14) || *(b1 + 15) != *(b2 + 15))
                        return false;
                    b1 += 16; b2 += 16;
                }

                // Walks the tail backwards from the last byte and covers exactly the rem bytes
                // that the block loop left.
                for (int i = 0; i < rem; ++i)
                    if (data1[len - 1 - i] != data2[len - 1 - i])
                        return false;

                return true;
            }
        }

        public bool IsXponentFile
        {
            get => _isXponentFile;
            set
            {
                if (_isXponentFile != value)
                {
                    _isXponentFile = value;
                    NotifyOnPropertyChanged(nameof(IsXponentFile));
                }
            }
        }

        public byte[] RunCompareState
        {
            get => _runCompareState;
            set
            {
                // The arrays are compared by reference, so assigning a new array with the same
                // contents still raises the notification.
                if (_runCompareState != value)
                {
                    _runCompareState = value;
                    NotifyOnPropertyChanged(nameof(RunCompareState));
                }
            }
        }

        public string RunName
        {
            get => _runName;
            set
            {
                if (_runName != value)
                {

                    var oldName = _runName;
                    var newName = value;
                    
                    if (this.Children != null)
                    {
                        foreach (var child in Children)
                        {
                            child.RunItemParentName = value;
                        }
                    }

                    // The message carries the old and new names and is sent before the field
                    // changes, after the children already hold the new parent name.
                    MessengerService.Instance.NotifyColleagues("RunNameChange",Tuple.Create(oldName,newName));

                    _runName = value;
                    

                    // Case-insensitive substring test: both "Plate.CSV" and "a.csv.bak" set
                    // IsXponentFile to true.
                    if (_runName.ToLower().Contains(".csv"))
                    {
                        IsXponentFile = true;
                    }
                    else
                    {
                        IsXponentFile = false;
                    }

                    NotifyOnPropertyChanged(nameof(RunName));
                    // RunDisplayName is derived from RunName and has no setter, so it is notified
                    // here.
                    NotifyOnPropertyChanged(nameof(RunDisplayName));
                }
            }
        }

        /// <summary>
        /// Strips the directory and the last extension: "Plate1.csv" gives "Plate1", and a null
        /// name gives null.
        /// </summary>
        public string RunDisplayName => RunName != null ? Path.GetFileNameWithoutExtension(this.RunName) : null;

        public string RunFileLocation
        {
            get => _runFileLocation;
            set
            {
                if (_runFileLocation != value)
                {
                    _runFileLocation = value;
                    NotifyOnPropertyChanged(nameof(RunFileLocation));
                }
            }
        }

        public DateTime RunSaveSessionTime
        {
            get => _runSaveSessionTime;
            set
            {
                if (_runSaveSessionTime != value)
                {
                    _runSaveSessionTime = value;
                }
            }
        }

        /// <summary>
        /// Children of the Run inside a collection .
        /// Writing obeject must be list to keep the order of the children elements
        /// </summary>
        public ObservableCollection<RunMenuChildItemViewModel> Children { get; internal set; }

        public RunData Run { get; set; }


        /// <summary>
        /// Always RunMenuItemViewModel, even for an instance of a subclass.
        /// </summary>
        public Type DataType
        {
            get { return typeof(RunMenuItemViewModel); }
        }

        /// <summary>
        /// Runs start expanded.
        /// </summary>
        private bool _isExpanded = true;
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Recorded for undo by RunMenuViewModel with the value before the change; Expand
                // All, Collapse All and the replay pause the history, so their changes are not.
                if (_isExpanded != value)
                {
                    // The tuple carries RunName and the value before the change. The message is
                    // skipped when the value is unchanged, but PropertyChanged is raised on every
                    // set.
                    MessengerService.Instance.NotifyColleagues("RunFileExpand", Tuple.Create(RunName, _isExpanded));
                }
                _isExpanded = value;
                NotifyOnPropertyChanged(nameof(IsExpanded));
            }
        }

        /// <summary>
        /// IsSelected, IsActive and IsMenuCommandActive store the value and raise PropertyChanged
        /// on every set, even when the value is unchanged.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                NotifyOnPropertyChanged(nameof(IsSelected));
            }
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                _isActive = value;
                NotifyOnPropertyChanged(nameof(IsActive));
            }
        }

        public bool IsMenuCommandActive
        {
            get => _isMenuCommandActive;
            set
            {
                _isMenuCommandActive = value;
                NotifyOnPropertyChanged(nameof(IsMenuCommandActive));
            }
        }
        





    }


}
