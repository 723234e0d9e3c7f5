using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace MelvoVia.Wpf.Helpers {

    /// <summary>
    /// Base class for objects whose properties the views bind to.
    /// </summary>
    public class NotificationObject : INotifyPropertyChanged {

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A null name tells the bindings that every property changed.
        /// </summary>
        protected virtual void RaisePropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises the member read on this object, so () => Project.OutputSettings.DataFile raises
        /// "Project": that is the name a binding to the nested path listens to here.
        /// </summary>
        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression) {
            var member = (MemberExpression)propertyExpression.Body;
            while (member.Expression is MemberExpression parent) {
                member = parent;
            }
            RaisePropertyChanged(member.Member.Name);
        }
    }
}
