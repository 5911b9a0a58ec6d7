/*
 * An ObservableCollection that subscribes to each item's PropertyChanged and re-raises every item
 * property change as a Replace CollectionChanged event for that item. Listeners therefore refresh
 * when an item changes, not only when membership changes. Subscriptions are added and removed in
 * OnCollectionChanged according to the action. ClearItems detaches all items first because the
 * Reset event carries no old items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Jaldevan.Core
{
    public sealed class TrulyObservableCollection<T> : ObservableCollection<T> where T : INotifyPropertyChanged
    {
        public TrulyObservableCollection()
            : base()
        {
        }
        /// <summary>
        /// Adding items one at a time routes each through OnCollectionChanged, which is where its
        /// subscription is attached.
        /// </summary>
        public TrulyObservableCollection(IEnumerable<T> items)
            : this()
        {
            foreach (var item in items)
            {
                this.Add(item);
            }
        }

        /// <summary>
        /// Unsubscribing here is the only place Clear detaches items, since the Reset event's
        /// OldItems is null.
        /// </summary>
        protected override void ClearItems()
        {
            foreach (T item in this)
                item.PropertyChanged -= new PropertyChangedEventHandler(ItemPropertyChanged);
            base.ClearItems();
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Listeners receive the event before the subscriptions are adjusted.
            base.OnCollectionChanged(e);
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                if (e.NewItems != null)
                {
                    foreach (Object item in e.NewItems)
                        ((INotifyPropertyChanged)item).PropertyChanged += new PropertyChangedEventHandler(ItemPropertyChanged);
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                if (e.OldItems != null)
                {
                    foreach (Object item in e.OldItems)
                        ((INotifyPropertyChanged)item).PropertyChanged -= new PropertyChangedEventHandler(ItemPropertyChanged);
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                if (e.OldItems != null)
                {
                    foreach (Object item in e.OldItems)
                        ((INotifyPropertyChanged)item).PropertyChanged -= new PropertyChangedEventHandler(ItemPropertyChanged);
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Replace)
            {
                if (e.OldItems != null)
                {
                    foreach (Object item in e.OldItems)
                        ((INotifyPropertyChanged)item).PropertyChanged -= new PropertyChangedEventHandler(ItemPropertyChanged);
                }
                if (e.NewItems != null)
                {
                    foreach (Object item in e.NewItems)
                        ((INotifyPropertyChanged)item).PropertyChanged += new PropertyChangedEventHandler(ItemPropertyChanged);
                }
            }
        }
        /// <summary>
        /// Raises Replace with the same item as both old and new at its index. That event passes
        /// back through OnCollectionChanged, which removes and re-adds the same handler, leaving
        /// one subscription per occurrence. IndexOf returns the first position if the item is
        /// present more than once.
        /// </summary>
        private void ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyCollectionChangedEventArgs args =
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, sender, sender, IndexOf((T)sender));
            OnCollectionChanged(args);
        }
    }
}
