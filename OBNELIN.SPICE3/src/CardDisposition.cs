/*
 * Three values, Internal, ExternalDHCP and ExternalP2P, numbered 0, 1 and 2.
 */
namespace OBNELIN.SPICE3
{
	public enum CardDisposition
	{
		Internal,
		ExternalDHCP,
		ExternalP2P
	}
}
