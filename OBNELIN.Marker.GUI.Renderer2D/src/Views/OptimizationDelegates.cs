namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	/// <summary>
	/// The optimization steps OptimizeOnAllLevels runs on each selected layer, path and command.
	/// </summary>
	public delegate void OptimizeLayer(LayerViewModel layerViewModel);

	public delegate void OptimizePath(PathViewModel pathViewModel);

	public delegate void OptimizeCommands();
}
