/*
 * Holds one row of well view models and keeps SelectedWells in step with their IsSelected flags.
 * The constructor subscribes to item-level change notifications from Wells. The handler adds a
 * well to SelectedWells when it becomes selected and removes it when it is deselected. CleanUp
 * detaches that handler.
 */
using Obnodex.Core.DataClasses;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
namespace Obnodex.WellAssignments.ViewModels
{
    public class WellRowViewModel : ViewModelBase, IChildrenDisposableViewModel
    {
        #region Properties
        public FullyObservableCollection<WellViewModel> Wells
        {
            get => _wells;
            set
            {
                if (_wells != value)
                {
                    _wells = value;
                    NotifyOnPropertyChanged(nameof(Wells));
                }
            }
        }
        private FullyObservableCollection<WellViewModel> _wells = new();

        /// <summary>
        /// Get/set <see cref="ObservableCollection{T}"/>
        /// </summary>
        public ObservableCollection<WellViewModel> SelectedWells { get; set; } = new();

        #endregion

        #region Constructors

        public WellRowViewModel()
        {
            // Only the collection present at construction is hooked. A collection later assigned
            // through the Wells setter is not subscribed.
            Wells.ItemPropertyChanged += Wells_ItemPropertyChanged;
        }

        /// <summary>
        /// Destructor for <see cref="WellRowViewModel"/>
        /// </summary>
        ~WellRowViewModel()
        {
        }
        #endregion

        #region Events       

        private void  Wells_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(WellViewModel.IsSelected))
            {
                // The sender is copied to a list and indexed by CollectionIndex to find the well
                // that changed.
                if (sender is ICollection<WellViewModel> wells)
                {
                    var itemUpdated = wells.ToList()[e.CollectionIndex];
                    if (itemUpdated.IsSelected)
                    {
                        SelectedWells.Add(itemUpdated);
                    }
                    else
                    {
                        // Removal checks membership first, so deselecting a well that is not
                        // listed has no effect.
                        if (SelectedWells.Contains(itemUpdated))
                        {
                            SelectedWells.Remove(itemUpdated);
                        }
                    }
                }
            }
        }
        #endregion
        #region Cleanup
        public void CleanUp()
        {
            // This should be called before the row is discarded so the collection no longer
            // references this view model.
            Wells.ItemPropertyChanged -= Wells_ItemPropertyChanged;
        }
        #endregion

    }
}
