/*
 * A choice between two logo variants, numbered 0 and 1 in the order they are declared.
 */
namespace EcuSimulator.Utilities
{
    public enum SimLogo
    {
        JALVEVIK,
        DRARITEC
    }
}
