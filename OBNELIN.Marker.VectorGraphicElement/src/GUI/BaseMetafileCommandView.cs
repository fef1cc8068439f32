using System;
using System.Runtime.CompilerServices;
using OBNELIN.Marker.Common;
using OBNELIN.Shared.GUI;

namespace OBNELIN.Marker.VectorGraphicElement.GUI
{
    /// <summary>
    /// Base of the settings views a metafile command shows: a change to a property marks it as
    /// edited in <see cref="Mask"/> (when several commands are edited at once) and is reported
    /// through <see cref="CommandChanged"/>.
    /// </summary>
    public class BaseMetafileCommandView : BaseBindableView
    {
        public PropertyMask Mask { get; set; }

        /// <summary>Called after each change of the command's values.</summary>
        public Action<bool> CommandChanged { get; set; }

        /// <summary>Whether a change of the command needs the element drawn again.</summary>
        public bool DoRerender { get; set; } = true;

        /// <summary>The value, or the default (nothing shown) while the edited commands differ in it.</summary>
        protected T GetMaskedProperty<T>(T value, Type callerType = null, [CallerMemberName] string propertyName = null)
        {
            if (Mask == null || !Mask.PropertyMap.TryGetValue(Mask.GetPropertyFullName(callerType ?? GetType(), propertyName), out var flag))
                return value;
            return flag.HasFlag(MultipleValuesFlag.MultipleValues) && !flag.HasFlag(MultipleValuesFlag.Modified) ? default : value;
        }

        protected bool SetPropertyInvokeCommandChanged<T>(ref T storage, T value, Type callerType = null, [CallerMemberName] string propertyName = null)
        {
            if (!SetProperty(ref storage, value, propertyName))
                return false;
            Mask?.AddFlag(Mask.GetPropertyFullName(callerType ?? GetType(), propertyName), MultipleValuesFlag.Modified);
            InvokeCommandChanged();
            return true;
        }

        public void InvokeCommandChanged()
        {
            OnCommandChanged();
            CommandChanged?.Invoke(false);
        }

        protected virtual void OnCommandChanged() { }
    }
}
