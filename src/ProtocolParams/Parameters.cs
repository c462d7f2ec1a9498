/*
 * Holds the members that the protocol parameter classes share: a VIN string, a float Rpm and an
 * integer Speed.
 */
namespace EcuSimulator.ProtocolParams
{
    public class Parameters
    {
        public string VIN { get; set; }
        public float Rpm { get; set; }
        public int Speed { get; set; }
    }
}
