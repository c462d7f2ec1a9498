using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System;
using System.Windows;
using EcuSimulator.Threads;
using EcuSimulator.Utilities;

namespace EcuSimulator.Utilities
{
    /// <summary>
    /// Contains a collection of system commands to get information from and manipulate the ECU Simulator hardware.
    /// </summary>
    class SimulatorSysCommands
    {
        /// <summary>
        /// Sends a handshake with the ECU Simulator to get information from the connected board.
        /// </summary>
        /// <param name="failure">The callback function for when the command times out.</param>
        /// <param name="success">The callback function for when the command is successfully sent.</param>
        public static void SendHandshakeDataFrame(SendDataCallback failure, SendDataCallback success)
        {
            // Every command frame is 41 bytes. It holds 0xA0, then the command code, 0xFF in
            // unused bytes, and a CRC over bytes 0-36 stored in bytes 37-40.
            byte[] data = new byte[41];
            // The fill must come before the header bytes are set, otherwise they would be
            // overwritten with 0xFF.
            Utils.FillArray(ref data, (byte)0xFF);
            data[0] = 0xA0;
            // Bytes 2-3 are set to 0x00 and byte 4 to 0xFF explicitly, although the fill already
            // put 0xFF in byte 4.
            data[1] = 0x10;
            data[2] = 0x00;
            data[3] = 0x00;
            data[4] = 0xFF;
            // The CRC is computed last; changing any of bytes 0-36 after this call makes the frame
            // fail its check.
            Utils.GenerateCrc32(ref data, 37);
            // AddRequest takes success before failure, while these methods take failure first.
            SendDataHandler.AddRequest(data, success, failure);
        }

        /// <summary>
        /// Sends the info command which toggles the blue LED light on the ECU Simulator.
        /// </summary>
        /// <param name="failedCallback">The callback function for when the command times out.</param>
        /// <param name="successCallback">The callback function for when the command is successfully sent.</param>
        public static void SendDataFrameA0AE(SendDataCallback failedCallback, SendDataCallback successCallback)
        {
            //A0 AE
            byte[] data = new byte[41];
            Utils.FillArray(ref data, (byte)0xFF);

            data[0] = 0xA0;
            data[1] = 0xAE;

            Utils.GenerateCrc32(ref data, 37);
            // Produces a trace line like "$A0$AE$FF...", with one "$" before each byte.
            string debug = "$" + BitConverter.ToString(data).Replace("-", "$");

            Debug.WriteLine(debug);
            SendDataHandler.AddRequest(data, successCallback, failedCallback);
        }

        /// <summary>
        /// Sends a command to the ECU Simulator to change the current CAN network protocol.
        /// </summary>
        /// <param name="protocol">The type of protocol to change to.</param>
        /// <param name="baudrate">The baudrate of the protocol to change to.</param>
        /// <param name="failure">The callback function for when the command times out.</param>
        /// <param name="success">The callback function for when the command is successfully sent.</param>
        public static void SendDataFrameA0B5(Protocols protocol, BaudRates baudrate, SendDataCallback failure, SendDataCallback success)
        {
            //A0 B5
            byte[] data = new byte[41];
            Utils.FillArray(ref data, (byte)0xFF);

            data[0] = 0xA0;
            data[1] = 0xB5;

            // Unlisted protocols put 0x00 here, and unlisted baud rates put 0xFF in byte 6.
            data[5] = protocol.GetProtocolByte();
            data[6] = baudrate.GetBaudByte();

            Utils.GenerateCrc32(ref data, 37);
            string debug = "$" + BitConverter.ToString(data).Replace("-", "$");

            Debug.WriteLine(debug);
            SendDataHandler.AddRequest(data, success, failure);
        }

        #region Legacy
        /// <summary>
        /// Writes straight to the port instead of going through SendDataHandler. It then blocks the
        /// calling thread for 100 ms before invoking success on the window's dispatcher.
        /// </summary>
        [Obsolete]
        public static void SendDataFrameA0C0(SerialPort port, Window window, SendDataCallback failure, SendDataCallback success)
        {
            //A0 C0
            byte[] data = new byte[41];
            Utils.FillArray(ref data, (byte)0xFF);

            data[0] = 0xA0;
            data[1] = 0xC0;

            Utils.GenerateCrc32(ref data, 37);

            port.Write(data, 0, data.Length);
            Thread.Sleep(100);

            window.Dispatcher.Invoke(new Action(() => success()));
        }
        #endregion

        /// <summary>
        /// Sends the A0 C5 command to the ECU Simulator.
        /// </summary>
        /// <param name="failure">The callback function for when the command times out.</param>
        /// <param name="success">The callback function for when the command is successfully sent.</param>
        public static void SendDataFrameA0C5(SendDataCallback failure, SendDataCallback success)
        {
            byte[] data = new byte[41];
            Utils.FillArray(ref data, (byte)0xFF);

            data[0] = 0xA0;
            data[1] = 0xC5;

            Utils.GenerateCrc32(ref data, 37);
            string debug = "$" + BitConverter.ToString(data).Replace("-", "$");

            Debug.WriteLine(debug);
            SendDataHandler.AddRequest(data, success, failure);
        }

        /// <summary>
        /// Sends the factory reset (FAC RST) command to the ECU Simulator.
        /// </summary>
        /// <param name="failure">The callback function for when the command times out.</param>
        /// <param name="success">The callback function for when the command is successfully sent.</param>
        public static void SendDataFrameA0DA(SendDataCallback failure, SendDataCallback success)
        {
            byte[] data = new byte[41];
            Utils.FillArray(ref data, (byte)0xFF);

            data[0] = 0xA0;
            data[1] = 0xDA;
            // This frame carries 55 AA in bytes 2-3, while the reset-MCU frame carries AA 55. Both
            // pairs are covered by the CRC.
            data[2] = 0x55;
            data[3] = 0xAA;

            Utils.GenerateCrc32(ref data, 37);
            string debug = "$" + BitConverter.ToString(data).Replace("-", "$");

            Debug.WriteLine(debug);
            SendDataHandler.AddRequest(data, success, failure);
        }

        /// <summary>
        /// Sends the reset MCU (RST MCU) command to the ECU Simulator.
        /// </summary>
        /// <param name="failure">The callback function for when the command times out.</param>
        /// <param name="success">The callback function for when the command is successfully sent.</param>
        public static void SendDataFrameA0D5(SendDataCallback failure, SendDataCallback success)
        {
            byte[] data = new byte[41];
            Utils.FillArray(ref data, (byte)0xFF);

            data[0] = 0xA0;
            data[1] = 0xD5;
            data[2] = 0xAA;
            data[3] = 0x55;

            Utils.GenerateCrc32(ref data, 37);
            string debug = "$" + BitConverter.ToString(data).Replace("-", "$");

            Debug.WriteLine(debug);
            SendDataHandler.AddRequest(data, success, failure);
        }
    }
}
