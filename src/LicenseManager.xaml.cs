/*
 * Gates access to MainWindow behind a license check. When the window renders, a background worker
 * checks for an update, fetches the license details for this machine's id with up to five retries,
 * and registers the key's features and developer flag. It then verifies the key: a result of 100
 * opens the main window and a result of 0 shows the key entry panel. Manual activation reads the
 * typed key and verifies it. It then continues, binds the key to this machine on the server, or
 * locks the connected hardware over serial. CurrentTime is shared state: VerifyKeyOnline sets it
 * and UpdateKeyOnline reads it, so verification must run first.
 */
using System;
using System.IO;
using EcuSimulator.Controls;
using EcuSimulator.API;
using EcuSimulator.API.Models;
using EcuSimulator.ProtocolParams;
using EcuSimulator.Threads;
using EcuSimulator.Utilities;
using EcuSimulator.Properties;
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json;
using System.IO.Ports;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.ComponentModel;

namespace EcuSimulator
{
  /// <summary>
  /// Interaction logic for LicenseManager.xaml
  /// </summary>
  public partial class LicenseManager : Window
  {
    /// <summary>
    /// Runs InitialUpdateKeyCheck off the UI thread, and its ProgressChanged handler runs back on
    /// the UI thread. That is why the result is passed as a progress value rather than by touching
    /// controls directly.
    /// </summary>
    private BackgroundWorker worker = new BackgroundWorker();
    private ComportHandler comportHandler = new ComportHandler();
    private ReceiveDataThread receiveData;
    /// <summary>
    /// Server time set by VerifyKeyOnline, and later used by UpdateKeyOnline as the key's start
    /// date. It stays 0 until a time fetch succeeds.
    /// </summary>
    long CurrentTime = 0;

    public LicenseManager()
    {
      InitializeComponent();
    }

    private void OnWindow_Rendered(object sender, EventArgs e)
    {
      worker.WorkerReportsProgress = true;
      worker.DoWork += new DoWorkEventHandler(InitialUpdateKeyCheck);
      worker.ProgressChanged += new ProgressChangedEventHandler(OnProgressChanged);
      worker.RunWorkerAsync();

    }

    /// <summary>
    /// Closes every port LockHardware may have opened. Errors on close are swallowed so that one
    /// bad port does not stop the others from closing.
    /// </summary>
    private void OnWindowClosed(object sender, EventArgs e)
    {
      foreach (SerialPort port in comportHandler.Ports)
      {
        try
        {
          if (port.IsOpen) port.Close();
        }
        catch { }
      }
    }

    private void InitialUpdateKeyCheck(object sender, DoWorkEventArgs e)
    {

      ApplicationInstaller appInstaller = new ApplicationInstaller();
      appInstaller.CheckForUpdate(Utils.ApplicationManifest);
      string machineId = Utils.GetMachineId();

      if (!machineId.IsEmpty())
      {
        LicenseKeyDetails onlineKey = null;
        // Only thrown exceptions count as failures. A call that returns, even with null, leaves
        // the loop at once, so there are at most five attempts 100 ms apart.
        int timeout = 0;
        while (timeout < 5)
        {
          try
          {
            onlineKey = ApiClient.GetLicenseKey(machineId).Result;
            if (onlineKey != null && onlineKey.Features != null)
            {
              foreach (var feature in onlineKey.Features)
                FeaturesManager.AddFeature((FeatureType)feature.Feature, feature.Status);
              Settings.Default.IsDeveloper = onlineKey.IsDeveloper;
              Settings.Default.Save();
            }
          }
          catch (Exception ex)
          {
            System.Diagnostics.Debug.WriteLine(ex.Message + "\n" + ex.StackTrace);
            timeout++;
            Thread.Sleep(100);
            continue;
          }
          break;
        }
        // If all five attempts fail, onlineKey stays null and the key entry panel is shown. An
        // ERROR or ACTIVATING result reports no progress at all.
        if (onlineKey != null)
        {
          VerifyStatus onlineVerify = VerifyKeyOnline(onlineKey).Result;
          if (onlineVerify == VerifyStatus.CONTINUING)
          {
            // The locally stored key is only rewritten when it differs from the server's.
            if (!Settings.Default.LicenseKey.Equals(onlineKey.Key))
            {
              Settings.Default.LicenseKey = onlineKey.Key;
              Settings.Default.Save();
            }

            worker.ReportProgress(100);
          }
          else if (onlineVerify == VerifyStatus.EXPIRED)
          {
            // No progress is reported here; FinishLock reveals the key entry panel once the lock
            // exchange completes.
            LockHardware();
          }
        }
        else
        {
          worker.ReportProgress(0);
        }
      }
      else
      {
        worker.ReportProgress(0);
        MessagePrompts.ShowGenericErrorMessage("Unable to associate Machine to License Key.", "");
      }
    }

    private void OnProgressChanged(object sender, ProgressChangedEventArgs e)
    {

      // 100 means the key was verified for this machine; any other value, which is 0 here, leaves
      // the user to enter a key.
      if (e.ProgressPercentage == 100)
      {
        var window = new MainWindow();
        window.Show();
        Close();
      }
      else
      {
        ActivateKey.Visibility = Visibility.Visible;
        CheckKey.Visibility = Visibility.Collapsed;
      }
    }

    private void ActivateKey_Clicked(object sender, RoutedEventArgs e)
    {
      ActivateKeyBtn.IsEnabled = false;
      ActivateKeyBtn.Content = "Verifying...";
      VerifyingKey();
    }

    private void ReEnableActivateButton()
    {
      ActivateKeyBtn.Content = "Activate";
      ActivateKeyBtn.IsEnabled = true;
    }
    private async void VerifyingKey()
    {
      string keyStr = "";
      Dispatcher.Invoke(() =>
      {
        // The typed key is upper-cased before it is looked up.
        keyStr = LicenseKeyText.Text.ToUpper();
      });
      LicenseKeyDetails dbKey = ApiClient.GetLicenseKey(keyStr).Result;
      if (dbKey != null)
      {
        Settings.Default.IsDeveloper = dbKey.IsDeveloper;
        if (dbKey.Features != null)
        {
          foreach (var feature in dbKey.Features)
            FeaturesManager.AddFeature((FeatureType)feature.Feature, feature.Status);
        }
        Settings.Default.Save();
        // Besides choosing the branch, this sets CurrentTime, which the ACTIVATING branch relies
        // on through UpdateKeyOnline.
        VerifyStatus verifyStatus = await VerifyKeyOnline(dbKey);
        if (verifyStatus == VerifyStatus.CONTINUING)
        {
          if (!Settings.Default.LicenseKey.Equals(dbKey.Key))
          {
            Settings.Default.LicenseKey = dbKey.Key;
            Settings.Default.Save();
          }

          Dispatcher.Invoke(() =>
          {
            var window = new MainWindow();
            window.Show();
            Close();
          });
        }
        else if (verifyStatus == VerifyStatus.ACTIVATING)
        {
          // A key with no machine id is saved locally and then bound to this machine on the
          // server. UpdateKeyOnline is not awaited, so the main window opens before its success or
          // failure message appears.
          Settings.Default.LicenseKey = dbKey.Key;
          Settings.Default.Save();
          UpdateKeyOnline(dbKey);

          Dispatcher.Invoke(() =>
          {
            var window = new MainWindow();
            window.Show();
            Close();
          });
        }
        else
        {
          // Both EXPIRED and ERROR reach this branch. The button is re-enabled immediately, while
          // locking continues through the serial callbacks.
          LockHardware();
          Dispatcher.Invoke(() =>
          {
            ReEnableActivateButton();
          });
        }
      }
      else
      {
        MessagePrompts.ShowGenericErrorMessage("You have entered an invalid key. Please ensure you are entering the correct Key, and have a stable internet connection.", "");
        Dispatcher.Invoke(() =>
        {
          ReEnableActivateButton();
        });
      }
    }

    private async void UpdateKeyOnline(LicenseKeyDetails key)
    {
      // Binds the key to this machine, with CurrentTime as the start date and a fixed end date.
      key.MachineId = Utils.GetMachineId();
      key.StartDate = CurrentTime;
      int numLeaps = Utils.CalculateLeapYears(CurrentTime, 4);
      key.EndDate = 4102469999000;
      string result = await ApiClient.UpdateLicenseKey(key);
      // An empty server reply is treated as a failed activation.
      if (result.IsEmpty())
      {
        MessagePrompts.ShowGenericErrorMessage("Unable to activate License Key. Please ensure you have a secure connection to the internet. If this problem persists, please contact your provider.", "");
      }
      else
      {
        MessageBox.Show("Your License Key has been activated successfully. You are now free to use the Engine Simulator!");
      }
    }

    /// <summary>
    /// Checks run in a fixed order. A failed time fetch gives ERROR, a null key gives ERROR, and a
    /// false Status gives EXPIRED. A passed end date gives EXPIRED after the key is marked inactive
    /// on the server. After those, an empty machine id gives ACTIVATING, a matching id gives
    /// CONTINUING, and any other id gives ERROR.
    /// </summary>
    public async Task<VerifyStatus> VerifyKeyOnline(LicenseKeyDetails dbKey)
    {
      try
      {
        CurrentTime = ApiClient.GetCurrentUnixTime().Result;
      }
      catch (Exception e)
      {
        System.Diagnostics.Debug.WriteLine(e.Message + "\n" + e.StackTrace);
        MessagePrompts.ShowGenericErrorMessage("Please ensure you have a secure Internet Connection.", "");
        return VerifyStatus.ERROR;
      }


      if (dbKey == null)
      {
        MessagePrompts.ShowGenericErrorMessage("This Key does not exist.  Please ensure you are entering the key correctly and that you have internet connection.", "");
        return VerifyStatus.ERROR;
      }
      if (!dbKey.Status)
      {
        MessagePrompts.ShowGenericErrorMessage("Your License Key has Expired.  Please contact your provider to renew your License Key.", "");
        return VerifyStatus.EXPIRED;
      }
      else if (CurrentTime >= dbKey.EndDate && dbKey.EndDate > 0)
      {
        //Key is expired
        dbKey.Status = false;
        // Writing the inactive status back makes later checks stop at the Status test. A null
        // reply means the server could not be reached.
        string result = await ApiClient.UpdateLicenseKey(dbKey);
        if (result == null)
        {
          MessagePrompts.ShowGenericErrorMessage("Please check your internet for a secure and stable connection.", "");
          return VerifyStatus.ERROR;
        }
        else
        {
          MessagePrompts.ShowGenericErrorMessage("Your License Key has Expired.  Please contact your provider to renew your License Key.", "");
          return VerifyStatus.EXPIRED;
        }
      }

      string machineId = Utils.GetMachineId();
      // A key with no bound machine id is on its first activation.
      if (dbKey.MachineId.IsEmpty())
      {
        return VerifyStatus.ACTIVATING;
      }
      if (dbKey.MachineId.Equals(machineId))
      {
        return VerifyStatus.CONTINUING;
      }
      else if (!dbKey.MachineId.Equals(machineId))
      {
        MessagePrompts.ShowGenericErrorMessage("This computer is not registered under this License Key.  Please contact your provider if you changed the hardware in your computer.", "");
        return VerifyStatus.ERROR;
      }

      return VerifyStatus.ERROR;
    }
    /// <summary>
    /// Refreshes the port list, then for each closed port opens it at 115200 and waits up to 1 s
    /// (10 × 100 ms) for it to report open. It then starts the receive thread and send handler on
    /// that port and sends the A0C5 frame.
    /// </summary>
    private void LockHardware()
    {
      bool rightPort = false;
      comportHandler.ClearPortList();
      comportHandler.GetPorts();
      foreach (var port in comportHandler.Ports)
      {
        // rightPort is set only by the frame callbacks, so later ports are skipped only if a
        // success callback has already run when the next iteration starts.
        if (rightPort) { break; }
        if (!port.IsOpen)
        {
          try
          {
            OpenPort(port);
            int timeOut = 0;
            while (!port.IsOpen && timeOut < 10) { Thread.Sleep(100); timeOut++; }

            // A timeOut of 10 means the port never reported open within the wait, so nothing is
            // sent on it.
            if (timeOut < 10)
            {
              receiveData = new ReceiveDataThread(port, this);
              receiveData.Start();
              SendDataHandler.AttachContext(this);
              SendDataHandler.Start(receiveData, port);
              SimulatorSysCommands.SendDataFrameA0C5(
                () =>
                {
                  rightPort = false;
                },
                () =>
                {
                  rightPort = true;

                  string tmpByte;
                  // Reads one byte of the response at offset 20 as text. Only "U" leads on to the
                  // A0DA frame and FinishLock. Otherwise the ports stay open and the UI is not
                  // reset here.
                  tmpByte = Utils.ByteArrayToString(receiveData.ResponseData, 20, 1);
                  if (tmpByte.Equals("U"))
                    SimulatorSysCommands.SendDataFrameA0DA(() => { FinishLock(); }, () => { FinishLock(); });
                });
            }
          }
          catch (Exception ex)
          {
            System.Diagnostics.Debug.WriteLine(ex.Message + "\n" + ex.StackTrace);
          }
        }
      }
    }

    /// <summary>
    /// Stops the receive thread created for the most recently opened port and closes all ports. It
    /// then, on the UI thread, shows the key entry panel and restores the button.
    /// </summary>
    private void FinishLock()
    {
      receiveData.Stop();
      foreach (SerialPort port in comportHandler.Ports)
      {
        try
        {
          if (port.IsOpen) port.Close();
        }
        catch { }
      }
      Dispatcher.Invoke(() =>
      {
        ActivateKey.Visibility = Visibility.Visible;
        CheckKey.Visibility = Visibility.Collapsed;
        ReEnableActivateButton();
      });
    }
    private void OpenPort(SerialPort port)
    {
      // Closing first means the baud rate takes effect on a fresh open.
      if (port.IsOpen) port.Close();
      port.BaudRate = 115200;
      port.Open();
    }


    /// <summary>
    /// Serializes the key into a SavedLicenseKey object and writes it to LicenseKey.json, creating
    /// the save directory if needed. Any I/O error is only logged.
    /// </summary>
    private void SaveLicenseKey(string key)
    {
      SavedLicenseKey file = new SavedLicenseKey();
      file.Key = key;
      String json = JsonConvert.SerializeObject(file);
      try
      {
        Directory.CreateDirectory(Utils.SaveDirectory);
        File.WriteAllText(Utils.SaveDirectory + "LicenseKey.json", json);
      }
      catch (Exception e)
      {
        System.Diagnostics.Debug.WriteLine(e.Message + "\n" + e.StackTrace);
      }
    }
  }
}
