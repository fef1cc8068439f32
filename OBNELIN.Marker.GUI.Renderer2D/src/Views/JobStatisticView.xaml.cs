using System.Windows.Controls;
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	/// <summary>
	/// Shows the statistics of one job element in the job element settings' statistics tab.
	/// </summary>
	public partial class JobStatisticView : UserControl
	{
		public JobStatisticView()
		{
			InitializeComponent();
		}

		public void SetJobElementStatistics(JobElementStatistics jobElementStatistics)
		{
			DataContext = jobElementStatistics;
		}
	}
}
