/*
 * Has the same members as J1939Parameters, except that SpeedSources is a plain bool array. That
 * array holds only an on or off state per source, with no value, while every other name and type
 * matches.
 */
namespace EcuSimulator.ProtocolParams
{
    internal class J1939ParametersLegacy : Parameters
    {
        public bool[] SpeedSources { get; set; }
        public int EIT { get; set; }
        public int ECT { get; set; }
        public int EOT { get; set; }
        public int EFT { get; set; }
        public int EET { get; set; }

        public double TotalEngineHours { get; set; }
        public double TotalVehicleHours { get; set; }
        public double TotalIdleHours { get; set; }
        public double TotalPtoHours { get; set; }

        public uint TotalEngineRevs { get; set; }
        public uint TotalEngineFuel { get; set; }
        public uint TotalVehicleDist { get; set; }
    }
}
