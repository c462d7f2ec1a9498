/*
 * Simulated engine values: RPM, speed and seven temperatures, numbered from zero in the order they
 * are declared.
 */
namespace EcuSimulator.Utilities
{
    public enum Parameter
    {
        RPM,
        SPEED,
        INTERCOOLER_TEMP,
        COOLANT_TEMP,
        OIL_TEMP,
        FUEL_TEMP,
        ECU_TEMP,
        INTAKE_AIR_TEMP,
        AMBIENT_AIR_TEMP
    }
}
