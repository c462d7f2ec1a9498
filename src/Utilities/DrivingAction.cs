/*
 * Driving actions in opposite pairs: engine on or off, driving started or stopped, temperature
 * raised or lowered.
 */
namespace EcuSimulator.Utilities
{
	public enum DrivingAction
	{
		ENGINE_ON,
		ENGINE_OFF,
		START_DRIVING,
		STOP_DRIVING,
		INCREASE_TEMP,
		DECREASE_TEMP
	}
}
