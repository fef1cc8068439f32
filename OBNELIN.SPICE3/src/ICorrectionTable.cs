/*
 * Common surface of correction tables: dimensionality, settings, inversion and serialization to
 * streams.
 */
using System.Collections.Generic;
using System.IO;

namespace OBNELIN.SPICE3
{
	internal interface ICorrectionTable
	{
		bool Is4D { get; }
		OpticalParameters Config { get; }

		ICorrectionTable Invert(int maxIterations, double tolerance);
		List<Stream> TableToStream();
	}
}
