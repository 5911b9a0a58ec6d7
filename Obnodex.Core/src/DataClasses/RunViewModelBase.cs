using System;
using System.Collections.Generic;
using Obnodex.Core.LuminexCsv.Models;
using Obnodex.Core.Messenger;

namespace Obnodex.Core.DataClasses
{
    /// <summary>
    /// Base of every view model that shows a run: the run, its analytes, visibility, and the one
    /// undo/redo history that all run view models share.
    /// </summary>
    public class RunViewModelBase : ViewModelBase
    {
        #region Shared undo/redo history
        private static readonly List<object> _undoStack = new List<object>();
        private static readonly List<object> _redoStack = new List<object>();
        private static bool _undoRedoHistoryPause;

        /// <summary>
        /// The view model that applies every entry of the shared history, whichever view model's
        /// undo or redo took it (the main window's: it hands run-menu states to the run menu and
        /// run states to the visible view of their run). While none is set, each view model
        /// applies the entries itself.
        /// </summary>
        public static RunViewModelBase HistoryDispatcher { get; set; }
        #endregion

        private string _runName;
        private bool _isVisible;
        private RunData _runData;
        private FullyObservableCollection<AnalyteModel> _analytes;

        public string RunName
        {
            get { return _runName; }
            set
            {
                if (_runName != value)
                {
                    _runName = value;
                    NotifyOnPropertyChanged("RunName");
                }
            }
        }

        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                if (_isVisible != value)
                {
                    OnIsVisibleChanging(value);
                    _isVisible = value;
                    NotifyOnPropertyChanged("IsVisible");
                    OnIsVisibleChanged(value);
                }
            }
        }

        public RunData RunData
        {
            get { return _runData; }
        }

        public FullyObservableCollection<AnalyteModel> Analytes
        {
            get { return _analytes; }
        }

        /// <summary>
        /// While set, UndoStackPush ignores every push, so replayed or automatic changes are not
        /// recorded. Shared by all run view models, like the history.
        /// </summary>
        public bool UndoRedoHistoryPause
        {
            get { return _undoRedoHistoryPause; }
            set { _undoRedoHistoryPause = value; }
        }

        /// <summary>
        /// Stores the run, lets the subclass read it (OnSetRunData), then hands on its analytes
        /// (OnSetAnalytes).
        /// </summary>
        public void SetRun(RunData runData)
        {
            _runData = runData;
            OnSetRunData(runData);

            var oldAnalytes = _analytes;
            _analytes = runData?.Analytes;
            OnSetAnalytes(oldAnalytes, _analytes);
            NotifyOnPropertyChanged("Analytes");
        }

        protected virtual void OnSetRunData(RunData runData)
        {
        }

        protected virtual void OnSetRun(RunModel run)
        {
        }

        protected virtual void OnSetAnalytes(FullyObservableCollection<AnalyteModel> oldAnalytes, FullyObservableCollection<AnalyteModel> newAnalytes)
        {
        }

        protected virtual void OnIsVisibleChanging(bool isBecomingVisible)
        {
        }

        protected virtual void OnIsVisibleChanged(bool isVisible)
        {
        }

        /// <summary>
        /// Applies a recorded state and returns the state that reverses it, or null when there is
        /// nothing to reverse.
        /// </summary>
        public virtual object HistoryAction(object state)
        {
            return null;
        }

        /// <summary>
        /// Records a state that undoes the change about to be made. The data views push full
        /// snapshots with doCommand set: a snapshot can be applied after any later change,
        /// so the redo history is kept. The run menu pushes relative view changes (toggles, opened
        /// or closed views) without it: those only reverse in the order they were made, so a new
        /// one clears the redo history.
        /// </summary>
        public void UndoStackPush(object state, bool doCommand = false)
        {
            if (UndoRedoHistoryPause || state == null)
            {
                return;
            }

            _undoStack.Add(state);
            if (!doCommand)
            {
                _redoStack.Clear();
            }
            NotifyUndoRedoMenu();
        }

        public void UndoLastAction(object obj)
        {
            MoveLastState(_undoStack, _redoStack);
        }

        public void RedoLastAction(object obj)
        {
            MoveLastState(_redoStack, _undoStack);
        }

        /// <summary>
        /// Drops the states of a closed run (tuples whose Item1 is the run name), and the run
        /// menu's states that name it first. When no other run took over the menu command, no run
        /// view is left open, so the run menu's other view states go too.
        /// </summary>
        public void UndoStackPopClosedRunFile(string runName, bool otherRunIsActive)
        {
            foreach (var stack in new[] { _undoStack, _redoStack })
            {
                stack.RemoveAll(s => (s is Tuple<string, object> t && t.Item1 == runName) || (s is Tuple<string, string> u && u.Item1 == runName) || (s is string[] a && a[0] == runName) || (!otherRunIsActive && (s is string[] || s is int)));
            }
            NotifyUndoRedoMenu();
        }

        private void MoveLastState(List<object> from, List<object> to)
        {
            if (from.Count == 0)
            {
                return;
            }

            var state = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            var reverse = (HistoryDispatcher ?? this).HistoryAction(state);
            if (reverse != null)
            {
                to.Add(reverse);
            }
            NotifyUndoRedoMenu();
        }

        private static void NotifyUndoRedoMenu()
        {
            MessengerService.Instance.NotifyColleagues("UpdateUndoRedoMenu", Tuple.Create(_undoStack.Count > 0, _redoStack.Count > 0));
        }
    }
}
