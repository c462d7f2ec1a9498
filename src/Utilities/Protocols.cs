/*
 * Bit flags that let several protocols be combined; for example, J1939 | J1587 equals 5, and NONE
 * is zero.
 */
using System;

namespace EcuSimulator.Utilities
{
    [Flags]
    public enum Protocols
    {
        NONE = 0x0,
        J1939 = 0x1,
        OBDII = 0x2,
        J1587 = 0x4
    }

}
