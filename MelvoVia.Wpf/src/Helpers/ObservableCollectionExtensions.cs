using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MelvoVia.Wpf.Helpers {

    public static class ObservableCollectionExtensions {

        /// <summary>
        /// Sorts in place (stable) by moving the items, so bound views stay attached.
        /// </summary>
        public static void Sort<T>(this ObservableCollection<T> collection, Comparison<T> comparison) {
            var sorted = collection.OrderBy(item => item, Comparer<T>.Create(comparison)).ToList();
            for (int i = 0; i < sorted.Count; i++) {
                collection.Move(collection.IndexOf(sorted[i]), i);
            }
        }
    }
}
