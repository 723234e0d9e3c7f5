using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace MelvoVia.Wpf.Helpers {

    /// <summary>
    /// An ObservableCollection that can tell its views to reread every item.
    /// </summary>
    public class ExtendedObservableCollection<T> : ObservableCollection<T> {

        public ExtendedObservableCollection() {
        }

        /// <summary>
        /// A null collection gives an empty one.
        /// </summary>
        public ExtendedObservableCollection(IEnumerable<T> collection)
            : base(collection ?? new T[0]) {
        }

        /// <summary>
        /// For items without change notification: the bound views rebuild their rows.
        /// </summary>
        public void Reset() {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
