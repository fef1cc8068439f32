/*
 * WPF validation rule that ignores the value it is given and fails with a warning about lost
 * references only while the static IsOldId and IsRuleEnabled flags are both true.
 */
using System.Globalization;
using System.Windows.Controls;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
	public class IdValidationRule : ValidationRule
	{
		/// <summary>
		/// Static, so every instance of the rule in every binding reads the same flags.
		/// </summary>
		public static bool IsOldId = false;
		public static bool IsRuleEnabled = true;

		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			if (IsOldId && IsRuleEnabled)
			{
				return new ValidationResult(false, "Attention: When renaming an ID, all job elements referencing the ID will lose that reference.");
			}
			return new ValidationResult(true, null);
		}
	}
}
