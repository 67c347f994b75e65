/*
 * Stand-in for the Prism.Core package (Prism.Mvvm.PropertySupport): reads the property name out of
 * a `() => Property` expression, for BindableBase.OnPropertyChanged and DelegateCommand.ObservesProperty.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Prism.Mvvm
{
    public static class PropertySupport
    {
        public static string ExtractPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            if (propertyExpression == null)
                throw new ArgumentNullException(nameof(propertyExpression));

            var memberExpression = propertyExpression.Body as MemberExpression;
            var property = memberExpression?.Member as PropertyInfo;
            if (property == null)
                throw new ArgumentException("The expression is not a property access.", nameof(propertyExpression));

            return property.Name;
        }
    }
}
