/*
 * Engine modes numbered from Reset as 0. ENGINE_MODE_ABORT_SW has the same value as Abort.
 */
namespace OBNELIN.SPICE3.Driver {
	public enum EngineMode {
		Reset,
		Kick,
		ForceKick,
		Abort,
		ResumeAbortedEngine,
		ENGINE_MODE_ABORT_SW		= Abort,
	}
}
