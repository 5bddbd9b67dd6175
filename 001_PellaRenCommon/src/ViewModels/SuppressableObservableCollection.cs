/*
 * Adds a bulk insert to an observable collection that raises one collection-changed notification
 * for a whole range instead of one per item.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace PellaRen.Common.ViewModels
{
    public class SuppressableObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>
    {
        private bool suppress = false;

        protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (!suppress)
                base.OnCollectionChanged(e);
        }

        public void AddRange(IEnumerable<T> list)
        {
            if (list == null)
                throw new ArgumentNullException("list");

            // While this flag is set, each Add below raises no collection-changed event.
            suppress = true;

            foreach (T item in list)
            {
                Add(item);
            }
            suppress = false;
            // A Reset names no items, so listeners re-read the whole collection.
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
