/*
 * Base class for change notification. Subclasses raise PropertyChanged either by name or with a
 * lambda such as () => Name, whose property name is read from the expression tree. The event is
 * raised only when it has subscribers.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace BLECommServer
{
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        protected virtual void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        protected virtual
        void NotifyPropertyChanged<T>(System.Linq.Expressions.Expression<Func<T>> property)
        {
            NotifyPropertyChanged(GetPropertyName(property));
        }


        public static string GetPropertyName<T>(System.Linq.Expressions.Expression<Func<T>> property)
        {
            // The cast throws if the lambda body is not a member access. A field access passes the
            // cast but fails the PropertyInfo test below.
            var memberExpr = (System.Linq.Expressions.MemberExpression)property.Body;
            var propertyInfo = memberExpr.Member as System.Reflection.PropertyInfo;
            if (propertyInfo == null)
            {
                throw new ArgumentException("The lambda expression 'property' should point to a valid Property");
            }

            return propertyInfo.Name;
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
