/*
 * Turns decoder and MOTF settings into calls on the MotfSysOperations and
 * QuadratureDecoderSysOperations singletons. SetQuadratureDecoderConfig checks each module and
 * sends its scale, simulation, direction and index settings. SetMotfConfig checks the sources and
 * direction vectors, maps them to byte-coded source enums in a MotfInternalConfig, and sends that
 * in one call. Bad input throws, but settings sent before the failing check remain applied.
 */
namespace OBNELIN.SPICE3.Driver
{
	using System;
	using System.Runtime.CompilerServices;

	using OBNELIN.SPICE3.Utils;

	/// <summary>
	/// Filled only by MotfCalculation.SetMotfConfig and passed whole to
	/// MotfSysOperations.SetMotfConfig.
	/// </summary>
	internal class MotfInternalConfig
	{
		public MotfWSource W0;
		public MotfWSource W1;
		public MotfMSource M;

		public double PartDistance;
		public Point3D ScaleM;
		public Point3D ScaleN;
		public Point3D Offset;
	}

	public class MotfCalculation
	{
		public void SetQuadratureDecoderConfig(QuadratureDecoderConfig config)
		{
			var motf = MotfSysOperations.Instance;
			var decoder = QuadratureDecoderSysOperations.Instance;

			// The module position i is also the encoder index, so it is checked before any setting
			// for it is sent.
			for (int i = 0; i < config.Modules.Length; i++)
			{
				MotfSysOperations.CheckEncoderIndex(i, "Error configuring QuadratureDecoder for MOTF");
				double scale = config.Modules[i].DistancePerCount;
				
                // Zero or negative is rejected here; the simulation values below are also divided
                // by this scale.
                if (scale <= 0)
                {
                    throw new ArgumentException($"Cannot set the 'DistancePerCount' for QuadratureDecoder[{i}]: Its value {scale} must be greater than 0");
                }
				
				try
				{
					motf.SetEncoderScale(i, scale);   
				}
				catch (OverflowException overflow)
				{
					// Overflow from the singleton is rethrown as ArgumentException, with the
					// original kept as the inner exception.
					throw new ArgumentException($"Unable to set DistancePerCount={scale} for QuadratureDecoder {i}.", overflow);
				}

				if(config.Modules[i].SimulateEncoder)
				{
					// Simulation speed and acceleration are converted from distance to counts by
					// dividing by DistancePerCount, e.g. speed 10 with scale 0.5 gives 20.
					motf.SetSimulationSpeed(i, config.Modules[i].SimulationSpeed / scale, config.Modules[i].SimulationAcceleration / scale);
					motf.SimulateEncoder(i, config.Modules[i].SimulateEncoder);
				}
				else
				{
					// Turns simulation off, zeroes its rates and resets the real encoder.
					motf.SimulateEncoder(i, false);
					motf.SetSimulationSpeed(i, 0, 0);
					decoder.ResetEncoder(i);
				}
				
				motf.InvertDirection(i, config.Modules[i].InvertDirection);
				motf.EnableIndex(i, config.Modules[i].EnableIndex);
			}
		}

		public void SetMotfConfig(MotfConfig config)
		{
			var motf = MotfSysOperations.Instance;

			var source = config.MainSource;
			// Checks MainSource, and CompensationSource only when UseCompensation is set,
			// rejecting Spi for either.
			for (int i = 0; i < 2; i++) // perform twice (rerun for compensation)
			{
				if (source.SourceType == MotfSourceType.Spi)
				{
					throw new NotSupportedException("Spi is currently not supported!");
				}

				if (!config.UseCompensation)
					break;

				// config.CompensationSource has same construct as config.MainSource
				source = config.CompensationSource;
			}

			// M is ModuleID for a Module source, otherwise 4 + ModuleID. W1 is 1 + ModuleID for a
			// Module source, otherwise 6 + ModuleID, so a non-Module source with ModuleID 0 gives
			// 6. W1 is 0 without compensation.
			var internalConfig = new MotfInternalConfig() 
			{ 
				W0 = MotfWSource.Motf, 
				M = (MotfMSource)(byte)(config.MainSource.SourceType == MotfSourceType.Module ? config.MainSource.ModuleID : 4 + config.MainSource.ModuleID),
				W1 = config.UseCompensation
					   ? (MotfWSource)(byte)(config.CompensationSource.SourceType == MotfSourceType.Module ? 1 + config.CompensationSource.ModuleID : 6 + config.CompensationSource.ModuleID)
					   : 0,
			};

			motf.EnableDebouncePartSensor(config.EnableDebounce, config.DebounceTime);
			motf.EnablePartSensorSuppression(config.EnableSuppression, config.SuppressionDistance);
			motf.SetPartSensorResponseTime(config.ResponseTime);

			internalConfig.PartDistance = config.PartDistance;

			// Only each component's range [-1, 1] is checked, not the length, so (0.8, 0.8, 0)
			// passes.
			if(Math.Abs(config.MainDirection.X) > 1 || Math.Abs(config.MainDirection.Y) > 1 || Math.Abs(config.MainDirection.Z) > 1)
				throw new System.FormatException($"MainDirection vector not normalized: {config.MainDirection}");

			if(Math.Abs(config.CompensationDirection.X) > 1 || Math.Abs(config.CompensationDirection.Y) > 1 || Math.Abs(config.CompensationDirection.Z) > 1)
				throw new System.FormatException($"CompensationDirection vector not normalized: {config.CompensationDirection}");

			internalConfig.ScaleM = config.MainDirection;
			internalConfig.ScaleN = config.CompensationDirection;
			internalConfig.Offset = config.Offset;

			motf.SetMotfConfig(internalConfig);
		}
	}
}
