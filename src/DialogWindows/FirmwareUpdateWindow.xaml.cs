/*
 * Runs a firmware update of the simulator hardware over a serial port. The update button first
 * downloads the JSON update logs and shows the notes of the last entry. After confirmation it
 * opens the chosen port, starts a ReceiveDataThread, and then either calls SendDataFrameA0C0 and
 * continues in its callback or, in developer mode, asks before updating from scratch.
 * StartUpdatingFirmware downloads the encrypted image under a random name, decrypts it, reopens
 * the port with even parity and passes port, receiver and bytes to FirmwareUpdateThread. That
 * thread's callbacks drive a four-stage ProgressDialog, and on completion the download is deleted,
 * the port closed and a success logged to the API.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Security.Cryptography;
using EcuSimulator.API;
using EcuSimulator.API.Models;
using EcuSimulator.ProtocolParams;
using EcuSimulator.Threads;
using EcuSimulator.Utilities;
using Newtonsoft.Json;
using System.Windows;

namespace EcuSimulator.DialogWindows
{
    /// <summary>
    /// Interaction logic for FirmwareUpdateWindow.xaml
    /// </summary>
    public partial class FirmwareUpdateWindow : Window
    {
        /// <summary>
        /// The port chosen in the list. It is null until a selection is made, and OpenPort,
        /// ClosePort and InitReceiveDataThreads do nothing while it is null.
        /// </summary>
        private SerialPort SelectedPort = null;
        /// <summary>
        /// Reader on SelectedPort, created by the update click. StartUpdatingFirmware clears its
        /// buffer and hands it to FirmwareUpdateThread.
        /// </summary>
        private ReceiveDataThread ReceiveData = null;
        private ComportHandler ComportHandler = new ComportHandler();
        /// <summary>
        /// Set only by SetDeveloper. It replaces the SendDataFrameA0C0 step with a from-scratch
        /// prompt and changes the comment in the server update log.
        /// </summary>
        private bool IsDeveloper = false;
        /// <summary>
        /// Newest entry from the downloaded logs. SendNewHardwareUpdateLog reads its Version, so it
        /// must be filled by a successful DownloadFirmwareVersion first.
        /// </summary>
        private UpdateLog latestUpdateLog = null;

        public FirmwareUpdateWindow() 
        {
            InitializeComponent();
            InitConnection();
        }

        /// <summary>
        /// Sets the connection to a Developer mode.  
        /// This allows developers to update the firmware from scratch when the hardware is already in Bootloader Mode.
        /// </summary>
        public void SetDeveloper()
        {
            // Read on each update click, so calling this at any time before the click takes
            // effect.
            IsDeveloper = true;
        }

        /// <summary>
        /// Gets the serial ports and adds a default option if there are no Ports listed.
        /// </summary>
        private void InitConnection() 
        {
            ComportHandler.GetPorts();            
            // With no ports, the list shows only a placeholder, and both the list and the update
            // button are disabled so no update can start.
            if (ComportHandler.PortNames.Count == 0)
            {
                ComPortList.Items.Add("No Comports Available");
                ComPortList.IsEnabled = false;
                UpdateFirmareBtn.IsEnabled = false;
            } else 
            {
                foreach (string s in ComportHandler.PortNames)
                {
                    ComPortList.Items.Add(s);
                }
                ComPortList.IsEnabled = true;
                // The handler is attached after the items are added. Setting SelectedIndex to 0
                // just after fires it, so SelectedPort is assigned without any user action.
                ComPortList.SelectionChanged += ComPortList_SelectionChanged;
                ComPortList.SelectedIndex = 0; // Default to 1st port since information is not saved prior.
                UpdateFirmareBtn.IsEnabled = true;
            }            
        }

        private void InitReceiveDataThreads()
        {
            // Creates a new reader each time it is called. With no port selected, ReceiveData
            // keeps whatever it held before.
            if (SelectedPort != null)
                ReceiveData = new ReceiveDataThread(SelectedPort, this);
        }

        /// <summary>
        /// Refresh the list of COM Ports.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RefreshButton_Clicked(object sender, RoutedEventArgs e)
        {
            ComportHandler.ClearPortList();
            // The handler is detached before the items are cleared so it does not run while the
            // list empties. InitConnection attaches it again, so it stays attached once per
            // refresh.
            ComPortList.SelectionChanged -= ComPortList_SelectionChanged;
            ComPortList.Items.Clear();
            InitConnection();
        }

        /// <summary>
        /// Update the current COM Port selection.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ComPortList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            SelectedPort = ComportHandler.Ports[ComPortList.SelectedIndex + 1];
            UpdateFirmareBtn.IsEnabled = true;
        }

        /// <summary>
        /// Cleans up variables after updating firmware.
        /// </summary>
        private void OnFinishUpdating()
        {
            // A failure while closing the port or deleting the download is shown in a message box,
            // and the button is re-enabled either way.
            try
            {
                // Close port to save resources.
                ClosePort();

                // Delete files from encrypted download.
                DirectoryInfo di = new DirectoryInfo(Utils.FirmwareFolder);

                // Files are removed first because Directory.Delete without the recursive flag
                // throws on a directory that is not empty.
                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }

                // Delete Firmware Files directory.
                Directory.Delete(Utils.FirmwareFolder);
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message + "\n" + ex.StackTrace);
            }
            // Goes through the window's dispatcher so the button change runs on the UI thread,
            // whichever thread called this method.
            Dispatcher.Invoke(() => {
                UpdateFirmareBtn.IsEnabled = true;
            });
        }

        
        /// <summary>
        /// Start updating the firmware.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateFirmareBtn_Click(object sender, RoutedEventArgs e)
        {
            // Null means the logs could not be downloaded or parsed, or held no entries. In that
            // case only the error message in the else branch is shown.
            latestUpdateLog = DownloadFirmwareVersion();
            if (latestUpdateLog != null)  // Check to see if connected to internet.
            {
                // Ask for confirmation to update the firmware.
                string message = "Latest Update: " + latestUpdateLog.Version + "\n\nNotes: \n";
                for (int i = 0; i < latestUpdateLog.Points.Count; i++)
                    message += "- " + latestUpdateLog.Points[i] + "\n";
                message += "\nWould you like to update the Firmware?";

                MessageBoxResult result = MessageBox.Show(message, "Update Confirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.OK)
                {
                    // Open simulator port.
                    OpenPort(Parity.None);

                    // Check if port is open.
                    int count = 0;
                    // Polls at most ten times at 100 ms, so it waits about one second for the port
                    // to report open and then continues either way.
                    while (!SelectedPort.IsOpen && count < 10)
                    {
                        System.Threading.Thread.Sleep(100);
                        count++;
                    }

                    // Start Receive threadin port.
                    InitReceiveDataThreads();
                    ReceiveData.Start();
                    System.Threading.Thread.Sleep(100);  // wait to make sure connection is established.

                    if (!IsDeveloper)
                    {
                        // The callback closes the port and disables the button, then waits 300 ms
                        // before StartUpdatingFirmware reopens the port with even parity.
                        SimulatorSysCommands.SendDataFrameA0C0(SelectedPort, this, null, () =>
                        {
                            ClosePort();
                            UpdateFirmareBtn.IsEnabled = false;
                            System.Threading.Thread.Sleep(300);
                            StartUpdatingFirmware();
                        });
                    }
                    else
                    {
                        // In developer mode nothing is sent to the hardware first. The prompt asks
                        // the user to have the hardware already in bootloader mode.
                        MessageBoxResult dResult = MessageBox.Show("Do You wish to update the firmware from scratch?\n\n** If Yes, please ensure the hardware is already in Bootloader Mode.", "",
                            MessageBoxButton.OKCancel, MessageBoxImage.Question);
                        if (dResult == MessageBoxResult.OK)
                        {
                            ClosePort();
                            UpdateFirmareBtn.IsEnabled = false;
                            System.Threading.Thread.Sleep(300);
                            StartUpdatingFirmware();
                        }
                    }
                }
            } else {
                MessageBox.Show("Unable to get latest Update version. Please ensure you have a secure connection to the internet.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Open the selected port.
        /// </summary>
        /// <param name="parity"></param>
        private void OpenPort(Parity parity)
        {
            if (SelectedPort != null)
            {
                if (SelectedPort.IsOpen)
                    SelectedPort.Close();

                SelectedPort.BaudRate = 115200; // Update Default.  Makes sure port starts with correct baud
                // The update click opens the port with no parity, while the flashing step reopens
                // it with even parity.
                SelectedPort.Parity = parity;
                SelectedPort.Open();
            }
        }

        /// <summary>
        /// Closes the currently selected port.
        /// </summary>
        private void ClosePort()
        {
            // Does nothing when no port is selected or the port is already closed. This lets
            // OnFinishUpdating call it after the update click has already closed the port.
            if (SelectedPort != null && SelectedPort.IsOpen)
                SelectedPort.Close();
        }

        /// <summary>
        /// Replicates data stream update method.
        /// </summary>
        private void StartUpdatingFirmware()
        {
            // Download content of encrypted firmware file. Directory gets cleaned when the hardware update completes.
            string encFilePath = DownloadEncryptedFirmwareFile();

            // Decrypt contains into single byte array that will get flashed to the ECU.  This might require quite a bit of memory to operate with.
            if (!encFilePath.IsEmpty()) 
            {
                // A file that cannot be decrypted is reported, and nothing is flashed.
                byte[] firmwareData = DecryptFile(encFilePath);
                // OnFinishUpdating also deletes the unreadable download and re-enables the button
                // after this failure.
                if (firmwareData == null)
                {
                    MessageBox.Show("The downloaded Update could not be read.  Please try again.", null, MessageBoxButton.OK, MessageBoxImage.Error);
                    OnFinishUpdating();
                }
                else if (SelectedPort != null) 
                {
                    // Create new progress dialog window using 4 stages.
                    ProgressDialog dialog = new ProgressDialog();
                    // SetStages is called before Show because the dialog's worker starts when the
                    // window loads and reads the stage count on every pass.
                    dialog.SetStages(4);      // 1 - Erase, 2 - Flash, 3 - verify, 4 - complete.
                    dialog.ProgressLabel.Content = "Please DO NOT close the application or restart your computer while the update is in progress.";
                    dialog.Show();

                    // Ask the Firmware hardware if it's ready to start a firmware Update.
                    OpenPort(Parity.Even);
                    
                    // Wait for Port to be opened
                    System.Threading.Thread.Sleep(100);
                    // Discards bytes read before the reopen so they are not mixed into the
                    // flashing exchange.
                    ReceiveData.ClearBuffer();

                    // Initiate the firmware thread.
                    FirmwareUpdateThread ft = new FirmwareUpdateThread(SelectedPort, ReceiveData, firmwareData, this);
                    // Each progress callback advances the dialog one stage. The completion
                    // callback stops the dialog's worker, cleans up the download and port, and
                    // logs to the server only when result is true.
                    ft.SetCallbacks(
                        // OnProgressUpdate()
                        delegate() {
                            dialog.NextStage();
                        },
                        // OnProgressCompleted
                        delegate(bool result) {
                            dialog.StopWorker();
                            OnFinishUpdating();
                            if (result)
                            {
                                // Runs after OnFinishUpdating and blocks on two API calls before
                                // the success message appears.
                                SendNewHardwareUpdateLog();
                                MessageBox.Show("Hardware update Successful!");
                            } else
                            {
                                MessageBox.Show("Hardware update Failed..");
                                ErrorLog.LogError("Unable to finish Updating Firmware");
                            }
                            dialog.Close();
                        });
                    ft.StartThread();
                }
            }
            else
            {
                MessageBox.Show("Could not download the latest Update.  Please ensure you have a secure connection to the internet and try again.", null, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Downloads the encrypted firmware from URL and saves it to local hard drive.
        /// </summary>
        /// <returns>FilePath of downloaded files.</returns>
        private string DownloadEncryptedFirmwareFile()
        {
            string encryptedFileName = "thisisnotmalware.enc";
            // The saved path is built by plain concatenation, so FirmwareFolder is expected to end
            // with a directory separator. OnFinishUpdating later empties and removes that folder.
            string savedFileName = Utils.GenerateRandomString(40);

            try
            {
                Directory.CreateDirectory(Utils.FirmwareFolder);
                using (var client = new WebClient())
                {
                    client.DownloadFile(new Uri(Utils.WebServerUrl + encryptedFileName), Utils.FirmwareFolder + savedFileName);
                    return Utils.FirmwareFolder + savedFileName;
                }
            } catch (Exception e)
            {
                // Any download failure is shown with its stack trace and gives null.
                MessageBox.Show(e.Message + "\n" + e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Decrypts the downloaded file and returns a single byte array.
        /// </summary>
        /// <returns></returns>
        private byte[] DecryptFile(string filePath)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Uses AES with zero padding and the key from Utils. Zero padding can leave
                // trailing zero bytes in the plaintext, which is why the true length is stored in
                // the file header.
                Aes alg = Aes.Create();
                alg.Padding = PaddingMode.Zeros;
                byte[] iv = new byte[16];       // Initialization vector set to zeros.

                CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(Utils.EncryptionKey, iv), CryptoStreamMode.Write);
                try { 
                using (FileStream fs = new FileStream(filePath, FileMode.Open))
                {
                    // The file starts with an 8-byte header that is not decrypted, and the rest of
                    // the file is the ciphertext. Only the first four header bytes are read as the
                    // length, in the machine's byte order.
                    byte[] dataLen = new byte[8];
                    for (int i = 0; i < 8; i++) // Read first 8 bytes of file to determine size.
                        dataLen[i] = (byte)fs.ReadByte();

                    fs.CopyTo(cs);
                    cs.Flush();
                    
                    // For example, a header beginning 00 10 00 00 on little-endian hardware gives
                    // 4,096, so only the first 4,096 decrypted bytes are returned and any padding
                    // after them is dropped.
                    int numBytes = BitConverter.ToInt32(dataLen, 0);
                    byte[] decryptedData = ms.ToArray();
                    byte[] RealDecryptedData = new byte[numBytes];
                    Array.Copy(decryptedData, RealDecryptedData, numBytes);

                    return RealDecryptedData;
                }
                } catch (Exception e)
                {
                    // A failure to read or decrypt goes only to debug output and returns null,
                    // which StartUpdatingFirmware reports to the user.
                    System.Diagnostics.Debug.WriteLine(e.Message + "\n" + e.StackTrace);
                    return null;
                }
            }
        }      

        private void SendNewHardwareUpdateLog()
        {
            // Result blocks the calling thread until the API answers.
            Int64 timestamp = ApiClient.GetCurrentUnixTime().Result;
            string comments;
            if (IsDeveloper)
                comments = "Updated from Developer";
            else
                comments = "Updated from User";

            // Pairs the serial number from user settings with the version offered in the
            // confirmation prompt.
            FirmwareUpdateLog log = new FirmwareUpdateLog
            {
                SerialNumber = EcuSimulator.Properties.Settings.Default.SimSerialNo,
                FirmwareVersion = latestUpdateLog.Version,
                DateUpdated = timestamp,
                Comments = comments
            };

            string r = ApiClient.CreateFwUpdateLog(log).Result;
            // A null reply is only written to the error log. It does not change the success
            // message shown afterwards.
            if (r == null)
                ErrorLog.LogError("Unable to log a Firmware update log");

        }

        /// <summary>
        /// Static, so it works without a window. It downloads the log list into SaveDirectory,
        /// parses it, deletes the local copy and returns the last entry. It returns null on a
        /// download or parse failure and for a null or empty list.
        /// </summary>
        public static UpdateLog DownloadFirmwareVersion()
        {
            List<UpdateLog> updateLogs = new List<UpdateLog>();
            string savedFileName = "firmware_update_logs.json";
            try
            {
                Directory.CreateDirectory(Utils.SaveDirectory);
                using (var client = new WebClient())
                {
                    client.DownloadFile(new Uri(Utils.WebServerUrl + savedFileName), Utils.SaveDirectory + savedFileName);
                    using (StreamReader file = new StreamReader(Utils.SaveDirectory + savedFileName))
                    {
                        string json = file.ReadToEnd();
                        updateLogs = JsonConvert.DeserializeObject<List<UpdateLog>>(json);
                    }
                }
            }
            catch (Exception)
            {
                // A failed download and a log that is not valid JSON both give no version.
                return null;
            }
            // Reached only after a successful download and parse, so the local copy exists here.
            File.Delete(Utils.SaveDirectory + savedFileName);
            if (updateLogs != null && updateLogs.Count > 0)
                return updateLogs[updateLogs.Count - 1];
            else
                return null;
        }
    }
}
