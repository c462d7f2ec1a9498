/*
 * Holds one speed source: whether it is enabled and its integer value.
 */
namespace EcuSimulator.ProtocolParams
{
    internal class SpeedSource
    {
        public bool Enabled { get; set; }
        public int Value { get; set; }
    }
}
