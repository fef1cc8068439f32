/*
 * Edits a laser-on command's pulse count, time and mode. The getters pass values through
 * GetMaskedProperty, and the setters signal a command change.
 */
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using QuickConverter;

namespace OBNELIN.Marker.VectorGraphicElement.GUI
{
    /// <summary>
    /// Interaction logic for LaserOnView.xaml
    /// </summary>
    public partial class LaserOnView : BaseVectorGraphicElementView, IHelpView
    {
        private int? _pulses;
        private double? _time;
        private LaserOnMode? _mode;

        public int? Pulses
        {
            get => GetMaskedProperty(_pulses);
            set => SetPropertyInvokeCommandChanged(ref _pulses, value);
        }

        public double? Time
        {
            get => GetMaskedProperty(_time);
            set => SetPropertyInvokeCommandChanged(ref _time, value);
        }

        public LaserOnMode? Mode
        {
            get => GetMaskedProperty(_mode);
            set => SetPropertyInvokeCommandChanged(ref _mode, value);
        }

        public bool ShowTrailingZeros { get => true; }

        public LaserOnView()
        {
            DataContext = this;

            // Changing these values does not request a re-render.
            DoRerender = false;

            // LaserOnMode is registered with QuickConverter's tokenizer before InitializeComponent
            // parses the XAML, so binding expressions there can name the enum.
            EquationTokenizer.AddNamespace(typeof(LaserOnMode));
            InitializeComponent();
        }

        public string GetHelpID() => "nameddest_Table_029";
    }
}
