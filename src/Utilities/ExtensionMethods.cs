using EcuSimulator.ProtocolParams;
using EcuSimulator.Utilities;

namespace EcuSimulator.Utilities
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Display label for a driving action; any value not listed returns an empty string rather
        /// than throwing.
        /// </summary>
        public static string GetName(this DrivingAction action)
        {
            switch (action)
            {
                case DrivingAction.ENGINE_ON:
                    return "Engine On";
                case DrivingAction.ENGINE_OFF:
                    return "Engine Off";
                case DrivingAction.START_DRIVING:
                    return "Start Driving";
                case DrivingAction.STOP_DRIVING:
                    return "Stop Driving";
                case DrivingAction.INCREASE_TEMP:
                    return "Increase Temperature";
                case DrivingAction.DECREASE_TEMP:
                    return "Decrease Temperature";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Display label for a simulated parameter; unlisted values return an empty string.
        /// </summary>
        public static string GetName(this Parameter parameter)
        {
            switch (parameter)
            {
                case Parameter.RPM:
                    return "Rpm";
                case Parameter.SPEED:
                    return "Speed";
                case Parameter.INTERCOOLER_TEMP:
                    return "Engine Intercooler Temperature";
                case Parameter.COOLANT_TEMP:
                    return "Engine Coolant Temperature";
                case Parameter.OIL_TEMP:
                    return "Engine Oil Temperature";
                case Parameter.FUEL_TEMP:
                    return "Fuel Temperature";
                case Parameter.ECU_TEMP:
                    return "ECU Temperature";
                case Parameter.INTAKE_AIR_TEMP:
                    return "Intake Air Temperature";
                case Parameter.AMBIENT_AIR_TEMP:
                    return "Ambient Air Temperature";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns the name of a specified network protocol.
        /// <br></br><br></br>
        /// <br>(J1939, J1587, OBDII</br>, n/a<br></br>)<br></br>
        /// </summary>
        /// <param name="protocol">The network protocol type to get the name from.</param>
        /// <returns>A string containing the network protocol name.</returns>
        public static string GetName(this Protocols protocol)
        {
            // The switch matches exact values only, so a value combining several protocol flags
            // falls through to "NONE".
            switch (protocol)
            {
                case Protocols.J1939:
                    return "J1939";
                case Protocols.OBDII:
                    return "OBDII (ISO 15765)";
                case Protocols.J1587:
                    // Spaced differently from the J1587 entry in Utils.ProtocolList, so the two
                    // strings cannot be matched against each other.
                    return "J1587/J1708";
                default:
                    return "NONE";
            }
        }

        /// <summary>
        /// Gets the firmware combo box index of the specified network protocol.
        /// </summary>
        /// <param name="protocol">The network protocol type to get the firmware index from.</param>
        /// <returns>A number representing the combo box index of the specified network protocol.</returns>
        public static int GetProtocolIndex(this Protocols protocol)
        {
            // Checked in J1939, OBDII, J1587 order, so a value with several flags set resolves to
            // the first match.
            if (protocol.HasFlag(Protocols.J1939))
                return 0;
            else if (protocol.HasFlag(Protocols.OBDII))
                return 1;
            else if (protocol.HasFlag(Protocols.J1587))
                return 2;

            // A value with none of the three flags gets index 0, the same as J1939.
            return 0;
        }

        /// <summary>
        /// Gets the signal byte format of the specified network protocol.
        /// </summary>
        /// <param name="protocol">The network protocol type to get the signal byte from.</param>
        /// <returns>A byte representing the signal byte of the specified network protocol.</returns>
        public static byte GetProtocolByte(this Protocols protocol)
        {
            // The returned byte goes into byte 5 of the A0 B5 frame; combined or unknown values
            // send 0x00.
            switch (protocol)
            {
                case Protocols.J1939:
                    return 0xAA;
                case Protocols.OBDII:
                    return 0xBB;
                case Protocols.J1587:
                    return 0xDD;
                default:
                    return 0x00;
            }
        }

        /// <summary>
        /// Baud choices offered per protocol: J1939 and OBDII allow 250K or 500K, and every other
        /// value offers only the default entry.
        /// </summary>
        public static BaudRates[] getBauds(this Protocols protocol)
        {
            switch (protocol)
            {
                case Protocols.J1939:
                case Protocols.OBDII:
                    return new BaudRates[] { BaudRates._250K, BaudRates._500K };
                default:
                    return new BaudRates[] { BaudRates._DEFAULT };
            }
        }

        /// <summary>
        /// Written into byte 6 of the A0 B5 frame; any rate other than 250K or 500K sends 0xFF, the
        /// same value as frame filler.
        /// </summary>
        public static byte GetBaudByte(this BaudRates baudRate)
        {
            switch (baudRate)
            {
                case BaudRates._250K:
                    return 0xAA;
                case BaudRates._500K:
                    return 0xBB;
                default:
                    return 0xFF;
            }
        }

        /// <summary>
        /// True only when every bit of flagsToCheck is set; a zero flagsToCheck always returns
        /// true.
        /// </summary>
        public static bool HasFlag(this Protocols protocol, Protocols flagsToCheck)
        {
            return (protocol & flagsToCheck) == flagsToCheck;
        }

        /// <summary>
        /// Only null and "" count as empty; a whitespace-only string does not.
        /// </summary>
        public static bool IsEmpty(this string str)
        {
            return str == null || str.Equals("");
        }
    }
}
