/*
 * Holds the connected simulator's serial number and firmware version in memory.
 */
namespace EcuSimulator.Utilities
{
    public static class ApplicationData
    {
        public static string SimSerialNo { get; set; } = "";
        public static string SimFirmwareVersion { get; set; } = "";
    }
}
