/*
 * Fills the About dialog when it is constructed: the deployed version, the active protocol from
 * MainWindow's shared CurrentProtocol, the simulator serial and firmware from ApplicationData, and
 * the stored license key, shown beside a scaled logo.
 */
using System;
using System.Configuration;
using System.Deployment.Application;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EcuSimulator.Utilities;
using TransformedBitmap = System.Windows.Media.Imaging.TransformedBitmap;

namespace EcuSimulator
{
    public partial class AboutWindow: Window
    {
        public AboutWindow ()
        {
            InitializeComponent();
            InitLogo();
            // CurrentDeployment throws when the application was not started as a ClickOnce
            // deployment, for example from a debugger, so the version falls back to "Unknown".
            try
            {
                VersionLabel.Text = ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + "\n" + ex.StackTrace);
                VersionLabel.Text = "Unknown";
            }

            ComProtocol.Content = MainWindow.CurrentProtocol.GetName();

            // The path row and its separator are shown only when the developer setting is on; they
            // hold the path of the per-user config file that the settings are saved to.
            if (Properties.Settings.Default.IsDeveloper)
            {
                SettingsSavePath.Visibility = Visibility.Visible;
                SavePathLineSeparator.Visibility = Visibility.Visible;
                SettingsSavePath.Text = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
            }

            SimulatorSerial.Content = ApplicationData.SimSerialNo.IsEmpty() ? "Unknown" : ApplicationData.SimSerialNo;
            SimulatorVerison.Content = ApplicationData.SimFirmwareVersion.IsEmpty() ? "Unknown" : ApplicationData.SimFirmwareVersion;
            LicenseLabel.Text = Properties.Settings.Default.LicenseKey;
        }

        public void InitLogo ()
        {
            AboutLogo.Source = new TransformedBitmap(new BitmapImage(new Uri("pack://application:,,,/images/GES Logo.png")),
                                                     new System.Windows.Media.ScaleTransform(0.2, 0.2));
        }
    }
}
