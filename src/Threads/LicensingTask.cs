/*
 * Checks once a day, on a background worker, whether this machine's license is still valid, and
 * shuts the application down when it is not. The worker sleeps for a day, then asks the API for
 * the current time and for this machine's license. An expired license is marked inactive on the
 * server. An invalid result shows a message and reports progress, which runs NotifyContext to send
 * a frame, close the serial port and exit.
 */
using EcuSimulator.API;
using EcuSimulator.API.Models;
using EcuSimulator.Utilities;
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;

namespace EcuSimulator.Threads
{
    public class LicensingTask
    {
        private BackgroundWorker LicenseWorker;
        private MainWindow Context;

        /// <summary>
        /// One day in milliseconds, 24 * 60 * 60 * 1000. The first check therefore comes a day
        /// after Start.
        /// </summary>
        private const int DAY_MILLIS = 86400000;

        public LicensingTask(MainWindow context)
        {
            Context = context;
        }

        public void Start()
        {
            LicenseWorker = new BackgroundWorker();
            LicenseWorker.WorkerReportsProgress = true;
            LicenseWorker.WorkerSupportsCancellation = true;
            LicenseWorker.DoWork += CheckLicensing;
            LicenseWorker.ProgressChanged += NotifyContext;
            LicenseWorker.RunWorkerAsync();
        }

        public void Stop()
        {
            LicenseWorker.CancelAsync();
        }

        private void CheckLicensing(object sender, DoWorkEventArgs e)
        {
            bool isRunning = true;
            while (isRunning)
            {
                Sleep(DAY_MILLIS);
                bool isValidLicense = true;
                // The .Result calls block this worker thread until each request finishes.
                long currentTime = ApiClient.GetCurrentUnixTime().Result;
                LicenseKeyDetails license = ApiClient.GetLicenseKey(Utils.GetMachineId()).Result;
                // An EndDate of 0 is treated as no end date, so such a license is never expired
                // here.
                if(currentTime >= license.EndDate && license.EndDate != 0)
                {
                    license.Status = false;
                    string result = ApiClient.UpdateLicenseKey(license).Result;
                    isValidLicense = false;
                }
                else if (license.Status == false)
                {
                    isValidLicense = false;
                }
                
                if (isValidLicense == false)
                {
                    MessagePrompts.ShowGenericErrorMessage("The License for this product has expired. Please contact the provider for details.");
                    // Reporting progress is what reaches NotifyContext; the loop itself carries
                    // on.
                    LicenseWorker.ReportProgress(100);
                }
            }
        }

        private void NotifyContext(object sender, ProgressChangedEventArgs e)
        {
            if (Context != null)
            {
                // Whichever of the two callbacks runs, the port is closed and the application
                // shuts down.
                SimulatorSysCommands.SendDataFrameA0DA(() =>
                {
                    Context.CloseSerialPort();
                    App.Current.Shutdown();
                },
                () =>
                {
                    Context.CloseSerialPort();
                    App.Current.Shutdown();
                });
            }
        }


        /// <summary>
        /// A failed sleep is logged, and the check then runs without waiting.
        /// </summary>
        private void Sleep(int millis)
        {
            try
            {
                Thread.Sleep(millis);
            }
            catch(Exception)
            {
                ErrorLog.LogError("Unable to sleep the thread.");
            }
        }

    }
}
