/*
 * Carries a single settable value of any type as event data.
 */
using System;

namespace OBNELIN.Marker.GUI.Renderer2D
{
	public class GenericEventArgs<T> : EventArgs
	{
		public T Value { get; set; }
	}
}
