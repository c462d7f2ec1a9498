/*
 * Checks a ClickOnce deployment manifest for a newer version and installs it in place.
 * CheckForUpdate creates the InPlaceHostingManager and starts an asynchronous manifest download.
 * The completion handler checks the requirements and compares versions. It then fetches the latest
 * release notes to show in a confirmation box and, if the user agrees, calls InstallUpdate. When
 * the download completes, a software update record is sent to the API and the application shuts
 * down. The iphm and version fields carry state between these steps, so InstallUpdate only works
 * after CheckForUpdate has created iphm.
 */
using EcuSimulator.API;
using EcuSimulator.API.Models;
using EcuSimulator.ProtocolParams;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Deployment.Application;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;

namespace EcuSimulator.Utilities
{
    internal class ApplicationInstaller
    {
        InPlaceHostingManager iphm = null;
        String version = "";
        public ApplicationInstaller()
        {

        }

        public void CheckForUpdate(String deployUrlString)
        {
            try
            {
                Uri u = new Uri(deployUrlString);
                // The second argument, false, means the application is not launched in a host
                // process.
                iphm = new InPlaceHostingManager(u, false);
            }
            catch (UriFormatException ex)
            {
                MessagePrompts.ShowGenericErrorMessage("Cannot install the application: The deployment manifest URL supplied is not a valid URL. Error: " + ex.Message);
                return;
            }
            catch (PlatformNotSupportedException ex)
            {
                MessagePrompts.ShowGenericErrorMessage("Cannot install the application: This program requires Windows XP or higher. Error: " + ex.Message);
                return;
            }
            catch (ArgumentException ex)
            {
                MessagePrompts.ShowGenericErrorMessage("Cannot install the application: The deployment manifest URL supplied is not a valid URL. Error: " + ex.Message);
                return;
            }

            // The handler is attached before the asynchronous call starts, so the completion event
            // cannot be missed.
            iphm.GetManifestCompleted += new EventHandler<GetManifestCompletedEventArgs>(iphm_GetManifestCompleted);

            iphm.GetManifestAsync();
        }

        void iphm_GetManifestCompleted(object sender, GetManifestCompletedEventArgs e)
        {

            // Check for an error of the get manifiest call
            if (e.Error != null)
            {
                MessagePrompts.ShowGenericErrorMessage("Unable to get the latest Update.  Please ensure you have a secure Internet connection.\n" + e.Error.Message + "\n" + e.Error.StackTrace);
                return;
            }

            // Check the application requirement have been met
            try
            {
                // This method check the isIntsallable falg which is part of the manifest
                iphm.AssertApplicationRequirements(true);
            }
            catch (Exception)
            {
                MessagePrompts.ShowGenericErrorMessage("An error occurred while verifying the application.");
                return;
            }

            // Check the manifest version number against the application's current version number
            try
            {
                // Despite its name, this holds the running deployment's version. It throws when
                // the application was not deployed through ClickOnce, and the catch below reports
                // that as missing version information.
                Version newVersion = ApplicationDeployment.CurrentDeployment.CurrentVersion;
                // CompareTo returns 1 only when the manifest version is newer; for example, 1.0.5
                // against 1.0.4 gives 1. Equal or older versions report that the application is up
                // to date.
                if (e.Version.CompareTo(newVersion) == 1)
                {
                    // Kept for UploadUpdateLog after the download finishes.
                    version = e.Version.ToString();
                    List<String> UpdateLog = DownloadUpdateLog();
                    // set the strings to be appended with the manifest information
                    String appSummaryString = "Application Name: " + e.ProductName;
                    appSummaryString += "\nVersion: " + e.Version + "\n";
                    // A null update log still allows the install; the summary just lists no
                    // points.
                    if (UpdateLog != null)
                    {
                        foreach (String x in UpdateLog)
                        {
                            appSummaryString = appSummaryString + "\n- " + x;
                        }
                    }

                    appSummaryString += "\n\nConfirmed that this application can run with its requested permissions.";
                    appSummaryString += "\n\nProceed with installation?";

                    MessageBoxResult result =
                        MessageBox.Show(appSummaryString, "Confirm Application Install",
                        MessageBoxButton.OKCancel, MessageBoxImage.Question);

                    if (result != MessageBoxResult.OK)
                        return;

                    InstallUpdate();

                }
                else
                {
                    MessageBox.Show("You are currently caught up with the latest Version!");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + "\n" + ex.StackTrace);
                MessagePrompts.ShowGenericErrorMessage("This application has no version information");
            }
        }

        /// <summary>
        /// Downloads update_log.json into the save directory, parses it into a list of UpdateLog,
        /// deletes the file and returns the Points of the last entry. An empty list or any
        /// exception returns null.
        /// </summary>
        List<String> DownloadUpdateLog()
        {
            List<UpdateLog> logs = new List<UpdateLog>();
            String fName = "update_log.json";
            try
            {
                Directory.CreateDirectory(Utils.SaveDirectory);
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(new Uri(Utils.WebServerUrl + fName), Utils.SaveDirectory + fName);
                    using (StreamReader sr = new StreamReader(Utils.SaveDirectory + fName))
                    {
                        String textIn = sr.ReadToEnd();
                        logs = JsonConvert.DeserializeObject<List<UpdateLog>>(textIn);
                    }
                }
                File.Delete(Utils.SaveDirectory + fName);
                // The last entry in the file is the one used.
                if(logs.Count>0)return logs[logs.Count-1].Points;
                return null;
            }
            catch (Exception)
            {
                ErrorLog.LogError("Unable to download Update from Server");
                return null;
            }
        }

        public void InstallUpdate()
        {
            // The progress and completion handlers are attached just before the download starts.
            iphm.DownloadProgressChanged += iphm_DownloadProgressChanged;
            iphm.DownloadApplicationCompleted += iphm_DownloadApplicationCompleted;

            try
            {
                // Only errors raised while starting the download are caught here. Errors during
                // the download arrive in e.Error of the completion handler.
                iphm.DownloadApplicationAsync();

            }
            catch (Exception ex)
            {
                MessageBox.Show("Cannot initiate download of application. Error: " + ex.Message);
                return;
            }
        }

        void iphm_DownloadApplicationCompleted(object sender, DownloadApplicationCompletedEventArgs e)
        {

            // check for an error  when downloading the application
            if (e.Error != null)
            {
                MessageBox.Show("Could not download and install application. Error: " + e.Error.Message);
                return;
            }
            // The update record is sent before the message. Its failures are only logged, so a
            // successful install is still reported.
            UploadUpdateLog();
            MessageBox.Show("Application installed! You may now run it from the Start menu. This application will now close.");
            // The shutdown is run on the application's dispatcher.
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
            

        }

        void iphm_DownloadProgressChanged(object sender, System.Deployment.Application.DownloadProgressChangedEventArgs e)
        {

        }

        private void UploadUpdateLog()
        {
            try
            {
                // .Result and .Wait block until the API calls finish. Any exception they raise is
                // caught and written to the error log.
                long time = ApiClient.GetCurrentUnixTime().Result;
                SoftwareUpdateLog log = new SoftwareUpdateLog()
                {
                    Version = version,
                    DateUpdated = time,
                    Key = Properties.Settings.Default.LicenseKey
                };
                ApiClient.CreateSoftwareUpdateLog(log).Wait();
            }
            catch (Exception ex)
            {
                ErrorLog.LogError("Unable to send update log to database: "+ex.Message);
            }
        }

    }
}
