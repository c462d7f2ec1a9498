/*
 * Drives the simulator connection from port opening to protocol page. StartCommunications opens
 * the serial port and starts the receive and send workers. It then reads the device's serial
 * number, lock state and firmware version, unlocks the device if it is locked, and calls
 * SendProtocol to set the protocol and baud rate. SendProtocol starts a handshake, and a
 * successful first handshake loads the matching protocol page. A failure at any step stops the
 * workers, closes the port and goes back to a new ConnectionControl through LoadControl.
 * LoadControl keeps currentPage, currentProtocolPage and CurrentProtocol in step. Menu handlers
 * open dialogs or act on the current protocol page, and closing the window closes the port, stops
 * the license checker and saves page parameters.
 */
using System;
using System.Windows.Controls;
using System.IO.Ports;
using System.Threading;
using EcuSimulator.Utilities;
using EcuSimulator.Threads;
using System.Linq;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows;
using EcuSimulator.Interfaces;
using EcuSimulator.DialogWindows;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using EcuSimulator.API;
using EcuSimulator.API.Models;

namespace EcuSimulator
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static and shared across the application. SendProtocol sends it to the device and
        /// HandshakeSuccess uses it to pick the page. LoadControl sets it back to NONE whenever a
        /// page that is not a protocol page is shown.
        /// </summary>
        public static Protocols CurrentProtocol = Protocols.NONE;
        public static BaudRates CurrentBaudRate = BaudRates._500K;
        /// <summary>
        /// Set from ApplicationData only in the constructor. StartCommunications updates
        /// ApplicationData and the settings, but not this field.
        /// </summary>
        public static string SerialNumber = "";

        public ReceiveDataThread ReceiveData
        {
            get { return _receiveData; }
        }

        public SerialPort SelectedPort
        {
            get { return _selectedPort; }
            // A null assignment is ignored, so the previous port stays selected.
            set { if (value != null) _selectedPort = value; }
        }

        private SerialPort _selectedPort = null;
        /// <summary>
        /// This field and _handshake stay null until the first InitializeThreads call and are
        /// replaced on each connection. That is why StopThreads checks them for null.
        /// </summary>
        private ReceiveDataThread _receiveData = null;
        private HandshakeThread _handshake = null;
        private LicensingTask LicenseChecker = null;
        /// <summary>
        /// Non-null only while the shown page implements IProtocolControl. LoadControl sets it
        /// together with currentPage.
        /// </summary>
        private IProtocolControl currentProtocolPage = null;
        private UserControl currentPage = null;

        public MainWindow()
        {
            InitializeComponent();
            this.Title = Utils.ApplicationName;
            SerialNumber = ApplicationData.SimSerialNo;
            // The menu check mirrors the saved setting, and SaveParams_Click writes any change
            // back.
            SaveParamsMenuItem.IsChecked = Properties.Settings.Default.SaveParams;
            currentPage = new ConnectionControl();
            ((ConnectionControl)currentPage).Context = this;
            PageDisplay.Navigate(currentPage);
            // The developer menu is shown only when the IsDeveloper setting is true.
            if (Properties.Settings.Default.IsDeveloper) DeveloperMenu.Visibility = Visibility.Visible;
            else DeveloperMenu.Visibility = Visibility.Collapsed;
            // Runs for the life of the window and is stopped in OnWindowClosed.
            LicenseChecker = new LicensingTask(this);
            LicenseChecker.Start();
        }

        /// <summary>
        /// Opens the serial port, reads the serial number and firmware version of the Simulator and sets its protocol
        /// </summary>
        public void StartCommunications(SerialPort port)
        {
            // Any exception thrown while opening the port or setting up the workers lands in the
            // catch below. It tears everything down and shows a new connection page.
            try
            {
                OpenPort(port);
                int attempts = 0;
                // Waits up to 10 × 100 ms, about one second, for the port to report open. If
                // attempts reaches 10, the port never opened.
                while (!_selectedPort.IsOpen && attempts < 10)
                {
                    Thread.Sleep(100);
                    attempts++;
                }
                if (attempts < 10)
                {
                    // The workers must exist and the receive worker must be running before the
                    // first command is sent, because the reply is read from
                    // _receiveData.ResponseData.
                    InitializeThreads();
                    _receiveData.Start();
                    Thread.Sleep(100);
                    // Asks the device for its identity. The first callback handles failure and the
                    // second handles the reply.
                    SimulatorSysCommands.SendDataFrameA0C5(() =>
                    {
                        ReceiveData.Stop();
                        CloseSerialPort();
                        ConnectionControl controlPage = new ConnectionControl();
                        controlPage.Context = this;
                        LoadControl(controlPage);
                        MessagePrompts.ShowGenericErrorMessage("Unable to get the Serial Number of the Simulator. Please ensure the Hardware is connected properly to the computer.");
                    }, () =>
                    {
                        // The reply is read as bytes 0–19 serial number, byte 20 lock state and
                        // bytes 21–23 firmware version. For example, the version characters "123"
                        // become "1.2.3" through VersionConversion.
                        string serialNo = Utils.ByteArrayToString(_receiveData.ResponseData, 0, 20);
                        string lockState = Utils.ByteArrayToString(_receiveData.ResponseData, 20, 1);
                        string fwVersion = Utils.ByteArrayToString(_receiveData.ResponseData, 21, 3);
                        fwVersion = VersionConversion(fwVersion);
                        Debug.WriteLine(serialNo);
                        Debug.WriteLine(lockState);
                        Debug.WriteLine(fwVersion);
                        // A serial number that differs from the saved one, including the first one
                        // ever seen, is logged to the API as a hardware movement. .Result blocks
                        // until the call returns. A null response is only written to the error
                        // log, and the connection continues.
                        if (!Properties.Settings.Default.SimSerialNo.Equals(serialNo))
                        {
                            string response = ApiClient.CreateHardwareMovementLog(new HardwareMovementLog()
                            {
                                SerialNumber = serialNo,
                                Key = Properties.Settings.Default.LicenseKey,
                                DateMoved = ApiClient.GetCurrentUnixTime().Result,
                                Comments = Properties.Settings.Default.SimSerialNo.IsEmpty() ? "First Time Connection" : "New Hardware detected with Simulator"
                            }).Result;
                            if (response == null) ErrorLog.LogError("Unable to log Hardware Movement Event");
                        }
                        // Both the in-memory copy and the saved settings are updated, so a later
                        // run knows which device was last connected.
                        ApplicationData.SimSerialNo = serialNo;
                        ApplicationData.SimFirmwareVersion = fwVersion;
                        Properties.Settings.Default.SimSerialNo = serialNo;
                        Properties.Settings.Default.SimVersion = fwVersion;
                        Properties.Settings.Default.Save();
                        // "L" marks a locked device. The unlock command is sent first, and
                        // SendProtocol runs only if it succeeds. Both paths wait 100 ms before
                        // SendProtocol.
                        if (lockState.Equals("L"))
                        {
                            SimulatorSysCommands.SendDataFrameA0D5(() =>
                            {
                                ReceiveData.Stop();
                                CloseSerialPort();
                                ConnectionControl controlPage = new ConnectionControl();
                                controlPage.Context = this;
                                LoadControl(controlPage);
                                MessagePrompts.ShowGenericErrorMessage("The device has been previously locked and there was an error unlocking it.  Please contact Northwind Labs for further details.");
                            }, () =>
                            {
                                Thread.Sleep(100);
                                SendProtocol();
                            });
                        }
                        else
                        {
                            Thread.Sleep(100);
                            SendProtocol();
                        }
                    });
                }
                else
                {
                    // Reached when the port did not report open within the wait.
                    CloseSerialPort();
                    ConnectionControl controlPage = new ConnectionControl();
                    controlPage.Context = this;
                    LoadControl(controlPage);
                    System.Windows.MessageBox.Show("Could not open the Serial Port.");
                }
            }
            catch (Exception ex)
            {
                // Logged to the debug output only; the user sees the exception message in the box
                // below.
                Debug.WriteLine(ex.Message + "\n" + ex.StackTrace);
                CloseSerialPort();
                ConnectionControl controlPage = new ConnectionControl();
                controlPage.Context = this;
                LoadControl(controlPage);
                System.Windows.MessageBox.Show("Could not open the Serial Port.\n" + ex.Message);
            }
        }

        /// <summary>
        /// Sets the Simulator to the current protocol and baud rate, then starts the handshake
        /// </summary>
        public void SendProtocol()
        {
            // Sends CurrentProtocol and CurrentBaudRate. On success it waits 100 ms and starts the
            // handshake, whose result arrives later in HandshakeSuccess or HandshakeFail.
            SimulatorSysCommands.SendDataFrameA0B5(CurrentProtocol, CurrentBaudRate, () =>
            {
                ReceiveData.Stop();
                CloseSerialPort();
                System.Windows.MessageBox.Show("Failed to set the Simulator to " + CurrentProtocol.ToString() + "\nPlease Try disconnecting the device from the computer and reconnecting it and try again.");
                ConnectionControl controlPage = new ConnectionControl();
                controlPage.Context = this;
                LoadControl(controlPage);
            }, () =>
            {
                Thread.Sleep(100);
                _handshake.StartHandshake();
            });
        }

        public void InitializeThreads()
        {
            // Both workers are bound to SelectedPort, so OpenPort must run first. HandshakeSuccess
            // and HandshakeFail are passed to the handshake as its callbacks.
            _receiveData = new ReceiveDataThread(SelectedPort, this);
            _handshake = new HandshakeThread(SelectedPort, HandshakeSuccess, HandshakeFail);
            // The send handler gets this window and the receive worker before it starts.
            SendDataHandler.AttachContext(this);
            SendDataHandler.Start(_receiveData, SelectedPort);
        }

        public void OpenPort(SerialPort port)
        {
            _selectedPort = port;
            // An open port is closed before its baud rate is changed. The host link always uses
            // 115200, whatever CurrentBaudRate is sent to the device.
            if (_selectedPort.IsOpen) _selectedPort.Close();
            _selectedPort.BaudRate = 115200;
            _selectedPort.Open();
        }

        public void StopThreads()
        {
            // Can run before any connection, for example from OnWindowClosed, hence the null
            // checks. SendDataHandler.Stop is called in every case.
            if (_receiveData != null) _receiveData.Stop();
            if (_handshake != null) _handshake.StopHandshake();
            SendDataHandler.Stop();
        }

        private void HandshakeSuccess()
        {
            // A page is loaded only on the first handshake of a connection; later successful
            // handshakes leave the shown page alone. A protocol with no case here, such as NONE,
            // loads nothing and leaves the title unchanged.
            if (_handshake.IsFirstConnection)
            {
                switch (CurrentProtocol)
                {
                    case Protocols.J1939:
                        this.Title = Utils.ApplicationName + " - J1939 " + CurrentBaudRate.ToString();
                        J1939Control j1939Page = new J1939Control();
                        j1939Page.Context = this;
                        LoadControl(j1939Page);
                        break;
                    case Protocols.OBDII:
                        this.Title = Utils.ApplicationName + " - OBDII (ISO 15765) " + CurrentBaudRate.ToString();
                        OBD2Control obd2Page = new OBD2Control();
                        obd2Page.Context = this;
                        LoadControl(obd2Page);
                        break;
                    case Protocols.J1587:
                        this.Title = Utils.ApplicationName + " - J1587/J1708 " + CurrentBaudRate.ToString();
                        J1587Control j1587Page = new J1587Control();
                        j1587Page.Context = this;
                        LoadControl(j1587Page);
                        break;
                }
            }
        }

        /// <summary>
        /// currentProtocolPage is still null when the first handshake of a connection fails, since
        /// no protocol page has been loaded yet. Clears the bytes still buffered from the failed
        /// connection before closing the port.
        /// </summary>
        private void HandshakeFail()
        {
            _receiveData.MainBuffer.Buffer.Clear();
            CloseSerialPort();
            // Parameters are saved and page threads stopped after the port has been closed.
            currentProtocolPage?.SaveParameters();
            currentProtocolPage?.StopAllThreads();
            // Loading a connection page also sets CurrentProtocol back to NONE through
            // LoadControl.
            ConnectionControl controlPage = new ConnectionControl();
            controlPage.Context = this;
            LoadControl(controlPage);
            MessagePrompts.ShowGenericErrorMessage("Unable to communicate with the device. Please ensure your device is connected to the computer.");
            ErrorLog.LogError("Unable to communicate with the device");
        }

        private void OnWindowClosed(object sender, EventArgs e)
        {
            // CloseSerialPort stops the workers before the port closes. The protocol page saves
            // its parameters after that.
            CloseSerialPort();
            LicenseChecker.Stop();
            if (currentProtocolPage != null)
            {
                currentProtocolPage.SaveParameters();
                currentProtocolPage.StopAllThreads();
            }
        }

        /// <summary>
        /// Shows the given page and sets the menu items for it
        /// </summary>
        public void LoadControl(UserControl page)
        {
            currentPage = page;
            // The as-cast gives null for pages that are not protocol pages, which picks the else
            // branch.
            IProtocolControl proto = page as IProtocolControl;
            if (proto != null)
            {
                currentProtocolPage = proto;
                // The update menu items are hidden while a protocol page is shown and visible
                // otherwise.
                FwUpdater.Visibility = Visibility.Collapsed;
                SoftwareUpdater.Visibility = Visibility.Collapsed;
                UpdateChecker.Visibility = Visibility.Collapsed;
                // FlashFirmawre is changed only for developers, matching the developer menu shown
                // in the constructor.
                if (Properties.Settings.Default.IsDeveloper) FlashFirmawre.Visibility = Visibility.Collapsed;
            }
            else
            {
                CurrentProtocol = Protocols.NONE;
                currentProtocolPage = null;
                FwUpdater.Visibility = Visibility.Visible;
                SoftwareUpdater.Visibility = Visibility.Visible;
                UpdateChecker.Visibility = Visibility.Visible;
                if (Properties.Settings.Default.IsDeveloper) FlashFirmawre.Visibility = Visibility.Visible;
            }
            // Navigates to currentPage, which is the page just passed in.
            PageDisplay.Navigate(currentPage);
        }

        /// <summary>
        /// Opens the Script Editing Window
        /// </summary>
        private void CreateScript_Clicked(object sender, RoutedEventArgs e)
        {
            CreateScriptWindow win = new CreateScriptWindow();
            win.Owner = Window.GetWindow(this);
            win.ShowDialog();
        }

        /// <summary>
        /// Opens the Script Editor Window
        /// </summary>
        private void EditScript_Clicked(object sender, RoutedEventArgs e)
        {
            DialogWindows.EditScriptWindow win = new EcuSimulator.DialogWindows.EditScriptWindow();
            win.Owner = this;
            win.ShowDialog();
        }

        /// <summary>
        /// Opens the Script Selector Window
        /// </summary>
        private void RunScript_Clicked(object sender, RoutedEventArgs e)
        {
            RunScriptDialog win = new RunScriptDialog();
            win.Owner = this;
            win.ShowDialog();
            // The script runs only when the port is open and a protocol page is shown, and it runs
            // on that page.
            if (win.isRunningScript())
            {
                // A script needs an open port and a shown protocol page; otherwise the user is
                // asked to connect.
                if (SelectedPort != null && SelectedPort.IsOpen && currentProtocolPage != null)
                {
                    currentProtocolPage.RunDriverScript(win.getSelectedScript());
                }else
                {
                    System.Windows.MessageBox.Show("Please connect to the device before running the script");
                }
            }
        }

        /// <summary>
        /// Opens the Checksum Calculator Window
        /// </summary>
        private void OpenChecksumCalc_Clicked(object sender, RoutedEventArgs e)
        {
            // Opens only if the feature is unlocked. The window opens with Show, not ShowDialog,
            // so the main window stays usable.
            if (FeaturesManager.GetStatus(FeatureType.CHECKSUM_CALCULATOR))
            {
                ChecksumCalculator.MainWindow win = new ChecksumCalculator.MainWindow();
                win.Owner = this;
                win.Show();
            }else
            {
                System.Windows.MessageBox.Show("This feature has not been unlocked for this Simulator. Please contact the provider for details", "", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Opens the About Window
        /// </summary>
        private void AboutMenu_Clicked(object sender, RoutedEventArgs e)
        {
            AboutWindow win = new AboutWindow();
            win.Owner = this;
            win.ShowDialog();
        }

        private void SaveParams_Click(object sender, RoutedEventArgs e)
        {
            // Reads the menu item's checked state and saves it to the settings at once.
            Properties.Settings.Default.SaveParams = ((MenuItem)sender).IsChecked;
            Properties.Settings.Default.Save();
            Debug.WriteLine("SaveParams saved as " + Properties.Settings.Default.SaveParams.ToString());
        }

        /// <summary>
        /// Opens the Firmware Update Window
        /// </summary>
        private void FirmwareUpdate_Clicked(object sender, RoutedEventArgs e)
        {
            FirmwareUpdateWindow win = new FirmwareUpdateWindow();
            win.Owner = this;
            win.ShowDialog();
        }

        private void SoftwareUpdate_Clicked(object sender, RoutedEventArgs e)
        {
            DialogWindows.SoftwareUpdater win = new DialogWindows.SoftwareUpdater();
            win.Owner = this;
            win.ShowDialog();
        }

        private void UpdateChecker_Clicked(object sender, RoutedEventArgs e)
        {
            CheckUpdateWindow win = new CheckUpdateWindow();
            win.Owner = this;
            win.ShowDialog();
        }

        private void ToggleLogo_Clicked(object sender, RoutedEventArgs e)
        {
            // The two logo items are always set this way round, so repeated clicks keep the same
            // logo rather than switching back and forth.
            JalveVikLogo.IsChecked = false;
            DraritecLogo.IsChecked = true;
            this.Icon = new BitmapImage(new Uri("pack://application:,,,/images/ges_logo.ico"));
            // A protocol page saves its parameters before a new page of the same protocol replaces
            // it, and a replaced page's threads are stopped. Only J1939 and OBDII pages are rebuilt.
            IProtocolControl proto = currentPage as IProtocolControl;
            if (proto == null)
            {
                // A page that is not a protocol page is replaced with a new connection page.
                ConnectionControl controlPage = new ConnectionControl();
                controlPage.Context = this;
                LoadControl(controlPage);
            }
            else
            {
                // Parameters are saved for every protocol. For protocols not listed below, the
                // existing page and its threads stay as they are.
                currentProtocolPage.SaveParameters();
                switch (CurrentProtocol)
                {
                    case Protocols.J1939:
                        currentProtocolPage.StopAllThreads();
                        J1939Control j1939Page = new J1939Control();
                        j1939Page.Context = this;
                        // The auto-update thread is set up here before loading, which
                        // HandshakeSuccess does not do.
                        j1939Page.InitAutoUpdateThread();
                        LoadControl(j1939Page);
                        break;
                    case Protocols.OBDII:
                        currentProtocolPage.StopAllThreads();
                        OBD2Control obd2Page = new OBD2Control();
                        obd2Page.Context = this;
                        obd2Page.InitAutoUpdateThread();
                        LoadControl(obd2Page);
                        break;
                }
            }
        }

        private void EncryptFile_Clicked(object sender, RoutedEventArgs e)
        {
            // Both file names are relative to the working directory. A failure is only written to
            // the error log, with no message to the user.
            if (Utils.EncryptFile("simulator.bin", "thisisnotmalware.enc")) System.Windows.MessageBox.Show("Encryption Successful");
            else ErrorLog.LogError("Unable to encrypt File");
        }

        public void BlankUploadFw_Clicked(object sender, RoutedEventArgs e)
        {
            FirmwareUpdateWindow win = new FirmwareUpdateWindow();
            // SetDeveloper is called before the dialog is shown.
            win.SetDeveloper();
            win.Owner = this;
            win.ShowDialog();
        }

        public void CloseSerialPort()
        {
            // The workers are stopped first and then the port is closed.
            StopThreads();
            try
            {
                // A failure while closing is shown to the user rather than thrown, so callers on
                // failure paths still go on to load the connection page.
                if (_selectedPort != null && _selectedPort.IsOpen) _selectedPort.Close();
            }
            catch (Exception ex)
            {
                MessagePrompts.ShowGenericErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// Puts a dot between every character of the version string
        /// </summary>
        public static string VersionConversion(string version)
        {
            // For example, "123" gives "1.2.3", a single character is returned unchanged, and an
            // empty string gives an empty string.
            string result = "";
            for (int length = version.Length, i = 0; i < length; i++)
            {
                result += version[i].ToString();
                if (i < length - 1) result += ".";
            }
            return result;
        }
    }
}
