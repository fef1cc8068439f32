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
	/// Settings of a new or edited layer: index, pen, execution sequences, fillings and, for a text
	/// layer, the text settings.
	/// </summary>
	public partial class AddLayerView : BaseVectorGraphicElementView
	{
		public AddLayerView()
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

		public string Label { get; set; }

		public bool LayerShouldMark { get; set; } = true;

		public bool IsTextLayer { get; set; }

		public bool IsNewLayer { get; set; }

		public TextSettingView TextSettingView { get; set; }
	}
}
