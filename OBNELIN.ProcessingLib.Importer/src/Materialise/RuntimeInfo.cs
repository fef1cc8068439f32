/*
 * Pairs a job runtime with a scanner runtime and prints both as one semicolon-separated line.
 */
namespace OBNELIN.ProcessingLib.Importer.Materialise
{
	public class RuntimeInfo
	{
		public double JobRuntime
		{
			get;
			set;
		}

		public double ScannerRuntime
		{
			get;
			set;
		}

		public override string ToString()
		{
			return $"Job={JobRuntime}; Scanner={ScannerRuntime}";
		}
	}
}
