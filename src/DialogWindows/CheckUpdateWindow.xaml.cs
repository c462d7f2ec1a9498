/*
 * Lists the serial ports, asks the simulator board on the chosen port for its firmware version,
 * and compares it with the latest version from the firmware update log. The constructor fills the
 * port list, and choosing a port sets SelectedPort and enables the check button. A click opens the
 * port, starts the receive thread and the send handler, and sends the A0C5 frame with a failure
 * callback and a success callback. Each path, including an exception, goes through ClosePort. A
 * refresh clears the handler's lists and the combo box, then fills them again.
 */
using EcuSimulator.Threads;
using EcuSimulator.Utilities;
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;
using EcuSimulator.ProtocolParams;
using Newtonsoft.Json;

namespace EcuSimulator.DialogWindows
{
    public partial class CheckUpdateWindow : Window
    {
        /// <summary>
        /// Set only by the selection handler, from ComportHandler.Ports. GetLatestVersions opens,
        /// configures and closes this port.
        /// </summary>
        private SerialPort SelectedPort;

        private ComportHandler ComportHandler = new ComportHandler();

        public CheckUpdateWindow()
        {
            InitializeComponent();
            InitConnection();
        }

        /// <summary>
        /// When no ports are found, a placeholder entry is shown and both the list and the button
        /// are disabled. A refresh that finds ports enables the list again.
        /// </summary>
        private void InitConnection()
        {
            ComportHandler.GetPorts();

            if(ComportHandler.PortNames.Count == 0)
            {
                ComPortList.Items.Add("No Comports Available");
                ComPortList.IsEnabled = false;
                CheckUpdateButton.IsEnabled = false;
            }
            else
            {
                foreach(string x in ComportHandler.PortNames)
                {
                    ComPortList.Items.Add(x);
                }
                ComPortList.IsEnabled = true;
                // The handler is attached before SelectedIndex is set, so selecting the first
                // entry runs it at once, which picks that port and enables the button.
                ComPortList.SelectionChanged += ComPortList_SelectionChanged;
                ComPortList.SelectedIndex = 0;
            }
        }

        private void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the selection handler enables the button again, so it stays off after a check
            // until the selection changes.
            CheckUpdateButton.IsEnabled = false;
            GetLatestVersions();
        }

        private void RefreshButton_Clicked(object sender, RoutedEventArgs e)
        {
            ComportHandler.ClearPortList();
            // The handler is detached first so that clearing the items, which drops the selection,
            // does not run it against an emptied list. InitConnection attaches it again only when
            // ports are found.
            ComPortList.SelectionChanged -= ComPortList_SelectionChanged;
            ComPortList.Items.Clear();
            InitConnection();
        }

        private void ComPortList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectedPort = ComportHandler.Ports[ComPortList.SelectedIndex + 1];
            CheckUpdateButton.IsEnabled = true;
        }

        /// <summary>
        /// Asks the board on SelectedPort for its firmware version with A0C5, then compares it with
        /// the latest entry of the firmware update log. It only reports; Settings > Firmware Update
        /// installs.
        /// </summary>
        private void GetLatestVersions()
        {
            ReceiveDataThread receiveData = new ReceiveDataThread(SelectedPort, this);
            try
            {
                // Any open session on the port is closed, and the port is reopened at 115200 baud
                // for the query.
                if (SelectedPort.IsOpen) SelectedPort.Close();
                SelectedPort.BaudRate = 115200;
                SelectedPort.Open();
                // The receive thread starts before the send handler is given it and the port. The
                // A0C5 frame goes out only after both are running and a 100 ms pause.
                receiveData.Start();
                SendDataHandler.AttachContext(this);
                SendDataHandler.Start(receiveData, SelectedPort);
                Thread.Sleep(100);
                // The first callback handles a failed request and the second a received response.
                // Each closes the port before it shows a message.
                SimulatorSysCommands.SendDataFrameA0C5(() =>
                {
                    ClosePort(receiveData);
                    MessagePrompts.ShowGenericErrorMessage("Unable to get the Firmware Version of the Simulator. Please ensure the Hardware is connected properly to the computer.");
                }, () =>
                {
                    // Bytes 21 to 23 of the response hold the firmware version.
                    string boardVersion = MainWindow.VersionConversion(Utils.ByteArrayToString(receiveData.ResponseData, 21, 3));
                    ClosePort(receiveData);
                    UpdateLog latestUpdateLog = FirmwareUpdateWindow.DownloadFirmwareVersion();
                    if (latestUpdateLog == null)
                    {
                        MessageBox.Show("Unable to get latest Update version. Please ensure you have a secure connection to the internet.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    string message = "Simulator Firmware: " + boardVersion + "\nLatest Firmware: " + latestUpdateLog.Version + "\n\nNotes: \n";
                    foreach (string point in latestUpdateLog.Points)
                        message += "- " + point + "\n";
                    Version board, latest;
                    // The newer-firmware note appears only when both strings parse as
                    // System.Version and the latest is greater, for example board 1.2.3 and latest
                    // 1.3.0. Equal versions, or a string that fails to parse, give the up-to-date
                    // message.
                    if (Version.TryParse(boardVersion, out board) && Version.TryParse(latestUpdateLog.Version, out latest) && latest > board)
                        message += "\nFirmware " + latestUpdateLog.Version + " is newer. You can install it from Settings > Firmware Update.";
                    else
                        message += "\nThe Simulator has the latest Firmware.";
                    MessageBox.Show(message, "Check For Updates", MessageBoxButton.OK, MessageBoxImage.Information);
                });
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + "\n" + ex.StackTrace);
                // Reached when opening the port or starting the threads throws. The receive thread
                // is stopped and the port closed before the error is shown.
                ClosePort(receiveData);
                MessagePrompts.ShowGenericErrorMessage("Could not open the Serial Port.\n" + ex.Message);
            }
        }

        /// <summary>
        /// The send thread ends by itself once the port is closed.
        /// </summary>
        private void ClosePort(ReceiveDataThread receiveData)
        {
            receiveData.Stop();
            if (SelectedPort.IsOpen) SelectedPort.Close();
        }
    }
}
