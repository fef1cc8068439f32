/*
 * Indexes the engines from Control as 0 to Power1Data as 8. The last four names are aliases of
 * earlier values.
 */
namespace OBNELIN.SPICE3.Driver {
	public enum Engine {
		Control,
		Fps,
		Gate,
		Lm,
		Peripheral,
		Power0,
		Power1,
		Power0Data,
		Power1Data,
		ENGINE0						= Control,
		LmGate						= Gate,
		PowerScale0					= Power0,
		PowerScale1					= Power1,
	}

}
