/*
 * Holds eight process settings as plain settable properties, with no validation and zero defaults,
 * and renders them all as one labelled line for display or logging.
 */
namespace OBNELIN.ProcessingLib.Importer.Materialise
{
	public class ProcessParameters
	{
		public double PowderBedSurfaceTemperature
		{
			get;
			set;
		}

		public double BuildPlatformTemperature
		{
			get;
			set;
		}

		public double MaximumTemperatureLimit
		{
			get;
			set;
		}

		public double RecoatingSpeed
		{
			get;
			set;
		}

		public int RecoatingSweeps
		{
			get;
			set;
		}

		public double OxygenConcentration
		{
			get;
			set;
		}

		public double MaximumOxygenConcentration
		{
			get;
			set;
		}

		public double MaterialSpecificDensity
		{
			get;
			set;
		}

		public override string ToString()
		{
			// Interpolation formats the numbers with the current culture, so the decimal separator
			// can change with locale; the units are only appended text, and no value is converted.
			return $"Powder_Bed_Surface_Temperature={PowderBedSurfaceTemperature} °C, Build_Platform_Temperature={BuildPlatformTemperature} °C, Maximum_Temperature_Limit={MaximumTemperatureLimit} °C, Recoating_Speed={RecoatingSpeed} mm/s, Recoating_Sweeps={RecoatingSweeps} passes, Oxygen_Concentration={OxygenConcentration} ppm, Maximum_Oxygen_Concentration={MaximumOxygenConcentration} ppm, Material_Specific_Density={MaterialSpecificDensity} g/cm3";
		}
	}
}
