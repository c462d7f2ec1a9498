/*
 * Carries one driving action, the parameter it affects and a value, which default to engine off,
 * RPM and zero.
 */
using EcuSimulator.Utilities;

namespace EcuSimulator.EventSystem.EventModels
{
    public class CommandUpdate
    {
        public DrivingAction action = DrivingAction.ENGINE_OFF;
        public Parameter parameter = Parameter.RPM;
        public double value = 0;
    }
}
