using System;
using System.Collections.Generic;
using Prism.Mvvm;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// The GUI's preferences; the start-up dialog offers its languages.
    /// </summary>
    public class PreferencesViewModel : BindableBase
    {
        /// <summary>Display name and culture name of each language the GUI ships.</summary>
        public IList<Tuple<string, string>> Languages { get; } = new List<Tuple<string, string>>
        {
            Tuple.Create("English", "en"),
        };
    }
}
