using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace OBNELIN.Marker.Common.GUI
{
    /// <summary>
    /// Settings view that is its own binding source. With a Mask (several elements edited at
    /// once) a property whose elements hold different values shows empty until the user sets it,
    /// and a set marks the property dirty so it is written to every element.
    /// </summary>
    public class BaseSettingsView : UserControl, INotifyPropertyChanged
    {
        private PropertyMask _mask;

        public event PropertyChangedEventHandler PropertyChanged;

        public PropertyMask Mask
        {
            get => _mask;
            set => SetProperty(ref _mask, value);
        }

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        public void RaisePropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected T GetMaskedProperty<T>(T value, Type callerType = null, [CallerMemberName] string propertyName = null)
        {
            if (Mask == null)
                return value;
            var flag = Mask.PropertyMap[Mask.GetPropertyFullName(callerType ?? GetType(), propertyName)];
            return flag.HasFlag(MultipleValuesFlag.MultipleValues) && !flag.HasFlag(MultipleValuesFlag.Dirty) ? default : value;
        }

        protected bool SetMaskedProperty<T>(ref T storage, T value, Type callerType = null, [CallerMemberName] string propertyName = null)
        {
            if (!SetProperty(ref storage, value, propertyName))
                return false;
            if (Mask != null)
                Mask.AddFlag(Mask.GetPropertyFullName(callerType ?? GetType(), propertyName), MultipleValuesFlag.Dirty);
            return true;
        }

        /// <summary>
        /// Marks a property as set by the user when its value changed in place (for example items
        /// of a collection), and lets bound views read the mask again.
        /// </summary>
        protected void UpdateMask(Type callerType, [CallerMemberName] string propertyName = null)
        {
            if (Mask == null)
                return;
            Mask.AddFlag(Mask.GetPropertyFullName(callerType ?? GetType(), propertyName), MultipleValuesFlag.Dirty);
            RaisePropertyChanged(nameof(Mask));
        }
    }
}
