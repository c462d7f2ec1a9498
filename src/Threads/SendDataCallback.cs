/*
 * A callback delegate that takes no arguments and returns nothing, declared in the Threads
 * namespace.
 */
namespace EcuSimulator.Threads
{
    public delegate void SendDataCallback();
}
