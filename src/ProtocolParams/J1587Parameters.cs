/*
 * Extends Parameters with four integer fields (EIT, ECT, EOT, EFT), five double totals for engine,
 * vehicle, idle and PTO hours and vehicle distance, and an IsCelcius flag.
 */
namespace EcuSimulator.ProtocolParams
{
    internal class J1587Parameters : Parameters
    {
        public int EIT { get; set; }
        public int ECT { get; set; }
        public int EOT { get; set; }
        public int EFT { get; set; }

        public double TotalEngineHours { get; set; }
        public double TotalVehicleHours { get; set; }
        public double TotalIdleHours { get; set; }
        public double TotalPtoHours { get; set; }
        public double TotalVehicleDist { get; set; }

        public bool IsCelcius { get; set; }
    }
}
