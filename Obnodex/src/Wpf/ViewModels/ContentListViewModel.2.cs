/*
 * Keeps a cache of run views and decides which of them are visible, in response to messenger
 * topics subscribed in the constructor. In single-view mode, showing a view hides every other one;
 * in multi-view mode, views are shown alongside those already visible. _latestSelectedInMultiView
 * remembers the last view asked for. Switching multi-view off then falls back to showing just that
 * view and reports it as "MultiViewResponse". Other handlers add a run's child views, remove them,
 * rename them, hide one, or move a run's views to another position in the cache.
 */
using Obnodex.Core;
using Obnodex.Core.DataClasses;
using Obnodex.Core.Messenger;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Obnodex.Wpf.ViewModels
{
    public class ContentListViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Holds each view once; AddContentToCacheCollection skips views already present, and
        /// OnRemoveContentFromCollection takes them out.
        /// </summary>
        private FullyObservableCollection<RunViewModelBase> _cachedContentCollectionViews = new FullyObservableCollection<RunViewModelBase>();
        /// <summary>
        /// Typed as object, but within this class it is set only from run views or to null;
        /// OnMultiViewChange casts it back.
        /// </summary>
        private object _latestSelectedInMultiView;
        private bool _multiView;
        #endregion Fields

        #region Properties

        /// <summary>
        /// Gets or sets the CachedContentCollectionViews property
        /// </summary>
        public FullyObservableCollection<RunViewModelBase> CachedContentCollectionViews
        {
            get
            {
                return _cachedContentCollectionViews;
            }

            set
            {
                if (_cachedContentCollectionViews != value)
                {
                    _cachedContentCollectionViews = value;
                    NotifyOnPropertyChanged("CachedContentCollectionViews");
                }
            }
        }

        /// <summary>
        /// Gets or sets the MultiView property
        /// </summary>
        public bool MultiView
        {
            get
            {
                return _multiView;
            }

            set
            {
                if (_multiView != value)
                {
                    _multiView = value;
                    NotifyOnPropertyChanged("MultiView");
                }
            }
        }

        private System.Windows.Controls.Orientation _orientation = System.Windows.Controls.Orientation.Vertical;
        /// <summary>
        /// Gets or sets the Orientation property
        /// </summary>
        public System.Windows.Controls.Orientation Orientation
        {
            get
            {
                return _orientation;
            }

            set
            {
                if (_orientation != value)
                {
                    _orientation = value;
                    NotifyOnPropertyChanged("Orientation");
                }
            }
        }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the ContentListViewModel class
        /// </summary>
        public ContentListViewModel()
        {
            // Each handler casts its payload to a fixed type: a child item for expand and close, a
            // run item for add and remove, a bool for multi-view, and a pair of names for rename
            // and reorder.
            MessengerService.Instance.Subscribe("ExpandContentView", OnExpandContent);
            MessengerService.Instance.Subscribe("RemoveRun", OnRemoveContentFromCollection);
            MessengerService.Instance.Subscribe("CloseContentView", OnCloseContentView);
            MessengerService.Instance.Subscribe("MultiViewSelect", OnMultiViewChange);
            MessengerService.Instance.Subscribe("MultiViewOrientationChange", OnMultiViewOrientationChange);
            MessengerService.Instance.Subscribe("ReOrderContentView", OnReOrderContentView);
            MessengerService.Instance.Subscribe("NewRunsAdded", OnNewRunsAdded);
            MessengerService.Instance.Subscribe("RunNameChange", OnRunNameChanged);
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Looks up the cached view with the same runtime type and RunName as content, then returns
        /// true when visibility was applied and false when nothing was done. Example in single-view
        /// mode: with views A and B cached and only A visible, asking for A returns false and
        /// changes nothing, while asking for B hides A, shows B and returns true.
        /// </summary>
        public bool ContentViewVisibilityHandler(RunViewModelBase content, int insertPosition = -1)
        {
            // Recorded before any check, so it holds even when the call later returns false.
            _latestSelectedInMultiView = content;
            if (_multiView)
            {
                RunViewModelBase requestedView = CachedContentCollectionViews.FirstOrDefault(vc => (content.GetType() == vc.GetType()) && (content.RunName == vc.RunName));

                // The same instance is already shown, so there is nothing to do; the multi-view
                // branch returns true even when no match was found.
                if ((content == requestedView) && (content.IsVisible == true))
                    return true;

                if (requestedView != null)
                    requestedView.IsVisible = true;
            }
            else
            {
                RunViewModelBase requestedView = CachedContentCollectionViews.FirstOrDefault(vc => (content.GetType() == vc.GetType()) && (content.RunName == vc.RunName));
                if (requestedView == null)
                {
                    Trace.WriteLine(String.Format("Err Finding requestedView, {0}", content.RunName));
                    return false;
                }
                if (requestedView.IsVisible == true)
                {
                    // The requested view is visible; if it is the only visible one, the single
                    // view is already in place.
                    int numVisible = CachedContentCollectionViews.Count(c => c.IsVisible == true);
                    if (numVisible <= 1)
                        return false;
                }

                // Hides all first and then shows the one, so exactly one view is visible
                // afterwards.
                foreach (RunViewModelBase activeView in CachedContentCollectionViews)
                    activeView.IsVisible = false;

                requestedView.IsVisible = true;                  
            }
            return true;
        }

        /// <summary>
        /// Appends each child's view to the end of the cache, skipping any that Contains already
        /// finds, so repeated "NewRunsAdded" messages for the same run add nothing twice.
        /// </summary>
        public void AddContentToCacheCollection(RunMenuItemViewModel content, int insertPosition = -1)
        {
            foreach (RunMenuChildItemViewModel cachedsubContent in content.Children)
            {
                RunViewModelBase newView = cachedsubContent.RunItemViewModel;
                if (!CachedContentCollectionViews.Contains(newView))
                    CachedContentCollectionViews.Add(newView);
            }
        }

        /// <summary>
        /// Item1 is the old run name and Item2 the new one. Every cached view with the old name is
        /// renamed, which keeps the RunName lookups in ContentViewVisibilityHandler and the
        /// reordering in step.
        /// </summary>
        public void UpdateCachedCollectionWithContentNameChange(Tuple<string, string> content)
        {
            string oldName = content.Item1;
            string newName = content.Item2;
            var currentContent = CachedContentCollectionViews.Where(c => c.RunName == oldName);
            if (currentContent != null)
            {
                foreach (var cnt in currentContent)
                {
                    cnt.RunName = newName;
                }
            }
        }

        private void OnExpandContent(Object content)
        {
            // Hides every visible view other than the target but never sets the target's own
            // IsVisible, so a hidden target stays hidden.
            RunViewModelBase viewToMakeActive = ((RunMenuChildItemViewModel)content).RunItemViewModel;
            _latestSelectedInMultiView = viewToMakeActive;
            var deactiveViews = CachedContentCollectionViews.Where(vw => vw.IsVisible == true);
            foreach (RunViewModelBase view in deactiveViews)
            {
                if (view != viewToMakeActive)
                    view.IsVisible = false;
            }
        }

        private void OnMultiViewChange(Object obj)
        {
            // The payload must be a bool; switching multi-view on changes only the flag.
            MultiView = (bool)obj;

            //If we're collapsing multiViewer... set view back to what was selected last time
            if (MultiView == false)
            {
                try
                {
                    // Any exception in this block, including a failed cast, is answered with a
                    // null response, so listeners still get a reply.
                    RunViewModelBase viewToMakeActive = (RunViewModelBase)_latestSelectedInMultiView;

                    foreach (RunViewModelBase activeView in CachedContentCollectionViews)
                        activeView.IsVisible = false;

                    // Null once every cached view has been removed; then all views stay hidden and
                    // the response carries null.
                    if (viewToMakeActive != null)
                        viewToMakeActive.IsVisible = true;

                    MessengerService.Instance.NotifyColleagues("MultiViewResponse", viewToMakeActive);
                }
                catch (Exception)
                {
                    MessengerService.Instance.NotifyColleagues("MultiViewResponse", null);
                }
            }
        }

        /// <summary>
        /// The payload is ignored; each message flips between horizontal and vertical.
        /// </summary>
        private void OnMultiViewOrientationChange(Object obj)
        {
            if (Orientation == System.Windows.Controls.Orientation.Horizontal)
                Orientation = System.Windows.Controls.Orientation.Vertical;
            else
                Orientation = System.Windows.Controls.Orientation.Horizontal;
        }

        private void OnNewRunsAdded(Object obj)
        {
            AddContentToCacheCollection((RunMenuItemViewModel)obj);
        }

        private void OnRunNameChanged(Object obj)
        {
            UpdateCachedCollectionWithContentNameChange((Tuple<string, string>)obj);
        }

        private void OnReOrderContentView(Object obj)
        {
            // Item1 is the dragged run's name and Item2 the run it was dropped on. A run can own
            // several cached views with the same name, and all of them are moved together.
            var dragDropTuple = obj as Tuple<string, string>;
            var sourceViewName = dragDropTuple.Item1;
            var targetViewName = dragDropTuple.Item2;

            var itemsToMove = CachedContentCollectionViews.Cast<RunViewModelBase>().Select(cl => cl).Where(vm => vm.RunName == sourceViewName).ToList();     //Need to create a copy to avoid lazy evaluation and changing the selection.
            var movingView = CachedContentCollectionViews.FirstOrDefault(cccv => cccv.RunName == sourceViewName);
            // Index of the first view of the source run, and below, of the target run.
            int oldIdx = CachedContentCollectionViews.IndexOf(movingView);

            var targetedView = CachedContentCollectionViews.FirstOrDefault(cccv => cccv.RunName == targetViewName);
            int newIdx = CachedContentCollectionViews.IndexOf(targetedView);
            for (int i = 0; i < itemsToMove.Count; ++i)
            {
                // Moving up: each pass moves the source view at oldIdx to newIdx, then both
                // advance so the next adjacent source view lands right after it. Example: [T, S1,
                // S2] with oldIdx 1 and newIdx 0 gives [S1, T, S2], then Move(2, 1) gives [S1, S2,
                // T].
                if (oldIdx > newIdx)
                {
                    CachedContentCollectionViews.Move(oldIdx, newIdx);
                    oldIdx++;
                    newIdx++;
                }
                else
                {
                    // Moving down with one source view: [S, X, T] with oldIdx 0 and newIdx 2 calls
                    // Move(0, 2), giving [X, T, S], so the source lands just after the target.
                    CachedContentCollectionViews.Move(oldIdx, newIdx - 1 + itemsToMove.Count);
                }
            }
        }

        private void OnCloseContentView(Object content)
        {
            RunMenuChildItemViewModel runItemViewModel = (RunMenuChildItemViewModel)content;
            // Matched with == against the child's view. No other view is made visible, so closing
            // the only visible view leaves none shown.
            RunViewModelBase viewToClose = CachedContentCollectionViews.FirstOrDefault(c => c == runItemViewModel.RunItemViewModel);
            if (viewToClose != null)
            {
                viewToClose.IsVisible = false;
            }
        }

        private void OnRemoveContentFromCollection(Object content)
        {
            foreach (RunMenuChildItemViewModel cachedview in ((RunMenuItemViewModel)content).Children)
                CachedContentCollectionViews.Remove(cachedview.RunItemViewModel);

            // Clears the remembered selection once the cache is empty, so collapsing multi-view
            // then shows nothing.
            if (CachedContentCollectionViews.Count <= 0)
                _latestSelectedInMultiView = null;
        }
        #endregion Methods
    }
}
