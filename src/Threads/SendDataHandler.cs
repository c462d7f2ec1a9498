/*
 * Queues byte packets for the serial port and sends them one at a time on a background thread,
 * retrying until the receive thread flags an acknowledge. Callers add packets with optional
 * success and failure callbacks. Run writes the head of the queue, waits, and checks the shared
 * receive buffer. PostResult then removes the head and runs its callback on the attached window's
 * dispatcher. All state is static: AttachContext sets the window used for callbacks, and Start
 * supplies the port and the receive thread.
 */
using EcuSimulator.Utilities;
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Threading;
using System.Windows;

namespace EcuSimulator.Threads
{
    class SendDataHandler
    {
        static Window Context;
        static ReceiveDataThread ReceiveHandler;
        static BackgroundWorker SendDataWorker;
        static Thread SendDataThread;
        static SerialPort Port;
        static List<PackageInfo> DataMessages = new List<PackageInfo>();
        /// <summary>
        /// Set true once the head packet is settled; PostResult resets it to false right away for
        /// the next packet.
        /// </summary>
        static bool PackageVerified = false;
        private class PackageInfo
        {
            public byte[] Data { get; }
            public SendDataCallback SuccessCallback { get; }
            public SendDataCallback FailedCallback { get; }
            /// <summary>
            /// Counts writes that drew no ack within the wait. The packet is given up at 10.
            /// </summary>
            public int Attempts { get; set; } = 0;

            public PackageInfo(byte[] data, SendDataCallback success, SendDataCallback failed)
            {
                Data = data;
                SuccessCallback = success;
                FailedCallback = failed;
            }
        }

        public static void AttachContext(Window context)
        {
            Context = context;
        }

        public static void AddRequest(byte[] data, SendDataCallback successCallback = null, SendDataCallback failedCallback = null)
        {
            // Empty arrays are dropped, and no callback fires for them. The UI and handshake
            // threads add while the send thread removes, so both lock the list.
            if (data.Length != 0)
            {
                lock (DataMessages) DataMessages.Add(new PackageInfo(data, successCallback, failedCallback));
            }
        }

        public static void Start(ReceiveDataThread receiveHandler, SerialPort port)
        {
            Port = port;
            ReceiveHandler = receiveHandler;

            // Queued packets stay in the list and are sent by the new thread.
            if (SendDataThread != null && SendDataThread.IsAlive) SendDataThread.Abort();
            SendDataThread = new Thread(new ThreadStart(Run));
            SendDataThread.Start();
        }

        public static void Stop()
        {
            // The sender also ends on its own once the port closes, since Run loops only while the
            // port is open.
            SendDataThread?.Abort();
        }

        private static void Run()
        {
            while (Port.IsOpen)
            {
                try
                {
                    if (DataMessages.Count > 0)
                    {
                        // A packet is written up to 10 times, about 250 ms apart, so an unanswered
                        // one is dropped after roughly 2.5 s.
                        if (DataMessages[0].Attempts < 10)
                        {
                            if (PackageVerified != true)
                            {
                                Port.Write(DataMessages[0].Data, 0, DataMessages[0].Data.Length);
                                // The ack is checked 250 ms after writing, so the data is written
                                // again only when no ack came in that time.
                                Thread.Sleep(250);
                                if (ReceiveHandler.MainBuffer.CommandComplete == BufferHandler.PackageResult.Complete)
                                {
                                    PackageVerified = true;
                                    PostResult(true);
                                    Thread.Sleep(120);
                                    continue;
                                }
                                DataMessages[0].Attempts++;
                                System.Diagnostics.Debug.WriteLine("Unable to send data: Tried " + DataMessages[0].Attempts + " times...");
                                continue;
                            }
                        }
                        else
                        {
                            // The toast names the packet by its first two bytes, written in hex.
                            string _arbIdString = Utils.ByteArrayToHexStr(new byte[] { DataMessages[0].Data[0], DataMessages[0].Data[1] });
                            new ToastContentBuilder()
                            .AddText("Unable to receive acknowlegement for Id: " + _arbIdString)
                            .AddText(string.Format("Application tried {0} times to send the data", DataMessages[0].Attempts)).Show();
                            // A packet out of attempts gets its failure callback and is removed,
                            // so the queue moves on.
                            PackageVerified = true;
                            PostResult(false);
                            Thread.Sleep(120);
                            continue;
                        }
                    }
                    Thread.Sleep(120);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine(e.Message + "\n" + e.StackTrace);
                    if (ReceiveHandler.MainBuffer.CommandComplete == BufferHandler.PackageResult.Complete) System.Diagnostics.Debug.Write("ReCEVIeD");
                    // Any exception drops the head packet and runs its failure callback, so the
                    // queue moves on to the next packet.
                    PostResult(false);
                }
            }
        }

        /// <summary>
        /// The message is removed before its callback runs, since a callback that closes the port
        /// stops this thread from within it. Clearing the buffer stops the next message from seeing
        /// this ack.
        /// </summary>
        static void PostResult(bool success)
        {
            if (DataMessages.Count > 0)
            {
                PackageInfo package = DataMessages[0];
                ReceiveHandler.ClearBuffer();
                lock (DataMessages) DataMessages.RemoveAt(0);
                PackageVerified = false;
                Context.Dispatcher.Invoke(() => {
                    if (success) package.SuccessCallback?.Invoke();
                    else package.FailedCallback?.Invoke();
                });
            }
        }
    }
}
