/*
 * Extends Parameters with four double totals, for engine run time, idle time, odometer and idle
 * PTO time. It also adds four integer temperatures, for coolant, intake air, ambient air and
 * engine oil.
 */
namespace EcuSimulator.ProtocolParams
{
    internal class OBD2Parameters : Parameters
    {
        public double EngineRunTime { get; set; }
        public double IdleRunTime { get; set; }
        public double Odometer { get; set; }
        public double IdlePTOTime { get; set; }

        public int EngineCoolantTemp { get; set; }
        public int IntakeAirTemp { get; set; }
        public int AmbientAirTemp { get; set; }
        public int EngineOilTemp { get; set; }
    }
}
