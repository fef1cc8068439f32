/*
 * Two values, _REL = 2 and _3D = 4, each a distinct single bit.
 */
namespace OBNELIN.SPICE3
{
	public enum CommandCodeFlags
	{
		_REL = 2,
		_3D = 4
	}
}
