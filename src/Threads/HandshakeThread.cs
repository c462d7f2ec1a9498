/*
 * Sends handshake frames over a serial port on a BackgroundWorker and passes the result to a
 * success or failure callback. Run sends one frame per pass while the port is open, then sleeps 5
 * s when connected or 1 s otherwise. It stops when cancelled or when a failure is declared. Each
 * success resets the failure count and reports progress 100. The third failure without a success
 * in between reports progress 0 and ends the loop. ProgressUpdate turns these reports into
 * callback calls, and StartHandshake must be called again to resume after a failure.
 */
using EcuSimulator.Utilities;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;

namespace EcuSimulator.Threads
{
    public class HandshakeThread
    {
        public delegate void HandshakeCallback();

        private SerialPort port;
        private HandshakeCallback callbackSuccess;
        private HandshakeCallback callbackFail;
        private BackgroundWorker HandshakeWorker;

        /// <summary>
        /// Counts failed replies since the last success. It is reset on success and after the
        /// failure callback runs.
        /// </summary>
        private int handshakeFailedCounter = 0;

        public bool HasConnection { get; set; }
        /// <summary>
        /// True until the first callback of either kind has run.
        /// </summary>
        public bool IsFirstConnection { get; set; }

        public HandshakeThread(SerialPort port, HandshakeCallback callbackSuccess, HandshakeCallback callbackFailed)
        {
            this.port = port;
            this.callbackSuccess = callbackSuccess;
            this.callbackFail = callbackFailed;
            HasConnection = false;
            IsFirstConnection = true;
        }

        public void StartHandshake()
        {
            HasConnection = false;
            // BackgroundWorker raises ProgressChanged through the context captured by
            // RunWorkerAsync, so the callbacks run on the UI thread when this is called from it.
            HandshakeWorker = new BackgroundWorker();
            HandshakeWorker.DoWork += Run;
            HandshakeWorker.WorkerSupportsCancellation = true;
            HandshakeWorker.WorkerReportsProgress = true;
            HandshakeWorker.ProgressChanged += ProgressUpdate;
            HandshakeWorker.RunWorkerAsync();
        }

        public void StopHandshake()
        {
            HasConnection = false;
            // CancelAsync only sets CancellationPending. The loop sees it at its next check, which
            // can come after a sleep of up to 5 s.
            if (HandshakeWorker != null) HandshakeWorker.CancelAsync();
        }

        private void Run(object sender, DoWorkEventArgs e)
        {
            bool handshakeFailed = false;

            while (!handshakeFailed && !((BackgroundWorker)sender).CancellationPending)
            {
                try
                {
                    // With the port closed nothing is sent, but the loop still sleeps and checks
                    // again.
                    if (port.IsOpen)
                    {
                        SimulatorSysCommands.SendHandshakeDataFrame(() =>
                        {
                            handshakeFailedCounter++;

                            // The counter must exceed 2, so the third consecutive failure declares
                            // the loss: counts 1 and 2 only wait.
                            if (handshakeFailedCounter > 2)
                            {
                                // The flag makes progress 0 get reported only once, and it also
                                // ends the while loop.
                                if (!handshakeFailed)
                                {
                                    HandshakeWorker.ReportProgress(0);
                                    handshakeFailed = true;
                                }
                            }
                        }, () =>
                        {
                            handshakeFailedCounter = 0;
                            HasConnection = true;

                            if (HasConnection)
                            {
                                HandshakeWorker.ReportProgress(100);
                            }
                        });
                    }

                    // A connected port is polled every 5 s, and an unconfirmed one every second.
                    if (HasConnection) Thread.Sleep(5000);
                    else Thread.Sleep(1000);
                }catch(Exception s)
                {
                    // Exceptions are logged, and the loop carries on with the next pass.
                    Debug.WriteLine(s.Message + "\n" + s.StackTrace);
                }
            }
        }

        private void ProgressUpdate(object sender, ProgressChangedEventArgs e)
        {
            // Progress 100 is success; any other report, here 0, takes the failure branch.
            if (e.ProgressPercentage == 100 && callbackSuccess != null)
            {
                callbackSuccess();
                if (IsFirstConnection) IsFirstConnection = false;
            }
            else if (callbackFail != null)
            {
                callbackFail();
                // The state is reset so that a later StartHandshake counts failures from zero
                // again.
                HasConnection = false;
                IsFirstConnection = false;
                handshakeFailedCounter = 0;
            }
        }
    }
}
