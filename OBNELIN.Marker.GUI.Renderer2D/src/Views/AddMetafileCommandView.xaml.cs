using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.VectorGraphicElement.GUI;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	/// <summary>
	/// Settings of a new metafile command: its kind, its place in the path and the values of the
	/// kind's own settings view, which <see cref="UpdateCommand"/> writes into <see cref="Command"/>.
	/// </summary>
	public partial class AddMetafileCommandView : BaseVectorGraphicElementView
	{
		private Type _commandType;
		private BaseMetafileCommand _command;
		private BaseMetafileCommandView _commandView;
		private dvec3 _lastPosition;

		public AddMetafileCommandView()
		{
			InitializeComponent();
			CommandType = CommandTypes.FirstOrDefault();
		}

		public IDictionary<int, (bool, MarkerPen)> PenNumberResolutionMap { get; set; }

		public int DefaultPenNumber { get; set; }

		public int Index { get; set; }

		public int MaxIndex { get; set; }

		/// <summary>Where the path ends so far, which the new command starts from.</summary>
		public dvec3 LastPosition
		{
			get => _lastPosition;
			set
			{
				_lastPosition = value;
				if (Command != null)
					Command.SegmentEndPointPair = (value, value);
			}
		}

		/// <summary>The kinds of command that can be made: every concrete metafile command.</summary>
		public IList<Type> CommandTypes { get; } = typeof(BaseMetafileCommand).Assembly.GetTypes()
			.Where(x => typeof(BaseMetafileCommand).IsAssignableFrom(x) && !x.IsAbstract && x.IsPublic)
			.OrderBy(x => x.Name)
			.ToList();

		/// <summary>The chosen kind; choosing one makes a new command of it and shows its settings.</summary>
		public Type CommandType
		{
			get => _commandType;
			set
			{
				if (!SetProperty(ref _commandType, value))
					return;
				Command = value == null ? null : InstanceResolver.Create<Func<Type, BaseMetafileCommand>>()(value);
				if (Command != null)
					Command.SegmentEndPointPair = (LastPosition, LastPosition);
				CommandView = Command?.ShowUI("Settings");
			}
		}

		public BaseMetafileCommand Command { get => _command; private set => SetProperty(ref _command, value); }

		public BaseMetafileCommandView CommandView { get => _commandView; private set => SetProperty(ref _commandView, value); }

		/// <summary>Writes the values of the settings view into the command.</summary>
		public void UpdateCommand()
		{
			if (Command != null && CommandView != null)
				Command.ShowUICallback(CommandView);
		}
	}
}
