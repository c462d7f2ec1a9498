/*
 * Extends Parameters with an array of SpeedSource entries, each pairing an enabled flag with a
 * value. It adds five integer fields from EIT to EET, four double hour totals, and three unsigned
 * totals for engine revolutions, fuel and vehicle distance.
 */
namespace EcuSimulator.ProtocolParams
{
    internal class J1939Parameters : Parameters
    {
        public SpeedSource[] SpeedSources { get; set; }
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
