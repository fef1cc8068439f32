/*
 * A named brightness preset storing one on/off flag and brightness value per channel. IsReadonly
 * controls whether the name can be edited and resets to true whenever the name is set. Clone
 * returns an independent copy, so changing a clone's array slots leaves the source unchanged.
 */
using System;
using System.Linq;
using System.Windows.Input;

using Prism.Commands;
using Prism.Mvvm;

namespace OBNELIN.Marker.IlluminationControllersPlugin
{
    public class PresetValuesPerChannel : BindableBase, ICloneable
    {
        public PresetValuesPerChannel()
        {

        }

        private string name;

        /// <summary>
        /// Starts read-only; something must set it to false to allow renaming.
        /// </summary>
        private bool isReadonly = true;

        // Bool represents: isOn, Double brightness
        private Tuple<bool, double>[] presetPerChannel = Array.Empty<Tuple<bool, double>>();

        public string Name { get => name; set { SetProperty(ref name, value); IsReadonly = true; } }

        /// <summary>
        /// A new command is built on each read; its parameter must be a PresetValuesPerChannel,
        /// which Enter locks again.
        /// </summary>
        public ICommand CommandPressEnter { get => new DelegateCommand<object>((obj) => { PresetValuesPerChannel presetValuesPerChannel = obj as PresetValuesPerChannel; if (!presetValuesPerChannel.IsReadonly) presetValuesPerChannel.IsReadonly = true; } ); }

        public bool IsReadonly { get => isReadonly; set => SetProperty(ref isReadonly, value); } 

        // Bool represents: isOn, Double brightness
        public Tuple<bool, double>[] PresetPerChannel { get => presetPerChannel; set => presetPerChannel = value; }


        public object Clone()
        {
            // Name is assigned before IsReadonly, so the copied flag overrides the true that the
            // Name setter forces.
            return new PresetValuesPerChannel()
            {
                Name = this.Name,
                IsReadonly = this.IsReadonly,
                PresetPerChannel = this.PresetPerChannel.Select(x => new Tuple<bool, double>(x.Item1, x.Item2)).ToArray()
            };
        }
    }
}
