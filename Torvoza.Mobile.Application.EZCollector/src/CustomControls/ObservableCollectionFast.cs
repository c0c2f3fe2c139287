using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class ObservableCollectionFast<T> : ObservableCollection<T>
    {
        public ObservableCollectionFast() : base() { }
        public ObservableCollectionFast(IEnumerable<T> collection) : base(collection) { }
        public ObservableCollectionFast(List<T> list) : base(list) { }

        /// <summary>
        /// Add a list of items in a bulk 
        /// </summary>
        /// <remarks>This triggers a single NotifyCollectionChangedAction.Reset event
        /// rather than one event per added item.
        /// </remarks>
        /// <param name="collection">the items to add</param>
        public virtual void AddRange(IEnumerable<T> collection)
        {
            // A null collection is ignored and raises no events.
            if (collection == null) return;

            foreach (T item in collection)
            {
                // Writing to Items skips the per-item CollectionChanged events. The single Reset
                // below makes listeners reload the whole list.
                Items.Add(item);
            }

            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));

            // Count and Item[] are raised on the calling thread, but the Reset is queued to the
            // main thread. Listeners may see the Reset after this method returns.
            Device.BeginInvokeOnMainThread(() =>
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset))
            );
        }

        /// <summary>
        /// Remove a list of items in bulk
        /// </summary>
        /// <remarks>This triggers a single NotifyCollectionChangedAction.Reset event
        /// rather than one event per removed item.
        /// </remarks>
        /// <param name="collection">the collection of items to remove</param>
        public virtual void RemoveRange(IEnumerable<T> collection)
        {
            if (collection == null) return;

            bool itemsRemoved = false;
            foreach (T item in collection)
            {
                if (Items.Remove(item)) itemsRemoved = true;
            }

            // Events are raised only if at least one item was found. Remove drops just the first
            // equal match for each input item.
            if (itemsRemoved)
            {
                OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));

                Device.BeginInvokeOnMainThread(() =>
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset))
                );
            }
        }
    }
}
