/*
 * Shows a dialog automation for a variable value and reports the outcome through a callback taking
 * a flag and a string.
 */
using System;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.JobElement
{
	public interface IDialogAutomationService
	{
		void Show(BaseDialogAutomation dialogAutomation, string variableValue, Action<bool, string> callback);
	}
}
