/*
 * Mirrors user settings in a second class whose three free-text settings (calibration order,
 * calibration settings, mark settings) are stored as Base64 of their UTF-8 bytes, while path,
 * provider and workspace are copied unchanged; explicit casts convert in each direction.
 */
using System.Text;

namespace OBNELIN.ScanfieldManager
{
	public class UserSettings
	{
		public string DatabasePath { get; set; }
		public string ImageProvider { get; set; }
		public string SelectedWorkspace { get; set; }
		public string CalibrationOrder { get; set; }
		public string CalibrationSettings { get; set; }
		public string MarkSettings { get; set; }

		/// <summary>
		/// Null or empty input decodes an empty Base64 string to zero bytes, so the result is ""
		/// rather than null.
		/// </summary>
		private static string FromBase64(string input)
        {
			byte[] bytes = System.Convert.FromBase64String(string.IsNullOrEmpty(input) ? "" : input);
			return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// A null source still yields a new instance, with every property left null.
		/// </summary>
		public static explicit operator UserSettings(UserSettingsBase64 v)
		{
			UserSettings result = new UserSettings();
			if (v != null)
			{
				result.DatabasePath = v.DatabasePath;
				result.ImageProvider = v.ImageProvider;
				result.SelectedWorkspace = v.SelectedWorkspace;
				result.CalibrationOrder = FromBase64(v.CalibrationOrder);
				result.CalibrationSettings = FromBase64(v.CalibrationSettings);
				result.MarkSettings = FromBase64(v.MarkSettings);
			}
			return result;
		}
	}

	public class UserSettingsBase64
	{
		public string DatabasePath { get; set; }
		public string ImageProvider { get; set; }
		public string SelectedWorkspace { get; set; }
		public string CalibrationOrder { get; set; }
		public string CalibrationSettings { get; set; }
		public string MarkSettings { get; set; }

		/// <summary>
		/// Null or empty input is encoded as "", so a null setting comes back as "" after a round
		/// trip; for example "ab" gives bytes 0x61 0x62 and encodes to "YWI=".
		/// </summary>
		private static string ToBase64(string input)
        {
			var bytes = Encoding.UTF8.GetBytes(string.IsNullOrEmpty(input) ? "" : input);
			return System.Convert.ToBase64String(bytes);
		}

		public static explicit operator UserSettingsBase64(UserSettings v)
		{
			UserSettingsBase64 result = new UserSettingsBase64();
			if (v != null)
			{
				result.DatabasePath = v.DatabasePath;
				result.ImageProvider = v.ImageProvider;
				result.SelectedWorkspace = v.SelectedWorkspace;
				result.CalibrationOrder = ToBase64(v.CalibrationOrder);
				result.CalibrationSettings = ToBase64(v.CalibrationSettings);
				result.MarkSettings = ToBase64(v.MarkSettings);
			}
			return result;
		}
	}
}
