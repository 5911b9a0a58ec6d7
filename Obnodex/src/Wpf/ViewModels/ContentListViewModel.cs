/*
 * Keeps the shared list of run views shown in the content area and decides which of them are
 * visible. Messenger messages drive most changes: menu items add or remove their child runs,
 * expand and close requests toggle visibility, drag and drop reorders runs by name, and rename
 * messages rewrite RunName on matching views. The most recent selection is kept in
 * _latestSelectedInMultiView, so leaving multi-view can fall back to showing just that view. In
 * single view, ContentViewVisibilityHandler hides every other view before showing the chosen one;
 * in multi-view it only adds to the visible set.
 */
using Obnodex.Core.DataClasses;
using System;
using System.Collections.Generic;
using System.Linq;
using Obnodex.Core.Messenger;
using System.Diagnostics;
using System.Windows.Controls;

namespace Obnodex.Wpf.ViewModels
{
    public class ContentListViewModel : ViewModelBase
    {
        #region Properties
        /// <summary>
        /// Holds the run views. AddContentToCacheCollection skips items that Contains already
        /// finds, so that path does not add the same view twice.
        /// </summary>
        private FullyObservableCollection<RunViewModelBase> _cachedContentCollectionViews = new FullyObservableCollection<RunViewModelBase> ();
        /// <summary>
        /// Collection of RunViewModel
        /// There will be one RunViewModel for each Run.
        /// </summary>
        public FullyObservableCollection<RunViewModelBase> CachedContentCollectionViews
        {
            get
            {
                return _cachedContentCollectionViews;
            }

            set
            {
                // Because of the equality guard, assigning the same instance raises no
                // PropertyChanged.
                if (_cachedContentCollectionViews != value)
                {
                    _cachedContentCollectionViews = value;
                    this.NotifyOnPropertyChanged("CachedContentCollectionViews");
                }
            }
        }

        /// <summary>
        /// True while several run views may be shown at once. It is set from the MultiViewSelect
        /// payload and picks the branch taken in ContentViewVisibilityHandler.
        /// </summary>
        private bool _multiView;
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
                    this.NotifyOnPropertyChanged("MultiView");
                }
            }
        }

        /// <summary>
        /// Starts vertical, and each MultiViewOrientationChange message flips it between Vertical
        /// and Horizontal.
        /// </summary>
        private Orientation _orientation = Orientation.Vertical;
        public Orientation Orientation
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
                    this.NotifyOnPropertyChanged("Orientation");
                }
            }
        }

        #endregion

        #region Constructor
        public ContentListViewModel ()
            :base ()
        {
            // Each message name is routed to one handler below. The handlers cast their payload
            // directly, so a sender passing a different type makes the cast throw
            // InvalidCastException.
            MessengerService.Instance.Subscribe("ExpandContentView", OnExpandContent);
            MessengerService.Instance.Subscribe("RemoveRun", OnRemoveContentFromCollection);
            MessengerService.Instance.Subscribe("CloseContentView", OnCloseContentView);
            MessengerService.Instance.Subscribe("MultiViewSelect", OnMultiViewChange);
            MessengerService.Instance.Subscribe("MultiViewOrientationChange", OnMultiViewOrientationChange);
            MessengerService.Instance.Subscribe("ReOrderContentView", OnReOrderContentView);
            MessengerService.Instance.Subscribe("NewRunsAdded", OnNewRunsAdded);
            MessengerService.Instance.Subscribe("RunNameChange", OnRunNameChanged);
        }
        #endregion

        #region Commands

        #endregion

        #region Methods
        /// <summary>
        /// This handles whether the content should be active and displayed onto the UI
        /// </summary>
        /// <param name="content"></param>
        /// <param name="insertPosition"></param>
        public bool ContentViewVisibilityHandler (RunViewModelBase content, int insertPosition = -1)
        {
            // This is recorded before either branch runs, even when the lookup below fails, so a
            // later switch out of multi-view shows this request.
            _latestSelectedInMultiView = content;

            if (this._multiView)
            {
                // A match needs the same runtime type and the same RunName, so a different
                // instance describing the same run still resolves to the cached view.
                var requestedView = CachedContentCollectionViews.FirstOrDefault(vc => content.GetType() == vc.GetType() &&
                                                                                      content.RunName == vc.RunName);

                // When the view is already cached and visible, nothing changes and the request
                // counts as handled.
                if (content == requestedView)
                {
                    if (content.IsVisible)
                        return true;
                }

                // A missing match is ignored and the method still returns true. Other visible
                // views stay visible.
                if(requestedView != null)
                    requestedView.IsVisible = true;
            }
            else
            {
                var requestedContent = CachedContentCollectionViews.FirstOrDefault(vc => content.GetType() == vc.GetType() &&
                                                                               content.RunName == vc.RunName);
                // Unlike multi-view, single view reports a failed lookup by returning false.
                if (requestedContent == null)
                {
                    Trace.WriteLine ("Err Finding requestedView, {0}", content.RunName);
                    return false;
                }

                // If the requested view is already the only visible one, returning false signals
                // that nothing changed. If several are visible, the code falls through and
                // collapses them to just this one.
                if (requestedContent.IsVisible)
                {
                    // switching between multiview-singleview-multiview clears the visible flag on the active tab. Ensure that there is atleast one tab visible
                    if (CachedContentCollectionViews.Count(c => c.IsVisible) <= 1)
                        return false;
                }

                // Hiding every view and then showing the match leaves one visible view. For
                // example, with A and B visible and B requested, both are set to false and then B
                // is set to true.
                foreach (var connectedView in CachedContentCollectionViews)
                    connectedView.IsVisible = false;

                requestedContent.IsVisible = true;
            }
            return true;
        }

        /// <summary>
        /// This add the content to the DataCached collection
        /// </summary>
        public void AddContentToCacheCollection (RunMenuItemViewModel content, int insertPosition = -1)
        {
            // Only each child's RunItemViewModel is cached; the parent menu item itself is not
            // stored.
            foreach(var runMenuChild in content.Children)
            {
                RunViewModelBase contentRun = runMenuChild.RunItemViewModel;
                if (!this._cachedContentCollectionViews.Contains (contentRun))
                {
                    this._cachedContentCollectionViews.Add (contentRun);
                }
            }
        }

        /// <summary>
        /// Undo and Redo helper
        /// </summary>
        /// <param name="state"></param>
        public object HistoryActionHelper(Object state)
        {
            object ret = null;

            // The payload type selects the mode. The two tuple types are distinct, so at most one
            // branch runs, and null is returned when no visible view has that run name.
            if (state.GetType() == typeof(Tuple<string, object>))
            {
                Tuple<string, object> content = (Tuple<string, object>)state;

                foreach (RunViewModelBase rvmb in CachedContentCollectionViews)
                {
                    // Only visible views of the named run take part. If more than one matches, the
                    // last result wins.
                    if (rvmb.IsVisible == true && rvmb.RunName == content.Item1)
                    {
                        ret = rvmb.HistoryAction(content.Item2);
                    }
                }
            }

            if (state.GetType() == typeof(Tuple<string, string>))
            {
                Tuple<string, string> content = (Tuple<string, string>)state;

                foreach (RunViewModelBase rvmb in CachedContentCollectionViews)
                {
                    if (rvmb.IsVisible == true && rvmb.RunName == content.Item1)
                    {
                        // The result becomes a string paired with the run name, so the caller gets
                        // back a tuple of the same shape it passed in.
                        string nameBeforeHistoryAction = rvmb.HistoryAction(content.Item2).ToString();
                        ret = Tuple.Create(content.Item1, nameBeforeHistoryAction);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Run name change handler
        /// </summary>
        /// <param name="content"></param>
        public void UpdateCachedCollectionWithContentNameChange (Tuple<string, string> content)
        {
            string oldName = content.Item1;
            string newName = content.Item2;

            // Every view carrying the old name is renamed. This keeps all views of one run under a
            // single name, which OnReOrderContentView relies on when it matches by name.
            var contentToBeUpdated = this.CachedContentCollectionViews.Where(c => c.RunName == oldName);

            if(contentToBeUpdated != null)
            {
                foreach(var content_subunit in contentToBeUpdated)
                {
                    content_subunit.RunName = newName;
                }
            }
        }
        #endregion

        #region  Observers for Messenger
        private void OnExpandContent (object content)
        {
            // The payload must be a menu child item, and its run view becomes the latest
            // selection.
            RunViewModelBase contentRun = ((RunMenuChildItemViewModel)content).RunItemViewModel;
            this._latestSelectedInMultiView = contentRun;
            // Every visible view other than the expanded one is hidden. The expanded view's own
            // IsVisible is not set here.
            var alreadySelectedRuns = CachedContentCollectionViews.Where (vw => vw.IsVisible);
            foreach(var singleRun in alreadySelectedRuns)
            {
                if (singleRun != contentRun)
                    singleRun.IsVisible = false;
            }
        }

        private void OnMultiViewChange (object obj)
        {
            // The payload is unboxed as bool. Turning multi-view on changes nothing else, while
            // turning it off collapses the display to one view.
            MultiView = (bool)obj;
            if(!MultiView)
            {
                try
                {
                    // Falls back to the view last chosen through ContentViewVisibilityHandler or
                    // OnExpandContent. It is null after the collection was emptied, and then all
                    // views end up hidden.
                    var requestedView = (RunViewModelBase)this._latestSelectedInMultiView;

                    foreach (var singleRun in CachedContentCollectionViews)
                        singleRun.IsVisible = false;

                    if (requestedView != null)
                        requestedView.IsVisible = true;

                    // Listeners get the view now shown. They get null when none was remembered or
                    // when any step threw.
                    MessengerService.Instance.NotifyColleagues("MultiViewResponse", requestedView);
                }
                catch (Exception)
                {
                    MessengerService.Instance.NotifyColleagues("MultiViewResponse", null);
                }
            }
        }

        private void OnMultiViewOrientationChange(object obj)
        {
            // The payload is ignored, so the message acts as a toggle.
            if (this.Orientation == Orientation.Horizontal)
            {
                Orientation = Orientation.Vertical;
            }
            else
            {
                Orientation = Orientation.Horizontal;
            }
        }

        private void OnNewRunsAdded(object obj)
        {
            AddContentToCacheCollection((RunMenuItemViewModel)obj);
        }

        private void OnRunNameChanged(object obj)
        {
            UpdateCachedCollectionWithContentNameChange((Tuple<string, string>)obj);
        }

        private void OnReOrderContentView(object obj)
        {
            // Item1 holds the dragged run name and Item2 the drop-target run name. Views are
            // matched by name, not by reference.
            var dragDropData = obj as Tuple<string, string>;

            string source = dragDropData.Item1;
            string target = dragDropData.Item2;

            // toMove is used only for its count, the number of views sharing the source name,
            // which sets how many single-step moves follow. The index arithmetic assumes those
            // views sit next to each other.
            List<RunViewModelBase> toMove = CachedContentCollectionViews.Select(cl => cl).Cast<RunViewModelBase>()
                                                            .Where(vm => vm.RunName == source).ToList();
            var sourceObject = this.CachedContentCollectionViews.FirstOrDefault(cccv => cccv.RunName == source);
            int sourceIndex = this.CachedContentCollectionViews.IndexOf(sourceObject);

            var targetObject = this.CachedContentCollectionViews.FirstOrDefault(cccv => cccv.RunName == target);
            int targetIndex = this.CachedContentCollectionViews.IndexOf(targetObject);

            // Moving up: for [A1,B1,B2] with source B and target A, sourceIndex is 1 and
            // targetIndex is 0. Move(1,0) gives [B1,A1,B2], the indices step to 2 and 1, and
            // Move(2,1) gives [B1,B2,A1].
            for (int i = 0; i < toMove.Count; i++)
            {
                if (sourceIndex > targetIndex)
                {
                    this.CachedContentCollectionViews.Move(sourceIndex, targetIndex);
                    sourceIndex++; 
                    targetIndex++;
                }
                else
                {
                    // Moving down, sourceIndex stays fixed because each move pulls the next source
                    // view into that slot. For [A1,A2,B1,B2] with source A and target B, two
                    // Move(0,3) calls give [A2,B1,B2,A1] and then [B1,B2,A1,A2].
                    this.CachedContentCollectionViews.Move(sourceIndex, targetIndex + toMove.Count - 1);
                }
            }
        }
        
        private void OnCloseContentView(object content)
        {
            RunMenuChildItemViewModel contentRun = (RunMenuChildItemViewModel)content;
            // The view is matched by reference, so a view not in the cache is ignored. Closing
            // only hides the view; it stays cached.
            var requestedContent = CachedContentCollectionViews.FirstOrDefault(c => c == contentRun.RunItemViewModel);

            if (requestedContent != null)
                requestedContent.IsVisible = false;
        }

        private void OnRemoveContentFromCollection(object content)
        {
            RunMenuItemViewModel parentContent = (RunMenuItemViewModel)content;
            foreach(var c in parentContent.Children)
            {
                // Collection.Remove returns false for an item not present, so a child whose view
                // is not cached is skipped.
                this.CachedContentCollectionViews.Remove((c as RunMenuChildItemViewModel).RunItemViewModel);
            }

            // If last content is deleted, peak content display turns invalid. Flushing it
            if(this.CachedContentCollectionViews.Count <= 0)
            {
                // With nothing cached, clearing the reference stops OnMultiViewChange from
                // re-showing a removed view. While other views remain, the reference is kept as it
                // is.
                this._latestSelectedInMultiView = null;
            }
        }
        #endregion

        #region Private variables
        /// <summary>
        /// Typed as object, but assigned only a RunViewModelBase or null in this class, and read
        /// back in OnMultiViewChange.
        /// </summary>
        private object _latestSelectedInMultiView;
        #endregion
    }

}
