using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.GUI.Plugin.Controls.Fillings;
using OBNELIN.Marker.VectorGraphicElement.GUI;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	/// <summary>
	/// Settings of a new or edited path: index, start location, pen, execution sequences and
	/// fillings.
	/// </summary>
	public partial class AddPathView : BaseVectorGraphicElementView
	{
		public AddPathView()
		{
			InitializeComponent();
		}

		public IDictionary<int, (bool, MarkerPen)> PenNumberResolutionMap { get; set; }

		public int DefaultPenNumber { get; set; }

		public int? PenNumber { get; set; }

		public int Index { get; set; }

		public int MaxIndex { get; set; }

		public ObservableCollection<ExecutionSequenceViewModel> ExecutionSequences { get; } = new ObservableCollection<ExecutionSequenceViewModel>();

		/// <summary>
		/// The counts shown on the tabs; index 1 is the number of fillings.
		/// </summary>
		public int[] TabNumbers { get; set; } = new int[2];

		public FillingView FillingView { get; set; }

		public bool HasFilling { get; set; }

		public dvec3 Location { get; set; }

		public bool ShowLength { get; set; }

		public Action ApplyFillingRequested { get; set; }

		/// <summary>
		/// Takes the current fillings' count into the tab numbers.
		/// </summary>
		public void UpdateFillingHash()
		{
			HasFilling = FillingView?.Fillings.Count > 0;
		}
	}
}
