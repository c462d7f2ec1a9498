/*
 * Lets the user pick a serial port, protocol and baud rate, then hands them to the owning
 * MainWindow to start communication. The port list comes from ComportHandler with a "Select
 * Port..." placeholder at index 0, and the baud list is rebuilt from the chosen protocol whenever
 * the protocol changes. On connect, the choices are written to MainWindow's static CurrentProtocol
 * and CurrentBaudRate before StartCommunications is called; if that fails, the lists are unlocked
 * and filled again. Refreshing replaces the whole control with a new instance.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using EcuSimulator.Controls;
using EcuSimulator.Utilities;

namespace EcuSimulator
{
    public partial class ConnectionControl : UserControl
    {
        private readonly ComportHandler comportHandler = new ComportHandler();

        private SerialPort         SelectedPort     = null;
        private Protocols          SelectedProtocol = Protocols.J1939;
        private BaudRates          SelectedBaudRate = BaudRates._250K;
        public  MainWindow         Context          { get; set; }

        public ConnectionControl ()
        {
            // The control is not yet inside a window while it is being constructed, so callers set
            // Context afterwards, as RefreshPortsClicked does.
            Context = (MainWindow)Window.GetWindow(this);
            InitializeComponent();
            InitConnection();
            InitializeUiElements();
        }

        private void InitConnection ()
        {
            comportHandler.GetPorts();

            foreach (var port in comportHandler.PortNames)
            {
                ComportList.Items.Add(port);
            }

            // The placeholder is inserted after the real ports, so index 0 means no port, and
            // selecting it fires ComportList_SelectionChanged, which keeps Connect disabled.
            ComportList.Items.Insert(0, "Select Port...");
            ComportList.SelectedIndex = 0;
        }

        private void InitializeUiElements ()
        {
            // ADD PROTOCOL
            foreach (var proto in Utils.ProtocolList)
                ProtocolList.Items.Add(proto);

            // The starting selection follows the protocol already stored in MainWindow; setting it
            // fires ProtocolList_SelectionChanged, which also refreshes the baud list before the
            // explicit call below.
            ProtocolList.SelectedIndex = MainWindow.CurrentProtocol.GetProtocolIndex();

            // ADD BAUDRATE
            RefreshBaudRateList();

            // SET LOGO
            MainLogo.Source = new TransformedBitmap(new BitmapImage(new Uri("pack://application:,,,/images/GES Logo.png")), new System.Windows.Media.ScaleTransform(0.5, 0.5));
        }

        private void ConnectButton_Click (object sender, RoutedEventArgs e)
        {
            try
            {
                // The inputs are locked while connecting; in this code they are released only by
                // ResetUI, when the connection attempt throws.
                ConnectButton.Content = "Connecting...";
                ConnectButton.IsEnabled = false;
                ComportList.IsEnabled = false;
                ProtocolList.IsEnabled = false;

                MainWindow.CurrentProtocol = SelectedProtocol;
                MainWindow.CurrentBaudRate = SelectedBaudRate;
                Context.StartCommunications(SelectedPort);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + "\n" + ex.StackTrace);
                ResetUI();
                MessageBox.Show("The port could not be openned\n" + ex.Message, "Port Error", MessageBoxButton.OK);
            }
        }

        private void RefreshPortsClicked (object sender, RoutedEventArgs e)
        {
            // An open port is closed first, so no port is left open behind the replacement
            // control, whose constructor enumerates the ports again.
            if (Context.SelectedPort != null && Context.SelectedPort.IsOpen)
                Context.CloseSerialPort();

            var control = new ConnectionControl();
            control.Context = Context;
            Context.LoadControl(control);
        }

        private void ComportList_SelectionChanged (object sender, SelectionChangedEventArgs e)
        {
            if (ComportList.SelectedIndex != 0)
            {
                ConnectButton.IsEnabled = true;
                SelectedPort = comportHandler.Ports[ComportList.SelectedIndex];
            }
            else
            {
                ConnectButton.IsEnabled = false;
            }
        }

        private void ProtocolList_SelectionChanged (object sender, SelectionChangedEventArgs e)
        {
            int selectionIndex = ((ComboBox)sender).SelectedIndex;

            switch (selectionIndex)
            {
                case 0:     // J1939
                    SelectedProtocol = Protocols.J1939;
                    break;
                case 1:     // OBD2
                    SelectedProtocol = Protocols.OBDII;
                    break;
                case 2:     // J1587
                    SelectedProtocol = Protocols.J1587;
                    break;
                // Any other index resets the list to J1939; setting SelectedIndex raises this
                // handler again, so the selection is reapplied through case 0.
                default:
                    ProtocolList.SelectedIndex = 0;
                    MessageBox.Show("This Protocol has not been implemented yet.");
                    break;
            }

            RefreshBaudRateList();
        }

        private void BaudList_SelectionChanged (object sender, SelectionChangedEventArgs e)
        {
            int selectionIndex = ((ComboBox)sender).SelectedIndex;
            BaudRates[] bauds = SelectedProtocol.getBauds();

            // The ComboBox index lines up with bauds because RefreshBaudRateList adds the items in
            // getBauds order.
            if (bauds != null && bauds.Length > 0)
                SelectedBaudRate = bauds[selectionIndex];
            else
                SelectedBaudRate = BaudRates._DEFAULT;
        }

        private void RefreshBaudRateList ()
        {
            // Clearing the items sets SelectedIndex to -1 and raises SelectionChanged, which would
            // index bauds with -1, so the handler is detached until the new items are in.
            BaudList.SelectionChanged -= BaudList_SelectionChanged;
            BaudList.Items.Clear();

            foreach (var baud in SelectedProtocol.getBauds())
                BaudList.Items.Add(baud);

            // The handler is reattached before index 0 is selected, so that selection stores the
            // first baud rate in SelectedBaudRate; a list with a single entry is disabled because
            // there is no choice to make.
            BaudList.SelectionChanged += BaudList_SelectionChanged;
            if (BaudList.Items.Count > 0)
            {
                BaudList.SelectedIndex = 0;
                if (BaudList.Items.Count == 1)
                    BaudList.IsEnabled = false;
                else
                    BaudList.IsEnabled = true;
            }
        }

        /// <summary>
        /// InitializeComponent loads the XAML only once, so the lists are emptied and the controls
        /// locked by ConnectButton_Click are released here before they are filled again. The
        /// selection handlers are detached while clearing, because an empty list selects index -1.
        /// </summary>
        private void ResetUI ()
        {
            ComportList.SelectionChanged -= ComportList_SelectionChanged;
            ProtocolList.SelectionChanged -= ProtocolList_SelectionChanged;
            ComportList.Items.Clear();
            ProtocolList.Items.Clear();
            comportHandler.ClearPortList();
            ComportList.SelectionChanged += ComportList_SelectionChanged;
            ProtocolList.SelectionChanged += ProtocolList_SelectionChanged;
            ConnectButton.Content = "Connect";
            ComportList.IsEnabled = true;
            ProtocolList.IsEnabled = true;
            InitializeComponent();
            InitConnection();
            InitializeUiElements();
        }
    }
}
