/*
 * Raises PropertyChanged with the name read from a lambda such as () => Name.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace BranoVio.Infrastructure
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged<T>(Expression<Func<T>> property)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                // The lambda body must be a member access, or this cast throws.
                handler(this, new PropertyChangedEventArgs(((MemberExpression)property.Body).Member.Name));
            }
        }
    }
}
