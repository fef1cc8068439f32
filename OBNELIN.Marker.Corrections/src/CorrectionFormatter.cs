/*
 * Base for correction formatters that hold a FieldCorrection and leave Import, Load and DoSave to
 * subclasses. Save wraps DoSave so the target is written only by copying a finished temporary
 * file, and any failure surfaces as an IOException carrying the file name. LsbPerMicron and
 * VerifyGridDimensions give subclasses a per-axis scale and one error listing every grid size
 * mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace OBNELIN.Marker.Corrections
{
	internal abstract class CorrectionFormatter : ICorrectionFormatter
	{
		protected FieldCorrection _Correction;

		public IEnumerable<CorrectionType> SupportedTypes { get; protected set; }

		public CorrectionFormatter(FieldCorrection fc)
		{
			_Correction = fc;
		}

		/// <summary>
		/// Axes 0 and 1 scale by the correction's CalFactor; any other axis index returns 1.0, so
		/// its values pass unscaled.
		/// </summary>
		protected virtual double LsbPerMicron(int axis)
		{
			switch (axis)
			{
				case 0:
				case 1:
					return _Correction.CalFactor;
				default:
					return 1.0;
			}
		}

		/// <summary>
		/// A null bound skips its check; messages for every failed check are joined by line breaks
		/// and thrown together.
		/// </summary>
		protected virtual void VerifyGridDimensions(int? expectedRows, int? expectedColumns, int? expectedMinLayers, int? expectedMaxLayers)
		{
			StringBuilder sb = new StringBuilder();

			if (expectedRows.HasValue && expectedRows.Value != _Correction.Rows)
			{
				sb.Append($"The correction table's number of rows (={_Correction.Rows}) does not match the expected number of {expectedRows.Value}.");
			}
			if (expectedColumns.HasValue && expectedColumns.Value != _Correction.Columns)
			{
				if (sb.Length > 0) sb.AppendLine();
				sb.Append($"The correction table's number of columns (={_Correction.Columns}) does not match the expected number of {expectedColumns.Value}.");
			}
			if (expectedMinLayers.HasValue && expectedMinLayers.Value > _Correction.Layers)
			{
				if (sb.Length > 0) sb.AppendLine();
				sb.Append($"The correction table's number of layers (={_Correction.Layers}) does not meet the minimum layer count of {expectedMinLayers.Value}.");
			}
			if (expectedMaxLayers.HasValue && expectedMaxLayers.Value < _Correction.Layers)
			{
				if (sb.Length > 0) sb.AppendLine();
				sb.Append($"The correction table's number of layers (={_Correction.Layers}) does not meet the maximum layer count of {expectedMaxLayers.Value}.");
			}

			if (sb.Length > 0)
				throw new ApplicationException(sb.ToString());
		}

		/// <summary>
		/// Passing the same value as minimum and maximum demands an exact layer count.
		/// </summary>
		protected virtual void VerifyGridDimensions(int? expectedRows, int? expectedColumns, int? expectedLayers)
		{
			VerifyGridDimensions(expectedRows, expectedColumns, expectedLayers, expectedLayers);
		}

		public abstract void Import(string filename);
		public abstract void Load(string filename);

		protected abstract void DoSave(string filename);

		public void Save(string filename)
		{
			//Save correction to temporary file. Otherwise the source might be overwritten in the case of an exception
			string tmppath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(filename) + "_tmp" + Path.GetExtension(filename));
			try
			{
				DoSave(tmppath);
				// Overwrites an existing target, and runs only after DoSave returned without
				// error.
				File.Copy(tmppath, filename, true);
			}
			catch (Exception ex)
			{
				throw new System.IO.IOException("Error writing correction file: " + filename +
					"\nThe following error occurred:\n" + ex.Message, ex);
			}
			finally
			{
				// Runs on success and failure; File.Delete does not throw when DoSave never
				// created the file.
				File.Delete(tmppath);
			}
		}
	}
}
