/*
 * Relays each held item's property change as one collection-level event that carries the item's
 * current index; items that also implement INotifyPropertyChanging have their property changing
 * relayed too. A handler is attached when an item enters by construction, insert or replacement,
 * and detached when it leaves by replacement, removal or clear, so items that have left no longer
 * reach the collection's listeners. Null items are skipped on both sides.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Obnodex.Core.DataClasses
{
    /// <summary>
    /// An ObservableCollection that also reports the property changes of its items, with the
    /// collection as sender and the item's index. An item's change does not raise CollectionChanged.
    /// </summary>
    public class FullyObservableCollection<T> : ObservableCollection<T> where T : INotifyPropertyChanged
    {
        public event EventHandler<ItemPropertyChangedEventArgs> ItemPropertyChanged;

        public event EventHandler<ItemPropertyChangingEventArgs> ItemPropertyChanging;

        public FullyObservableCollection()
        {
        }

        /// <summary>
        /// The base constructor fills the list without calling InsertItem, so the initial items
        /// have to be attached here.
        /// </summary>
        public FullyObservableCollection(IEnumerable<T> items) : base(items)
        {
            foreach (var item in this)
            {
                Attach(item);
            }
        }

        public void ForEach(Action<T> action)
        {
            foreach (var item in this)
            {
                action(item);
            }
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            Attach(item);
        }

        protected override void SetItem(int index, T item)
        {
            // Detach has to come first, because after base.SetItem, this[index] already returns
            // the new item.
            Detach(this[index]);
            base.SetItem(index, item);
            Attach(item);
        }

        protected override void RemoveItem(int index)
        {
            Detach(this[index]);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            // Detaches before base.ClearItems empties the list, while the old items can still be
            // enumerated.
            foreach (var item in this)
            {
                Detach(item);
            }
            base.ClearItems();
        }

        private void Attach(T item)
        {
            if (item == null)
            {
                return;
            }
            item.PropertyChanged += Item_PropertyChanged;
            if (item is INotifyPropertyChanging changing)
            {
                changing.PropertyChanging += Item_PropertyChanging;
            }
        }

        private void Detach(T item)
        {
            if (item == null)
            {
                return;
            }
            item.PropertyChanged -= Item_PropertyChanged;
            if (item is INotifyPropertyChanging changing)
            {
                changing.PropertyChanging -= Item_PropertyChanging;
            }
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // IndexOf is a linear search by equality, so each relayed change costs time in
            // proportion to the count. An item held twice was attached twice, so it raises two
            // events, both with the first matching index.
            ItemPropertyChanged?.Invoke(this, new ItemPropertyChangedEventArgs(IndexOf((T)sender), e.PropertyName));
        }

        private void Item_PropertyChanging(object sender, PropertyChangingEventArgs e)
        {
            ItemPropertyChanging?.Invoke(this, new ItemPropertyChangingEventArgs(IndexOf((T)sender), e.PropertyName));
        }
    }

    public class ItemPropertyChangedEventArgs : PropertyChangedEventArgs
    {
        public ItemPropertyChangedEventArgs(int index, string name) : base(name)
        {
            CollectionIndex = index;
        }

        /// <summary>
        /// The position of the item when its change was relayed; later inserts or removals can
        /// shift it.
        /// </summary>
        public int CollectionIndex { get; }
    }

    public class ItemPropertyChangingEventArgs : PropertyChangingEventArgs
    {
        public ItemPropertyChangingEventArgs(int index, string name) : base(name)
        {
            CollectionIndex = index;
        }

        public int CollectionIndex { get; }
    }
}
