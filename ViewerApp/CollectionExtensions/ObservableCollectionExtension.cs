/*
 * Extension methods on ObservableCollection: one inserts ApplicationCatalog items so they stay
 * ordered by display name, and the other removes every item that matches a predicate.
 */
using System;
using System.Collections.ObjectModel;
using ViewerApp.Toolbar;

namespace CollectionExtensions
{
    public static class ObservableCollectionExtension
    {
        public static void SortedInsert(this ObservableCollection<ApplicationCatalog> collection, ApplicationCatalog item)
        {
            if (collection.Count == 0)
            {
                collection.Add(item);
                return;
            }
            bool wasAdded = true;
            for (int i = 0; i < collection.Count; ++i)
            {
                // Inserts before the first item whose name sorts after the new one, ignoring case,
                // so equal names keep their insertion order; e.g. beta inserted into alpha, Gamma
                // lands at index 1.
                if (String.Compare(collection[i].DisplayName, item.DisplayName, StringComparison.OrdinalIgnoreCase) >= 1)
                {
                    collection.Insert(i, item);
                    wasAdded = false;
                    break;
                }
            }
            // wasAdded stays true when no later name was found, so the item is appended at the
            // end.
            if (wasAdded) collection.Add(item);
        }

        public static void RemoveAll<T>(this ObservableCollection<T> collection, Func<T, bool> predicate)
        {
            // Walking backwards keeps the indexes of unvisited items stable when RemoveAt shifts
            // the items after it.
            for (int i = collection.Count - 1; i >= 0; i--)
            {
                if (predicate(collection[i])) collection.RemoveAt(i);
            }
        }
    }
}
