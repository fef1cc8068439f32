// H27 temporary probe (deleted before the report): placeholders to reach the method-body errors.
namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	public class AddLayerView : System.Windows.Controls.UserControl { }
	public class AddPathView : System.Windows.Controls.UserControl { }
	public class JobStatisticView : System.Windows.Controls.UserControl { }
	public class FillingView : System.Windows.Controls.UserControl { }
	public class SharedPenSetRefreshingEventArgs : System.EventArgs { }
}
namespace OBNELIN.Marker.GUI.Renderer2D.Controls
{
	public class JobTrafo { }
}
