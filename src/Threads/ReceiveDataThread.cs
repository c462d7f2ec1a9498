/*
 * Reads the serial port one byte at a time on a background thread and turns the bytes into state
 * that other threads poll. Status bytes set MainBuffer.CommandComplete, which the send queue and
 * the firmware updater wait on. Every other byte is added to MainBuffer, the buffer is reparsed
 * after each one, and any parsed response is kept in ResponseData. ClearBuffer resets the buffer
 * and the flag once a waiter has consumed an ack.
 */
using EcuSimulator.Utilities;
using System;
using System.IO.Ports;
using System.Threading;
using System.Windows;

namespace EcuSimulator.Threads
{
    public class ReceiveDataThread
    {
        private Thread receiveThread;
        private SerialPort port;
        private Window currentWindow;
        public byte[] ResponseData { get; set; }
        /// <summary>
        /// Shared with the sending threads, which read CommandComplete and call ClearBuffer.
        /// </summary>
        public BufferHandler MainBuffer = new BufferHandler();

        public ReceiveDataThread(SerialPort port, Window currentWindow)
        {
            receiveThread = new Thread(ProcessSerial);
            this.port = port;
            this.currentWindow = currentWindow;

        }

        /// <summary>
        /// The first call starts the thread made in the constructor; later calls replace it with a
        /// new one.
        /// </summary>
        public void Start()
        {
            if (receiveThread != null && receiveThread.ThreadState == ThreadState.Unstarted) receiveThread.Start();
            else
            {
                if (receiveThread == null) receiveThread = new Thread(ProcessSerial);
                else
                {
                    // A thread that has run cannot be started again, so a running one is aborted
                    // and either is replaced by a new one.
                    if (receiveThread.IsAlive) receiveThread.Abort();
                    receiveThread = new Thread(ProcessSerial);
                }
                receiveThread.Start();
            }
        }

        public void Stop()
        {
            if (receiveThread != null && receiveThread.IsAlive) receiveThread.Abort();
        }
        /// <summary>
        /// Runs until aborted. Exceptions are logged and the loop continues, and with nothing to
        /// read it polls every 100 ms.
        /// </summary>
        private void ProcessSerial()
        {
            while (true)
            {
                try
                {
                    if (port.IsOpen && port.BytesToRead > 0)
                    {
                        byte dataByte = (byte)port.ReadByte();


                        String outBuffer = BitConverter.ToString(new byte[] { dataByte });
                        System.Diagnostics.Debug.WriteLine(outBuffer);

                        // These three values are taken as status wherever they arrive and never
                        // reach the buffer.
                        if (dataByte == 0x79)
                        {
                            //ACK is 0x79
                            MainBuffer.CommandComplete = BufferHandler.PackageResult.Complete;
                        }
                        else if (dataByte == 0x6E)
                        {
                            //NACK is 0x6E
                            MainBuffer.CommandComplete = BufferHandler.PackageResult.CRC_Error;
                        }
                        else if (dataByte == 0x65)
                        {
                            MainBuffer.CommandComplete = BufferHandler.PackageResult.Incomplete;
                        }
                        else
                        {
                            MainBuffer.AddByte(dataByte);

                            // The whole buffer is parsed after every byte. ResponseData keeps the
                            // last non-null result until a later parse replaces it, and
                            // ClearBuffer leaves it untouched.
                            byte[] results = Utils.ParseResponse(MainBuffer.Buffer.ToArray());
                            if (results != null)
                            {
                                ResponseData = results;
                            }
                        }
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine(e.Message + "\n" + e.StackTrace);
                }

            }
        }

        public void ClearBuffer()
        {
            MainBuffer.Buffer.Clear();
            MainBuffer.CommandComplete = BufferHandler.PackageResult.None;
        }
    }
}
