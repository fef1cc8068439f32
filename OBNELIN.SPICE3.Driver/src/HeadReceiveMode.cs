/*
 * Modes 0 to 3. Both, also named All, is 3, which is OnPdo (1) | OnChange (2).
 */
namespace OBNELIN.SPICE3.Driver {
	public enum HeadReceiveMode {
		None,
		OnPdo,
		OnChange,
		Both,
		All							= Both,
	}
}
