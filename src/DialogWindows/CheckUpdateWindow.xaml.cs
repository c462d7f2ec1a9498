using EcuSimulator.Utilities;
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;
using EcuSimulator.ProtocolParams;
using Newtonsoft.Json;

namespace EcuSimulator.DialogWindows
{
    public partial class CheckUpdateWindow : Window
    {
        private SerialPort SelectedPort;

        private ComportHandler ComportHandler = new ComportHandler();

        public CheckUpdateWindow()
        {
            InitializeComponent();
            InitConnection();
        }

        /// <summary>
        /// When no ports are found, a placeholder entry is shown and both the list and the button
        /// are disabled.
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
                // Subscribed before SelectedIndex is set, so selecting the first port runs the
                // handler and enables the button.
                ComPortList.SelectionChanged += ComPortList_SelectionChanged;
                ComPortList.SelectedIndex = 0;
            }
        }

        private void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Stays disabled until the next selection change, so one click starts only one check.
            CheckUpdateButton.IsEnabled = false;
            GetLatestVersions();
        }

        private void RefreshButton_Clicked(object sender, RoutedEventArgs e)
        {
            ComportHandler.ClearPortList();
            // Unsubscribed before Items.Clear, so clearing does not run the handler against an
            // empty list.
            ComPortList.SelectionChanged -= ComPortList_SelectionChanged;
            ComPortList.Items.Clear();
            InitConnection();
        }

        private void ComPortList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectedPort = ComportHandler.Ports[ComPortList.SelectedIndex + 1];
            CheckUpdateButton.IsEnabled = true;
        }

        private void GetLatestVersions()
        {
            
        }
    }
}
