/*
 * A contract for protocol controllers: start and stop background threads, save parameters, and run
 * a DrivingScript.
 */
using EcuSimulator.Utilities;

namespace EcuSimulator.Interfaces
{
    interface IProtocolControl
    {
        void InitAutoUpdateThread();
        void StopAllThreads();
        void SaveParameters();
        void RunDriverScript(DrivingScript script);
    }
}
