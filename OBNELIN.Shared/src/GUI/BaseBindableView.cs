using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace OBNELIN.Shared.GUI
{
    /// <summary>
    /// User control that is its own binding source: properties set through SetProperty notify
    /// bound controls.
    /// </summary>
    public class BaseBindableView : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and raises PropertyChanged; returns false and raises nothing when the
        /// value is unchanged.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected bool SetProperty<T, TProperty>(ref T storage, T value, Expression<Func<TProperty>> propertyExpression)
            => SetProperty(ref storage, value, PropertyName(propertyExpression));

        public void RaisePropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public void RaisePropertyChanged<TProperty>(Expression<Func<TProperty>> propertyExpression)
            => RaisePropertyChanged(PropertyName(propertyExpression));

        private static string PropertyName<TProperty>(Expression<Func<TProperty>> propertyExpression)
            => ((MemberExpression)propertyExpression.Body).Member.Name;
    }
}
