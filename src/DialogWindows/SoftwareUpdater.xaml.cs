/*
 * Shows the installed version and, on request, checks the manifest location from Utils for a newer
 * release through ApplicationInstaller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EcuSimulator.Utilities;

namespace EcuSimulator.DialogWindows
{
    /// <summary>
    /// Interaction logic for SoftwareUpdater.xaml
    /// </summary>
    public partial class SoftwareUpdater : Window
    {
        public SoftwareUpdater()
        {
            InitializeComponent();
            try { 
                // CurrentDeployment throws when the application was not installed through
                // ClickOnce, and the label then shows Not Found.
                VersionText.Content = "Version: " + System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
            } catch (Exception e)
            {
                Console.WriteLine(e.Message + "\n" + e.StackTrace);
                VersionText.Content = "Not Found";
            }
        }

        private void CheckForUpdate_Clicked(object sender, RoutedEventArgs e)
        {
            ApplicationInstaller updater = new ApplicationInstaller();
            updater.CheckForUpdate(Utils.ApplicationManifest);
        }
    }
}
