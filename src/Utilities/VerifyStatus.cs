/*
 * The possible results of license verification: activating, continuing, expired or error.
 */
namespace EcuSimulator.Utilities
{
    public enum VerifyStatus
    {
        ACTIVATING,
        CONTINUING,
        EXPIRED,
        ERROR
    }
}
