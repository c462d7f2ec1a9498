/*
 * Provides the J1939 page of the simulator as a WPF control. The page holds sliders and text
 * fields for vehicle speed, RPM, speed-source offsets, temperatures, hour counters, VIN and ECU
 * address, and packs them into 41-byte frames that it queues on SendDataHandler. The constructor
 * sets slider ranges, wires the UI handlers and restores saved values; the Loaded handler creates
 * the hours auto-update thread. Pressing Start sends frame B0A5, and its success callback sets
 * ApplicationStarted and sends the first broadcast, hours and speed frames. From then on, user
 * edits, script commands and the auto-update thread resend B0A8 (speeds, RPM, temperatures) or
 * B0A0 (counters). Most send paths do nothing or show a prompt while ApplicationStarted is false.
 */
using EcuSimulator.Controls;
using EcuSimulator.DialogWindows;
using EcuSimulator.EventSystem;
using EcuSimulator.EventSystem.EventModels;
using EcuSimulator.Interfaces;
using EcuSimulator.ProtocolParams;
using EcuSimulator.Threads;
using EcuSimulator.Utilities;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics;

namespace EcuSimulator {
    /// <summary>
    /// Interaction logic for J1939Control.xaml
    /// </summary>
    public partial class J1939Control : UserControl, IProtocolControl {

        /// <summary>
        /// Holds the ECU address and VIN from the last B0A5 send the device accepted; the success
        /// callback compares against them to decide whether to show the restart hint. VIN must be
        /// 17 characters to send and this field starts empty, so the first accepted send always
        /// counts as a change.
        /// </summary>
        private byte ecuAddress = 0x00;
        private String vin = "";
        /// <summary>
        /// Set to true only in the B0A5 success callback. Stop, Disconnect and FailedToSendData set
        /// it back to false. SendDataFrameB0A8, SendDataFrameB0A0, RunDriverScript and the send
        /// handlers check it before doing anything.
        /// </summary>
        private bool ApplicationStarted = false;
        /// <summary>
        /// Set in the constructor and cleared by the first OnApplicationStart, so only the first
        /// start queues the broadcast, hours and speed frames from there; a later Start sends only
        /// the broadcast frame itself.
        /// </summary>
        private bool firstTimeLaunch = false;
        
        /// <summary>
        /// Created by InitAutoUpdateThread in the Loaded handler, so it is null until the control
        /// has loaded; the Start button and RestartHoursDistUpdateThread use it without a null
        /// check.
        /// </summary>
        private AutoUpdateParamsThread updateHoursAndDist;
        /// <summary>
        /// Replaced on every script run. While it is non-null and IsRunning, Start stops the
        /// script, and UpdateAutoUpdateHours and the auto-update toggle leave input enabling alone.
        /// </summary>
        private ScriptedDrivingThread drivingThread;
        /// <summary>
        /// The owning window. It cannot be set until the constructor returns, which is why the
        /// thread that needs it is built on Loaded rather than in the constructor.
        /// </summary>
        public MainWindow Context { get; set; }

        public J1939Control() {
            InitializeComponent();
            // Must come after InitializeComponent because it reads the named XAML elements, and
            // before LoadProperties so that restored values fall inside the final slider ranges.
            InitializeUiElements();
            //Snaps the body scroller to be the height of the application window
            bodyScroller.Height = this.Height - 55;

            firstTimeLaunch = true;
            // CurrentProtocol is static on MainWindow, so constructing this control marks J1939 as
            // the active protocol for the whole application.
            MainWindow.CurrentProtocol = Protocols.J1939;

            // Update the simulator Values to Settings
            Properties.Settings.Default.SimSerialNo = ApplicationData.SimSerialNo;
            Properties.Settings.Default.SimVersion = ApplicationData.SimFirmwareVersion;
            // Saves the simulator serial number and firmware version to user settings as soon as
            // the page is built; the Reload that follows re-reads the settings that were just
            // saved.
            Properties.Settings.Default.Save();
            Properties.Settings.Default.Reload();

            // The subscription is made once here and removed in the Unloaded handler.
            SubscribeEvents();
            // Saved values are loaded only after InitializeUiElements has set the slider ranges,
            // since a Slider clamps Value to its current Minimum and Maximum.
            LoadProperties();
            InitLogo();

        }

        /// <summary>
        /// Script commands reach the UI only through this ScriptUpdateProtocol subscription, which
        /// routes them to UpdateParameterFromCommand.
        /// </summary>
        private void SubscribeEvents() {
            EventSystem<ScriptUpdateProtocol>.SubscribeEvent(UpdateParameterFromCommand);

        }

        /// <summary>
        /// Pairs with SubscribeEvents, so an unloaded control no longer reacts to script commands.
        /// </summary>
        private void UnsubscribeEvents() {
            EventSystem<ScriptUpdateProtocol>.UnsubscribeEvent(UpdateParameterFromCommand);
        }

        /// <summary>
        /// Marks a keystroke as handled when it does not match Utils.NumberInput, so the TextBox
        /// never receives that text.
        /// </summary>
        private void Numeric_PreviewTextInput(object sender, TextCompositionEventArgs e) {
            e.Handled = !Utils.NumberInput.IsMatch(e.Text);
        }

        private void OnControllUnloaded(object sender, RoutedEventArgs e) {
            UnsubscribeEvents();
        }

        /// <summary>
        /// Builds the auto-update thread each time the control loads. The checkbox was restored
        /// from settings in LoadProperties without raising Click, so the thread is started here
        /// instead.
        /// </summary>
        private void OnControlLoaded(object sender, RoutedEventArgs e) {
            InitAutoUpdateThread();
            //Start Hours and Dist thread if checked
            if (EngineHoursAndDist.EnableAutoUpdateCheckbox.IsChecked.Value) RestartHoursDistUpdateThread();
        }

        /// <summary>
        /// Sets the range, tick step, default value and label of every slider, then wires each one
        /// to a send path. Speed, RPM, offsets and temperatures use SendSliderSpeedRpmTemp and
        /// SendSpeedRpmTemp_Clicked, which lead to frame B0A8. Hour, fuel, revolution and distance
        /// counters use SendSliderHours and SendHours_Clicked, which lead to frame B0A0.
        /// PreviewMouseUp is used so that a frame goes out once, when the mouse is released, rather
        /// than on every value step.
        /// </summary>
        private void InitializeUiElements() {
            #region Initialize Controls
            #region Engine Hours
            // The position in this array is the index used elsewhere: 0 is engine hours, 1 is
            // distance, 2 is idle hours and 3 is vehicle hours. InitAutoUpdateThread,
            // LoadProperties, SaveParameters, UpdateAutoUpdateHours and SendDataFrameB0A0 all use
            // these indices, so any reordering must be made there as well.
            EngineHoursAndDist.InitializeParameters(new SliderTextProperties[]{
                new SliderTextProperties {
                    SliderMin = 0,
                    SliderMax = 100000,
                    SliderTickFreq = .05,
                    SliderDefaultValue = 0,
                    LabelContent = "Total Engine Hours (Hrs)"
                },
                new SliderTextProperties {
                    SliderMin = 0,
                    SliderMax = 3000000,
                    SliderTickFreq = 1,
                    SliderDefaultValue = 0,
                    LabelContent = "Total Vehicle Distance (Km)"
                },
                new SliderTextProperties {
                    SliderMin = 0,
                    SliderMax = 100000,
                    SliderTickFreq = .05,
                    SliderDefaultValue = 0,
                    LabelContent = "Total Idle Engine Hours (Hrs)"
                },
                new SliderTextProperties {
                    SliderMin = 0,
                    SliderMax = 100000,
                    SliderTickFreq = .05,
                    SliderDefaultValue = 0,
                    LabelContent = "Total Vehicle Hours (Hrs)"
                }
            });
            // Clicking the checkbox saves the AutoUpdateHoursDist setting and then starts or stops
            // the auto-update thread.
            EngineHoursAndDist.EnableAutoUpdateCheckbox.Click += new RoutedEventHandler(ToggleAutoUpdateHours_Clicked);
            //Initialize Hours click event & slider events
            foreach (SliderTextParameter slider in EngineHoursAndDist.ParameterControls) {
                // All four counters share one handler pair because frame B0A0 carries every
                // counter, so a change to any one of them resends all of them.
                slider.SliderValue.PreviewMouseUp += new MouseButtonEventHandler(SendSliderHours);
                slider.TextLabel.LostFocus += new RoutedEventHandler(SendHours_Clicked);
                slider.ButtonAction.Click += new RoutedEventHandler(SendHours_Clicked);
            }
            #endregion
            #region Speed / RPM
            // Speed = Vehicle speed (km/h)
            Speed.SetProperties(new SliderTextProperties {
                SliderMin = 0,
                SliderMax = 255,
                SliderDefaultValue = 0,
                SliderTickFreq = 1,
                LabelContent = ""
            });
            // The action button is hidden, so Speed is sent only when the slider is released or
            // the text field loses focus.
            Speed.PartsVisible(sliderVisible: true, textFieldVisible: true, textlabelVisible: true, actionButtonVisible: false);
            Speed.SliderValue.PreviewMouseUp += new MouseButtonEventHandler(SendSliderSpeedRpmTemp);
            // ValueChanged also fires for changes made in code, such as those from scripts,
            // LoadProperties and the auto-update thread, so the gauge follows them as well;
            // PreviewMouseUp fires only on a user's mouse release.
            Speed.SliderValue.ValueChanged += new RoutedPropertyChangedEventHandler<double>(AnimateSpeedGauge);
            Speed.TextLabel.LostFocus += new RoutedEventHandler(SendSpeedRpmTemp_Clicked);
            Speed.ButtonAction.Click += new RoutedEventHandler(SendSpeedRpmTemp_Clicked);
            // Sets the pointer once before any ValueChanged event; at the default value 0 it
            // points at -130 degrees.
            RotateGauge(Speed.SliderValue, SpeedGaugePointer);

            // RPM = Engine RPM
            RPM.SetProperties(new SliderTextProperties {
                SliderMin = 0,
                SliderMax = 8032,
                SliderDefaultValue = 0,
                SliderTickFreq = 1,
                LabelContent = ""
            });
            RPM.PartsVisible(sliderVisible: true, textFieldVisible: true, textlabelVisible: true, actionButtonVisible: false);
            RPM.SliderValue.PreviewMouseUp += new MouseButtonEventHandler(SendSliderSpeedRpmTemp);
            // At the slider's 8032 maximum the pointer is at +130 degrees, and at 4016 it is at 0
            // degrees.
            RPM.SliderValue.ValueChanged += new RoutedPropertyChangedEventHandler<double>(AnimateRpmGauge);
            RPM.TextLabel.LostFocus += new RoutedEventHandler(SendSpeedRpmTemp_Clicked);
            RPM.ButtonAction.Click += new RoutedEventHandler(SendSpeedRpmTemp_Clicked);
            RotateGauge(RPM.SliderValue, RpmGaugePointer);
            #endregion
            #region Speed Sources
            //TVS = Tachograph Speed
            TachographVariation.PreviewMouseUp += new MouseButtonEventHandler(SendSliderSpeedRpmTemp);
            // Each speed source has an offset slider and a text box. Both lead to B0A8, and the
            // handler first clamps all four offsets again against the current Speed.
            TachographText.LostFocus += new RoutedEventHandler(SendSpeedRpmTemp_Clicked);
            //FAS = Front Axle Speed
            FrontAxleVariation.PreviewMouseUp += new MouseButtonEventHandler(SendSliderSpeedRpmTemp);
            FrontAxleText.LostFocus += new RoutedEventHandler(SendSpeedRpmTemp_Clicked);
            //WVS = Wheel Based Speed
            WheelVariation.PreviewMouseUp += new MouseButtonEventHandler(SendSliderSpeedRpmTemp);
            WheelText.LostFocus += new RoutedEventHandler(SendSpeedRpmTemp_Clicked);
            //NVS = Navigational Speed
            NavigationVariation.PreviewMouseUp += new MouseButtonEventHandler(SendSliderSpeedRpmTemp);
            NavigationText.LostFocus += new RoutedEventHandler(SendSpeedRpmTemp_Clicked);
            #endregion
            #region Extra Params (Hours, Intercooler Temp, etc)
            // TPTH, ETIFU and ETR go in frame B0A0 even though fuel and revolutions are not hours;
            // their button, text field and slider all use the hours send path.
            TPTH.SetProperties(new SliderTextProperties {
                SliderMin = 0,
                SliderMax = 3000000,
                SliderDefaultValue = 0,
                SliderTickFreq = 1,
                LabelContent = "Total Power Take-off Hours (Hrs)"
            });
            TPTH.PartsVisible(sliderVisible: true, textFieldVisible: true, textlabelVisible: false, actionButtonVisible: true);
            TPTH.SliderValue.PreviewMouseUp += new MouseButtonEventHandler(SendSliderHours);
            TPTH.TextLabel.LostFocus += new RoutedEventHandler(SendHours_Clicked);
            TPTH.ButtonAction.Click += new RoutedEventHandler(SendHours_Clicked);

            // B0A0 sends this value cast to uint, so any fractional part is dropped.
            ETIFU.SetProperties(new SliderTextProperties {
                SliderMin = 0,
                SliderMax = 3000000,
                SliderDefaultValue = 0,
                SliderTickFreq = 1,
                LabelContent = "Total Engine Fuel Used"
            });

            ETIFU.PartsVisible(sliderVisible: true, textFieldVisible: true, textlabelVisible: false, actionButtonVisible: true);
            ETIFU.SliderValue.PreviewMouseUp += new MouseButtonEventHandler(SendSliderHours);
            ETIFU.TextLabel.LostFocus += new RoutedEventHandler(SendHours_Clicked);
            ETIFU.ButtonAction.Click += new RoutedEventHandler(SendHours_Clicked);

            ETR.SetProperties(new SliderTextProperties {
                SliderMin = 0,
                SliderMax = 3000000,
                SliderDefaultValue = 0,
                SliderTickFreq = 1,
                LabelContent = "Total Engine Revolutions"
            });

            ETR.PartsVisible(sliderVisible: true, textFieldVisible: true, textlabelVisible: false, actionButtonVisible: true);
            ETR.SliderValue.PreviewMouseUp += new MouseButtonEventHandler(SendSliderHours);
            ETR.TextLabel.LostFocus += new RoutedEventHandler(SendHours_Clicked);
            ETR.ButtonAction.Click += new RoutedEventHandler(SendHours_Clicked);
            #endregion
            #region Temperature
            // Intercooler Temperature
            EIT.SetProperties(new SliderTextProperties {
                SliderMin = -40,
                SliderMax = 210,
                SliderDefaultValue = 0,
                SliderTickFreq = 1,
                LabelContent = "Engine Intercooler Temp. (°C)"
            });

            // B0A8 sends this as a single byte equal to Value minus Minimum: -40 becomes 0, 25
            // becomes 65 and 210 becomes 250, which all fit in a byte. ECT and EFT use the same
            // range and encoding.
            EIT.SliderValue.PreviewMouseUp += new MouseButtonEventHandler(SendSliderSpeedRpmTemp);
            EIT.TextLabel.LostFocus += new RoutedEventHandler(SendSpeedRpmTemp_Clicked);
            EIT.ButtonAction.Click += new RoutedEventHandler(SendSpeedRpmTemp_Clicked);

            // Engine Coolant
            ECT.SetProperties(new SliderTextProperties {
                SliderMin = -40,
                SliderMax = 210,
                SliderDefaultValue = 0,
                SliderTickFreq = 1,
                LabelContent = "Engine Coolant Temp. (°C)"
            });

            ECT.SliderValue.PreviewMouseUp += new MouseButtonEventHandler(SendSliderSpeedRpmTemp);
            ECT.TextLabel.LostFocus += new RoutedEventHandler(SendSpeedRpmTemp_Clicked);
            ECT.ButtonAction.Click += new RoutedEventHandler(SendSpeedRpmTemp_Clicked);

            // Engine Oil
            EOT.SetProperties(new SliderTextProperties {
                SliderMin = -273,
                SliderMax = 1735,
                SliderDefaultValue = 0,
                SliderTickFreq = 1,
                LabelContent = "Engine Oil Temp. (°C)"
            });

            // This range needs two bytes: Value minus Minimum runs from 0 to 2008 (1735 + 273),
            // which B0A8 sends high byte first. EET uses the same range and encoding.
            EOT.SliderValue.PreviewMouseUp += new MouseButtonEventHandler(SendSliderSpeedRpmTemp);
            EOT.TextLabel.LostFocus += new RoutedEventHandler(SendSpeedRpmTemp_Clicked);
            EOT.ButtonAction.Click += new RoutedEventHandler(SendSpeedRpmTemp_Clicked);

            // Fuel Temp.
            EFT.SetProperties(new SliderTextProperties {
                SliderMin = -40,
                SliderMax = 210,
                SliderDefaultValue = 0,
                SliderTickFreq = 1,
                LabelContent = "Engine Fuel Temp. (°C)"
            });

            EFT.SliderValue.PreviewMouseUp += new MouseButtonEventHandler(SendSliderSpeedRpmTemp);
            EFT.TextLabel.LostFocus += new RoutedEventHandler(SendSpeedRpmTemp_Clicked);
            EFT.ButtonAction.Click += new RoutedEventHandler(SendSpeedRpmTemp_Clicked);

            // Engine ECU
            EET.SetProperties(new SliderTextProperties {
                SliderMin = -273,
                SliderMax = 1735,
                SliderDefaultValue = 0,
                SliderTickFreq = 1,
                LabelContent = "Engine ECU Temp. (°C)"
            });

            EET.SliderValue.PreviewMouseUp += new MouseButtonEventHandler(SendSliderSpeedRpmTemp);
            EET.TextLabel.LostFocus += new RoutedEventHandler(SendSpeedRpmTemp_Clicked);
            EET.ButtonAction.Click += new RoutedEventHandler(SendSpeedRpmTemp_Clicked);
            #endregion
            #endregion
        }

        /// <summary>
        /// Passes the sliders in the order RPM, Speed, idle, distance, engine hours, vehicle hours;
        /// this differs from the ParameterControls indices, so the position in the list is what the
        /// thread receives. The delegate resends B0A0. The first predicate is true when the value
        /// rose by at least 0.01 and the truncated hundredths are divisible by 5: 1.00 to 1.05
        /// gives 105 % 5 == 0, which is true, while 1.00 to 1.03 gives 103, which is false. The
        /// second is true when the whole part grows, such as 9.9 to 10.0.
        /// </summary>
        public void InitAutoUpdateThread() {
            updateHoursAndDist = new AutoUpdateParamsThread(Context, new List<Slider> { 
                RPM.SliderValue,
                Speed.SliderValue,
                EngineHoursAndDist.ParameterControls[2].SliderValue,
                EngineHoursAndDist.ParameterControls[1].SliderValue,
                EngineHoursAndDist.ParameterControls[0].SliderValue,
                EngineHoursAndDist.ParameterControls[3].SliderValue
            }, delegate () {
                SendDataFrameB0A0();
            }, new AutoUpdateParamsThread.CheckHourUpdate[] {
                (double current, double previous) => { return (current - previous) >= .01 && (long)(current*100) % 5 == 0;},
                (double current, double previous) => { return (int)current > (int)previous;}
            });
        }

        /// <summary>
        /// Makes sure a SaveParams setting exists, creating it at runtime with a default of false.
        /// It then applies the stored J1939Parameters to the UI; a null result leaves every control
        /// at its default.
        /// </summary>
        private void LoadProperties() {
            // The settings property collection returns null for a name it does not hold, and that
            // is how a missing SaveParams entry is detected.
            if (Properties.Settings.Default.Properties["SaveParams"] == null)
            {
                SettingsProperty saveParams = new SettingsProperty("SaveParams");
                saveParams.PropertyType = typeof(bool);
                saveParams.DefaultValue = false;

                Properties.Settings.Default.Properties.Add(saveParams);
                Properties.Settings.Default.Save();
            }

            Debug.WriteLine("Does the User want to save Parameters? " + Properties.Settings.Default.SaveParams.ToString());


            // The cast expects the J1939 entry to hold J1939Parameters.
            J1939Parameters currParams = (J1939Parameters)Utils.LoadParameters(Protocols.J1939);

            if (currParams != null) {
                if (currParams.VIN.Equals("")) {
                    if (VIN.Text.Equals("")) VIN.Text = Utils.DefaultVin;
                } else {

                    VIN.Text = currParams.VIN;
                }
                // Speed has to be restored before the ChangeSliderValues calls below, because they
                // set each offset range from the current Speed. Setting these values also turns
                // the gauges through ValueChanged.
                RPM.SliderValue.Value = currParams.Rpm;
                Speed.SliderValue.Value = currParams.Speed;
                // If SpeedSources is null or has fewer than four entries, the exception is logged
                // and the rest of the values are still restored; any checkboxes set before the
                // failure keep their new state.
                try {
                    TVS.IsChecked = currParams.SpeedSources[0].Enabled;
                    FAS.IsChecked = currParams.SpeedSources[1].Enabled;
                    WVS.IsChecked = currParams.SpeedSources[2].Enabled;
                    NVS.IsChecked = currParams.SpeedSources[3].Enabled;
                    // Sets the offset range to -Speed through 255 - Speed and then applies the
                    // saved value, so a saved offset outside that range is clamped. For example,
                    // with Speed 100 the range is -100 to 155, so a saved 170 becomes 155.
                    ChangeSliderValues(TVS, currParams.SpeedSources[0].Value);
                    ChangeSliderValues(FAS, currParams.SpeedSources[1].Value);
                    ChangeSliderValues(WVS, currParams.SpeedSources[2].Value);
                    ChangeSliderValues(NVS, currParams.SpeedSources[3].Value);
                } catch (Exception e) {
                    Debug.WriteLine(e.Message + "\n" + e.StackTrace);
                }
                // Each slider clamps to its own range, so an out-of-range saved temperature is
                // loaded as the nearest limit.
                EIT.SliderValue.Value = currParams.EIT;
                ECT.SliderValue.Value = currParams.ECT;
                EOT.SliderValue.Value = currParams.EOT;
                EFT.SliderValue.Value = currParams.EFT;
                EET.SliderValue.Value = currParams.EET;
                EngineHoursAndDist.ParameterControls[0].SliderValue.Value = currParams.TotalEngineHours;
                EngineHoursAndDist.ParameterControls[1].SliderValue.Value = currParams.TotalVehicleDist;
                EngineHoursAndDist.ParameterControls[2].SliderValue.Value = currParams.TotalIdleHours;
                EngineHoursAndDist.ParameterControls[3].SliderValue.Value = currParams.TotalVehicleHours;
                TPTH.SliderValue.Value = currParams.TotalPtoHours;
                ETR.SliderValue.Value = currParams.TotalEngineRevs;
                ETIFU.SliderValue.Value = currParams.TotalEngineFuel;

            }

            // Setting IsChecked here does not raise Click, so the thread is not started from this
            // point; OnControlLoaded checks the box and starts it.
            EngineHoursAndDist.EnableAutoUpdateCheckbox.IsChecked = Properties.Settings.Default.AutoUpdateHoursDist;

        }

        /// <summary>
        /// Loads the logo from the application's pack resources and scales it to one fifth of its
        /// size in each direction.
        /// </summary>
        private void InitLogo() {
            SmallerLogo.Source = new TransformedBitmap(new BitmapImage(new Uri("pack://application:,,,/images/GES Logo.png")), new ScaleTransform(.2, .2));
        }


        /*
         * Updates the corresponding site parameter from script update command.
         */
        private void UpdateParameterFromCommand(CommandUpdate command) {

            Console.WriteLine("Updating UI from Script Command");
            // Temperature commands are relative steps, with the sign set by the action:
            // INCREASE_TEMP gives +1 and any other action gives -1. RPM and SPEED commands set
            // absolute values. For example, ECT at 90 with value 5 and a decrease becomes 85, and
            // a step that goes past a limit stops at that slider limit.
            int operation = 0;

            switch (command.parameter) {
                case Parameter.RPM:
                    RPM.SliderValue.Value = command.value;
                    // UpdateAutoUpdateHours does nothing while a driving script thread is running.
                    UpdateAutoUpdateHours();
                    break;
                case Parameter.SPEED:
                    Speed.SliderValue.Value = command.value;
                    UpdateAutoUpdateHours();
                    break;
                case Parameter.INTERCOOLER_TEMP:
                    operation = (command.action == DrivingAction.INCREASE_TEMP) ? 1 : -1;
                    EIT.SliderValue.Value += (operation * command.value);
                    break;
                case Parameter.COOLANT_TEMP:
                    operation = (command.action == DrivingAction.INCREASE_TEMP) ? 1 : -1;
                    ECT.SliderValue.Value += (operation * command.value);
                    break;
                case Parameter.OIL_TEMP:
                    operation = (command.action == DrivingAction.INCREASE_TEMP) ? 1 : -1;
                    EOT.SliderValue.Value += (operation * command.value);
                    break;
                case Parameter.FUEL_TEMP:
                    operation = (command.action == DrivingAction.INCREASE_TEMP) ? 1 : -1;
                    EFT.SliderValue.Value += (operation * command.value);
                    break;
                case Parameter.ECU_TEMP:
                    operation = (command.action == DrivingAction.INCREASE_TEMP) ? 1 : -1;
                    EET.SliderValue.Value += (operation * command.value);
                    break;
            }
            // Every command, whatever its parameter, ends with a B0A8 send, which is skipped
            // unless ApplicationStarted is true. Hour counters are not sent here.
            SendDataFrameB0A8();
        }

        /// <summary>
        /// This is the start callback passed to ScriptedDrivingThread. It locks the value inputs,
        /// reset, random and the Run Script menu item, resends the broadcast setting, and relabels
        /// Start as "Stop Script" so a click stops the script.
        /// </summary>
        private void StartDrivingScript() {
            ResetBtn.IsEnabled = false;
            RandomBtn.IsEnabled = false;
            ToggleEnabledInputs(false);
            SendDataFrameB0AB(BroadcastCheck.IsChecked.Value);

            Context.RunScriptMenuItem.IsEnabled = false;
            StartBtn.Content = "Stop Script";
            StartBtn.FontSize = 24;
        }

        /// <summary>
        /// This is the completion callback. It unlocks what StartDrivingScript locked and relabels
        /// the button "Stop", because communication stays started after the script ends.
        /// </summary>
        private void FinishDrivingScript() {
            ResetBtn.IsEnabled = true;
            RandomBtn.IsEnabled = true;
            // All inputs are enabled first, so that UpdateAutoUpdateHours can then lock the hour
            // sliders that are tied to the current RPM and Speed.
            ToggleEnabledInputs(true);
            if (updateHoursAndDist != null && updateHoursAndDist.IsRunning) UpdateAutoUpdateHours();

            Context.RunScriptMenuItem.IsEnabled = true;
            StartBtn.Content = "Stop";
            StartBtn.FontSize = 24;
        }

        /// <summary>
        /// Does nothing but warn unless communication has started; a null script shows an error
        /// instead of starting a thread.
        /// </summary>
        public void RunDriverScript(DrivingScript script) {

            if (ApplicationStarted) {

                if (script != null) {
                    // Any running script is stopped before a new one starts, so only one
                    // ScriptedDrivingThread drives the sliders at a time.
                    if (drivingThread != null && drivingThread.IsRunning) drivingThread.StopThread();

                    drivingThread = new ScriptedDrivingThread(script, Context);
                    drivingThread.SetCallbacks(new ScriptedDrivingThread.StartCallback(StartDrivingScript),
                                               new ScriptedDrivingThread.CompleteCallback(FinishDrivingScript));

                    drivingThread.StartThread();
                } else {
                    MessagePrompts.ShowGenericErrorMessage("A script has not been selected or the script no longer exists.", "");
                }
            } else {
                MessageBox.Show("Please Start communications with the device before running the Script", "", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Writes values only when the SaveParams setting is true. Offsets, temperatures, RPM and
        /// Speed are saved as int, and the hour counters keep their fractions as double.
        /// </summary>
        public void SaveParameters() {

            if (Properties.Settings.Default.SaveParams) {

                SpeedSource[] sources = new SpeedSource[] {
                    new SpeedSource { Enabled = TVS.IsChecked.Value, Value=(int) TachographVariation.Value },
                    new SpeedSource { Enabled = FAS.IsChecked.Value, Value = (int) FrontAxleVariation.Value },
                    new SpeedSource { Enabled = WVS.IsChecked.Value, Value = (int) WheelVariation.Value },
                    new SpeedSource { Enabled = NVS.IsChecked.Value, Value = (int) NavigationVariation.Value }
                };

                // Revolutions, fuel and distance are cast to UInt32 and lose their fractions, so a
                // distance of 1234.7 is stored as 1234. An empty VIN field is saved as
                // Utils.DefaultVin.
                Utils.SaveParameters(Protocols.J1939,
                    new J1939Parameters {
                        VIN = (VIN.Text.Equals("")) ? Utils.DefaultVin : VIN.Text,
                        Rpm = (int)RPM.SliderValue.Value,
                        Speed = (int)Speed.SliderValue.Value,
                        SpeedSources = sources,
                        EIT = (int)EIT.SliderValue.Value,
                        ECT = (int)ECT.SliderValue.Value,
                        EOT = (int)EOT.SliderValue.Value,
                        EFT = (int)EFT.SliderValue.Value,
                        EET = (int)EET.SliderValue.Value,
                        TotalEngineHours = EngineHoursAndDist.ParameterControls[0].SliderValue.Value,
                        TotalVehicleHours = EngineHoursAndDist.ParameterControls[3].SliderValue.Value,
                        TotalIdleHours = EngineHoursAndDist.ParameterControls[2].SliderValue.Value,
                        TotalPtoHours = TPTH.SliderValue.Value,
                        TotalEngineRevs = (UInt32)ETR.SliderValue.Value,
                        TotalEngineFuel = (UInt32)ETIFU.SliderValue.Value,
                        TotalVehicleDist = (UInt32)EngineHoursAndDist.ParameterControls[1].SliderValue.Value
                    });
            }
        }

        /// <summary>
        /// Both thread references are kept after stopping, so later IsRunning checks still read
        /// their state.
        /// </summary>
        public void StopAllThreads() {
            if (updateHoursAndDist != null) updateHoursAndDist.StopThread();
            if (drivingThread != null) drivingThread.StopThread();
        }

        /*
         * Method to run initial code if the application has started. It's called after the first PGN is received.
         */
        public void OnApplicationStart() {
            // Marshals to this control's dispatcher so the button and the broadcast checkbox can
            // be read and changed whichever thread calls this method.
            Dispatcher.Invoke(new Action(() => {
                StartBtn.Content = "Stop";
                // The B0A0 and B0A8 calls check ApplicationStarted, which the B0A5 success
                // callback sets just before calling this method; the frames are queued in the
                // order broadcast, hours, speed.
                if (firstTimeLaunch) {
                    SendDataFrameB0AB(BroadcastCheck.IsChecked.Value); // Send Broadcastframe
                    SendDataFrameB0A0(); //  Sends Hour data frame
                    SendDataFrameB0A8(); // Send this frame as well - Speed, Temp, RPM
                    firstTimeLaunch = false;
                }
            }));
        }

        /// <summary>
        /// Handles three states. If not started, it validates the ECU address and sends B0A5. If
        /// started with a script running, it stops the script. Otherwise it stops the simulation.
        /// No frame is sent on stop; inputs are unlocked and ApplicationStarted is set back to
        /// false.
        /// </summary>
        private void StartButton_Clicked(object sender, RoutedEventArgs e) {
            if (!ApplicationStarted) {
                byte result = 0;
                // byte.TryParse accepts only whole numbers from 0 to 255, so values such as "256",
                // "-1" or an empty box lead to the range prompt.
                if (byte.TryParse(ECU.Text, out result)) {
                    SendDataFrameB0A5();
                    System.Threading.Thread.Sleep(100);  // Wait for response in data thread first, then send immediately
                    SendDataFrameB0AB(BroadcastCheck.IsChecked.Value); //Send Broadcastframe
                    // The flag is set once the frames are queued, before the device has answered
                    // B0A5.
                    updateHoursAndDist.IsSimRunning = true;
                    UpdateAutoUpdateHours();
                    DisconnectBtn.IsEnabled = false;
                    ECU.IsEnabled = false;
                } else {
                    MessagePrompts.ShowRangeErrorMessage(0, 255);
                }
            } else if (drivingThread != null && drivingThread.IsRunning) {
                drivingThread.StopThread();
            } else {
                // IsSimRunning is cleared here only when the thread is running.
                if (updateHoursAndDist.IsSimRunning && updateHoursAndDist.IsRunning) updateHoursAndDist.IsSimRunning = false;
                ResetBtn.IsEnabled = true;
                RandomBtn.IsEnabled = true;
                ToggleEnabledInputs(true);
                DisconnectBtn.IsEnabled = true;
                ECU.IsEnabled = true;
                // Only the B0A5 callback can set this back to true; because firstTimeLaunch is
                // already false, a restart resends only the broadcast frame from
                // StartButton_Clicked.
                ApplicationStarted = false;
                StartBtn.Content = "Start";
            }

        }

        /*
         * Set VIN Button. Sends the VIN and ECU address to the simulator with Frame A5.
         */
        private void SaveVin_Clicked(object sender, RoutedEventArgs e) {
            // A successful send here also sets ApplicationStarted and calls OnApplicationStart, as
            // Start does, but it does not lock the ECU box or the Disconnect button or set
            // IsSimRunning.
            SendDataFrameB0A5();
        }

        /// <summary>
        /// The button stays disabled until A0AE is confirmed. On success the UI returns to its
        /// defaults, and no B0A8 or B0A0 is resent from this path. On failure, FailedToSendData
        /// closes the port and swaps the page.
        /// </summary>
        private void ResetButton_Clicked(object sender, RoutedEventArgs e) {
            ResetBtn.IsEnabled = false;
            // The success callback runs ResetUI before UpdateAutoUpdateHours, so the hour locks
            // are worked out from the reset RPM and Speed.
            SimulatorSysCommands.SendDataFrameA0AE(new SendDataCallback(FailedToSendData), new SendDataCallback(() =>
            {
                ResetUI();
                ResetBtn.IsEnabled = true;
                UpdateAutoUpdateHours();
            }));

        }

        private void TestButton_Clicked(object sender, RoutedEventArgs e) {
            CAStandardsDialog dialog = new CAStandardsDialog();
            dialog.ShowDialog();
        }

        /// <summary>
        /// Runs the chosen script only after the modal dialog closes and only while the serial port
        /// is open; RunDriverScript also requires ApplicationStarted.
        /// </summary>
        private void ScriptButton_Clicked(object sender, RoutedEventArgs e) {
            RunScriptDialog dialog = new RunScriptDialog();
            dialog.ShowDialog();
            if (dialog.isRunningScript()) {
                if (Context.SelectedPort != null && Context.SelectedPort.IsOpen) {

                    RunDriverScript(dialog.getSelectedScript());

                } else {
                    MessageBox.Show("Please connect to the device before running the script", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }

            }
        }

        /// <summary>
        /// Threads are stopped before the port is closed, and the simulator identity fields are
        /// cleared.
        /// </summary>
        private void DisconnectBtn_Clicked(object sender, RoutedEventArgs e) {
            StopAllThreads();
            ApplicationStarted = false;
            Context.CloseSerialPort();
            ApplicationData.SimSerialNo = "";
            ApplicationData.SimFirmwareVersion = "";
            // Also saves the parameters before this page is replaced.
            LoadConnectionControl();
        }

        /// <summary>
        /// Passes each offset's current value so that every range is reset against the current
        /// Speed before B0A8 is built; the sums therefore stay within 0 to 255.
        /// </summary>
        private void SendSpeedRpmTemp_Clicked(object sender, RoutedEventArgs e) {
            ChangeSliderValues(TVS, (int)TachographVariation.Value);
            ChangeSliderValues(FAS, (int)FrontAxleVariation.Value);
            ChangeSliderValues(WVS, (int)WheelVariation.Value);
            ChangeSliderValues(NVS, (int)NavigationVariation.Value);
            if (ApplicationStarted) {
                SendDataFrameB0A8();
                UpdateAutoUpdateHours();
            } else {
                MessagePrompts.ShowStartApplicationMessage();
            }
        }

        private void SendHours_Clicked(object sender, RoutedEventArgs e) {
            if (ApplicationStarted) {
                SendDataFrameB0A0();
            } else {
                MessagePrompts.ShowStartApplicationMessage();
            }
        }

        private void ToggleTempSliders_Clicked(object sender, RoutedEventArgs e) {
            if (ExtraParams.Visibility == Visibility.Visible) {
                ExtraParams.Visibility = Visibility.Collapsed;
                HideTemp.Content = "Show";
            } else {
                ExtraParams.Visibility = Visibility.Visible;
                HideTemp.Content = "Hide";
            }
        }

        /// <summary>
        /// The sender's Name chooses the offset to clamp again. An unchecked source is sent as 0 in
        /// B0A8, and B0A8 refuses to send if all four sources are unchecked.
        /// </summary>
        private void SpeedCheckbox_Clicked(object sender, RoutedEventArgs e) {
            ChangeSliderValues((CheckBox)sender);
            if (ApplicationStarted) {
                SendDataFrameB0A8();
            } else {
                MessagePrompts.ShowStartApplicationMessage();
            }
        }

        /// <summary>
        /// Unlike B0A8 and B0A0, the broadcast frame is queued even before communication starts.
        /// </summary>
        private void BroadcastCheckbox_Clicked(object sender, RoutedEventArgs e) {
            SendDataFrameB0AB(((CheckBox)sender).IsChecked.Value);
        }

        /// <summary>
        /// Saves the setting first, because UpdateAutoUpdateHours and RestartHoursDistUpdateThread
        /// read it from Settings and not from the checkbox.
        /// </summary>
        private void ToggleAutoUpdateHours_Clicked(object sender, RoutedEventArgs e) {
            Properties.Settings.Default.AutoUpdateHoursDist = EngineHoursAndDist.EnableAutoUpdateCheckbox.IsChecked.Value;
            Properties.Settings.Default.Save();
            // When turned off, the thread stops and all inputs unlock unless a script is running.
            // When turned on, the thread restarts only after communication has started; otherwise
            // OnControlLoaded or a later toggle starts it.
            if (!Properties.Settings.Default.AutoUpdateHoursDist) {
                if (updateHoursAndDist != null && updateHoursAndDist.IsRunning) updateHoursAndDist.StopThread();
                if (drivingThread == null || !drivingThread.IsRunning) ToggleEnabledInputs(true);
            } else if (ApplicationStarted) {
                RestartHoursDistUpdateThread();
                if (ApplicationStarted) UpdateAutoUpdateHours();
            }
        }

        /// <summary>
        /// Pressing Enter moves focus to the next element, which raises the LostFocus handlers
        /// wired above, so Enter sends the typed value. The sender must be a TextBox.
        /// </summary>
        public void LoseFocus(object sender, KeyEventArgs e) {
            //Loses focus of current input on slider
            if (e.Key == Key.Return) {
                ((TextBox)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        private void AnimateSpeedGauge(object sender, RoutedPropertyChangedEventArgs<double> e) {
            Slider slider = (Slider)sender;
            RotateGauge(slider, SpeedGaugePointer);
        }

        private void AnimateRpmGauge(object sender, RoutedPropertyChangedEventArgs<double> e) {
            Slider slider = (Slider)sender;
            RotateGauge(slider, RpmGaugePointer);
        }

        /// <summary>
        /// Maps Value / Maximum onto a 260-degree sweep from -130 to +130. For Speed, 0 gives -130,
        /// 127.5 gives 0 and 255 gives +130.
        /// </summary>
        private void RotateGauge(Slider slider, Image pointer) {
            pointer.RenderTransform = new RotateTransform((slider.Value / slider.Maximum) * 260 - 130) { CenterX = .5, CenterY = .5 };
        }

        /// <summary>
        /// Clamps the offsets again against the new Speed before sending. For example, raising
        /// Speed to 250 with a tachograph offset of +10 narrows the range to -250 through 5, so the
        /// offset drops to 5 and 255 is sent.
        /// </summary>
        private void SendSliderSpeedRpmTemp(object sender, MouseEventArgs e) {
            ChangeSliderValues(TVS);
            ChangeSliderValues(FAS);
            ChangeSliderValues(WVS);
            ChangeSliderValues(NVS);
            if (ApplicationStarted) {
                SendDataFrameB0A8();
                UpdateAutoUpdateHours();
            } else {
                MessagePrompts.ShowStartApplicationMessage();
            }
        }

        /// <summary>
        /// When the auto-update thread is running, UpdateValues is called on it before the hours
        /// frame is queued.
        /// </summary>
        private void SendSliderHours(object sender, MouseEventArgs e) {
            if (ApplicationStarted) {
                if (updateHoursAndDist != null && updateHoursAndDist.IsRunning) updateHoursAndDist.UpdateValues();
                SendDataFrameB0A0();
            } else {
                MessagePrompts.ShowStartApplicationMessage();
            }
        }

        /// <summary>
        /// Acts only when auto-update is on and no script is running. It decides which hour sliders
        /// the user may edit.
        /// </summary>
        private void UpdateAutoUpdateHours() {
            if (Properties.Settings.Default.AutoUpdateHoursDist) {
                if (drivingThread == null || !drivingThread.IsRunning) {
                    // When RPM is above 0, engine hours and vehicle hours are locked. Distance
                    // stays editable only at Speed 0, and idle hours stay editable only when Speed
                    // is above 0. For example, RPM 800 at Speed 0 locks idle hours and leaves
                    // distance editable. At RPM 0 all four are editable.
                    if (RPM.SliderValue.Value > 0) {
                        EngineHoursAndDist.ParameterControls[1].EnableParameter((Speed.SliderValue.Value == 0));
                        EngineHoursAndDist.ParameterControls[2].EnableParameter((Speed.SliderValue.Value > 0));
                        EngineHoursAndDist.ParameterControls[0].EnableParameter(false);
                        EngineHoursAndDist.ParameterControls[3].EnableParameter(false);
                    } else {
                        EngineHoursAndDist.ParameterControls[1].EnableParameter(true);
                        EngineHoursAndDist.ParameterControls[2].EnableParameter(true);
                        EngineHoursAndDist.ParameterControls[0].EnableParameter(true);
                        EngineHoursAndDist.ParameterControls[3].EnableParameter(true);
                    }

                }
            }
        }

        /*
         * Sends speeds, RPM and temperatures.
         */
        private void SendDataFrameB0A8() {
            // B0A8 is built only after communication has started; otherwise it returns without a
            // prompt.
            if (ApplicationStarted) {
                // The value is offset by Minimum and cast to short. BitConverter returns the bytes
                // in machine order, little-endian on the x86 and x64 machines WPF runs on, so
                // index 1 holds the high byte. For example, EOT 100 becomes 373, which is 0x0175.
                byte[] hexEOT = BitConverter.GetBytes((short)(EOT.SliderValue.Value - EOT.SliderValue.Minimum));
                byte[] hexEET = BitConverter.GetBytes((short)(EET.SliderValue.Value - EET.SliderValue.Minimum));
                byte[] hexRPM = BitConverter.GetBytes((short)RPM.SliderValue.Value);

                // ChangeSliderValues keeps each offset between -Speed and 255 - Speed, so each
                // checked sum fits in a byte; for example, Speed 80 with offset -5 gives 75.
                // Unchecked sources are sent as 0.
                byte[] hexSpeeds = new byte[] { TVS.IsChecked.Value ? (byte)(Speed.SliderValue.Value + TachographVariation.Value) : (byte)0,
                                                FAS.IsChecked.Value ? (byte)(Speed.SliderValue.Value + FrontAxleVariation.Value) : (byte)0,
                                                WVS.IsChecked.Value ? (byte)(Speed.SliderValue.Value + WheelVariation.Value) : (byte)0,
                                                NVS.IsChecked.Value ? (byte)(Speed.SliderValue.Value + NavigationVariation.Value) : (byte)0};

                // The check comes after the values are computed; with no source checked, a message
                // is shown and nothing is queued.
                if (!TVS.IsChecked.Value && !FAS.IsChecked.Value && !WVS.IsChecked.Value && !NVS.IsChecked.Value)
                {
                    System.Windows.MessageBox.Show("Please check atleast one type of speed!", "", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                // Filling with 0xFF makes every unused byte 0xFF, including indices 2 to 4. The
                // payload starts at index 5: four speeds, then RPM at 9 and 10, then temperatures
                // at 11 to 17.
                byte[] data = new byte[41];
                Utils.FillArray<byte>(ref data, 0xFF);
                //Frame ID
                data[0] = 0xB0;
                data[1] = 0xA8;
                //Source Address Speed
                for (int i = 0; i < hexSpeeds.Length; i++)
                    data[5 + i] = hexSpeeds[i];
                //Engine RPM
                data[9] = hexRPM[1];
                // RPM goes high byte first; for example, 1500 is 0x05DC, giving 0x05 then 0xDC.
                data[10] = hexRPM[0];
                //Intercooler Temp
                data[11] = (byte)(EIT.SliderValue.Value - EIT.SliderValue.Minimum);
                //Engine Coolant Temp
                data[12] = (byte)(ECT.SliderValue.Value - ECT.SliderValue.Minimum);
                //Engine Oil Temp
                data[13] = hexEOT[1];
                // The single-byte temperatures at 11, 12 and 15 are Value minus Minimum. EOT and
                // EET take two bytes each, high byte first, so EOT 100 becomes 0x01 then 0x75.
                data[14] = hexEOT[0];
                //Fuel Temp
                data[15] = (byte)(EFT.SliderValue.Value - EFT.SliderValue.Minimum);
                //Engine ECU Temp
                data[16] = hexEET[1];
                data[17] = hexEET[0];

                Utils.GenerateCrc32(ref data, 37);

                // Turns the frame into a string such as "$B0$A8$FF..." that is written only to the
                // debug output.
                string result = "$" + BitConverter.ToString(data).Replace("-", "$");
                Debug.WriteLine(result);
                // No success or failure callback is passed for this frame.
                SendDataHandler.AddRequest(data, null, null);
            }
        }

        /*
         * Sends the VIN and the ECU address. The application counts as started once the device accepts it.
         */
        private void SendDataFrameB0A5() {
            // The VIN must be exactly 17 characters. It is ASCII-encoded into indices 5 to 21, and
            // the ECU address goes at index 22.
            if (VIN.Text.Length == 17) {
                byte[] vinBytes = Encoding.ASCII.GetBytes(VIN.Text);
                byte ecuByte;
                // The ECU address is parsed here as well, because the Set VIN path reaches this
                // method without the Start button's check.
                if (!byte.TryParse(ECU.Text, out ecuByte)) {
                    MessagePrompts.ShowRangeErrorMessage(0, 255);
                    return;
                }

                // Every frame built in this control is 41 bytes and is passed to GenerateCrc32
                // with the count 37; in B0A0, indices 37 to 40 are zero.
                byte[] data = new byte[41];
                Utils.FillArray<byte>(ref data, 0xFF);
                //Frame ID
                data[0] = 0xB0;
                data[1] = 0xA5;
                //VIN
                for (int i = 0; i < vinBytes.Length; i++)
                    data[5 + i] = vinBytes[i];
                //ECU Address
                data[22] = ecuByte;
                Utils.GenerateCrc32(ref data, 37);

                string result = "$" + BitConverter.ToString(data).Replace("-", "$");
                Debug.WriteLine(result);
                // Only this callback sets ApplicationStarted to true. It is set before
                // OnApplicationStart, whose B0A0 and B0A8 calls check it.
                SendDataHandler.AddRequest(data, new SendDataCallback(() => {
                    ApplicationStarted = true;
                    OnApplicationStart();
                    // The hint appears whenever the accepted VIN or ECU address differs from the
                    // last accepted pair, and the new pair is stored first.
                    if (!VIN.Text.Equals(vin) || ecuAddress != ecuByte) {
                        ecuAddress = ecuByte;
                        vin = VIN.Text;
                        MessageBox.Show("To properly read the new VIN or ECU Address, you may need to restart your Receiver Device.", "", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }), new SendDataCallback(() => {
                    FailedToSendData();
                }));
            } else {
                MessageBox.Show("The VIN must be 17 characters long!", "", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /*
         * Sends hours, revolutions, fuel and distance.
         */
        private void SendDataFrameB0A0() {
            // Unlike B0A8, a send before communication starts shows the start prompt.
            if (ApplicationStarted) {
                //Hundredths of an hour
                byte engineHoursFraction = (byte)(EngineHoursAndDist.ParameterControls[0].SliderValue.Value % 1 * 100);
                byte vehicleHoursFraction = (byte)(EngineHoursAndDist.ParameterControls[3].SliderValue.Value % 1 * 100);
                byte idleHoursFraction = (byte)(EngineHoursAndDist.ParameterControls[2].SliderValue.Value % 1 * 100);
                byte ptoHoursFraction = (byte)(TPTH.SliderValue.Value % 1 * 100);

                // The whole part is cast to uint, and its four bytes go into the frame in
                // BitConverter order, low byte first. This is the opposite order to the two-byte
                // fields in B0A8; for example, 100000 (0x186A0) is sent as A0 86 01 00.
                byte[] engineHours = BitConverter.GetBytes((uint)EngineHoursAndDist.ParameterControls[0].SliderValue.Value);
                byte[] vehicleHours = BitConverter.GetBytes((uint)EngineHoursAndDist.ParameterControls[3].SliderValue.Value);
                byte[] idleHours = BitConverter.GetBytes((uint)EngineHoursAndDist.ParameterControls[2].SliderValue.Value);
                byte[] ptoHours = BitConverter.GetBytes((uint)TPTH.SliderValue.Value);
                byte[] engineRevs = BitConverter.GetBytes((uint)ETR.SliderValue.Value);
                byte[] engineFuel = BitConverter.GetBytes((uint)ETIFU.SliderValue.Value);
                byte[] vehicleDist = BitConverter.GetBytes((uint)EngineHoursAndDist.ParameterControls[1].SliderValue.Value);

                // The layout is: ID at 0 and 1, 0xFF at 2 to 4, then four hour fields of five
                // bytes each at 5, 10, 15 and 20, ordered engine, vehicle, idle, PTO. Revolutions
                // follow at 25, fuel at 29, distance at 33, and zeros at 37 to 40, for 41 bytes in
                // all.
                byte[] data = new byte[]{
                    //Frame ID
                    0xB0, 0xA0,
                    //Data Frame
                    0xFF, 0xFF, 0xFF,
                    /*Total Engine Hours*/engineHours[0], engineHours[1], engineHours[2], engineHours[3], engineHoursFraction,
                    /*Total Vehicle Hours*/vehicleHours[0], vehicleHours[1], vehicleHours[2], vehicleHours[3], vehicleHoursFraction,
                    /*Total Idle Hours*/idleHours[0], idleHours[1], idleHours[2], idleHours[3], idleHoursFraction,
                    /*Total PTO Hours*/ptoHours[0], ptoHours[1], ptoHours[2], ptoHours[3], ptoHoursFraction,
                    /*Total Engine Revolutions*/engineRevs[0], engineRevs[1], engineRevs[2], engineRevs[3],
                    /*Total Engine Fuel Used*/engineFuel[0], engineFuel[1], engineFuel[2], engineFuel[3],
                    /*Total Vehicle Distance*/vehicleDist[0], vehicleDist[1], vehicleDist[2], vehicleDist[3],
                    0x00, 0x00, 0x00, 0x00
                };
                Utils.GenerateCrc32(ref data, 37);

                string result = "$" + BitConverter.ToString(data).Replace("-", "$");
                Debug.WriteLine(result);
                SendDataHandler.AddRequest(data, null, null);
            } else {
                MessagePrompts.ShowStartApplicationMessage();
            }
        }

        /// <summary>
        /// Has no ApplicationStarted check. It is sent at Start, when a script starts, on the first
        /// OnApplicationStart and whenever the broadcast checkbox is clicked.
        /// </summary>
        private void SendDataFrameB0AB(bool isBroadcasting) {
            //Broadcasting Parameters
            byte[] data = new byte[41];
            // Byte 5 is the only payload byte: 0xAA when broadcasting is on and 0x00 when it is
            // off; every other non-ID byte stays 0xFF.
            Utils.FillArray<byte>(ref data, 0xFF);
            data[0] = 0xB0;
            data[1] = 0xAB;
            // AA = ON   00 = OFF
            if (isBroadcasting)
                data[5] = 0xAA;
            else
                data[5] = 0x00;
            Utils.GenerateCrc32(ref data, 37);

            string result = "$" + BitConverter.ToString(data).Replace("-", "$");

            Debug.WriteLine(result);
            SendDataHandler.AddRequest(data, null, null);
        }

        /// <summary>
        /// Checks the main receive buffer rather than the argument, in a fixed order where the
        /// first match wins. The readBuffer argument is shown only when none of the three bytes is
        /// present.
        /// </summary>
        private void ShowResult(string readBuffer) {

            if (Context.ReceiveData.MainBuffer.Buffer.Contains(0x79))  // 79 = Y
            {
                /*Data received success, do nothing*/
            } else if (Context.ReceiveData.MainBuffer.Buffer.Contains(0x6E))   // 6E = n
            {
                MessageBox.Show("CRC Error", "", MessageBoxButton.OK);
            } else if (Context.ReceiveData.MainBuffer.Buffer.Contains(0x65)) // 65=e
            {
                MessageBox.Show("Uncompleted frame received", "", MessageBoxButton.OK);
            } else {
                MessageBox.Show("Response: " + readBuffer, "", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Stops both threads and shows a blocking message. It then closes the port and returns to
        /// the connection page, which saves parameters, on the dispatcher thread.
        /// </summary>
        private void FailedToSendData() {
            StopAllThreads();
            MessageBox.Show("Unable to send data to Device. Please try reconnecting.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            // The port close and page swap are marshalled to the dispatcher so they run on the UI
            // thread whichever thread calls this method.
            Dispatcher.Invoke(new Action(() => {
                Context.CloseSerialPort();
                LoadConnectionControl();
            }));
            // Cleared last, after the page has already been replaced.
            ApplicationStarted = false;
        }

        /// <summary>
        /// Detaches the checkbox Click handlers while the sources are reset and attaches them again
        /// at the end, so SpeedCheckbox_Clicked cannot run during the reset.
        /// </summary>
        private void ResetUI() {
            TVS.Click -= SpeedCheckbox_Clicked;
            FAS.Click -= SpeedCheckbox_Clicked;
            WVS.Click -= SpeedCheckbox_Clicked;
            NVS.Click -= SpeedCheckbox_Clicked;


            // All four speed sources are turned back on. The offset sliders are not touched here,
            // so they keep their values.
            TVS.IsChecked = true;
            FAS.IsChecked = true;
            WVS.IsChecked = true;
            NVS.IsChecked = true;

            Speed.ResetParameter();
            RPM.ResetParameter();

            EIT.ResetParameter();
            ECT.ResetParameter();
            EOT.ResetParameter();
            EFT.ResetParameter();
            EET.ResetParameter();

            foreach (SliderTextParameter slider in EngineHoursAndDist.ParameterControls)
                slider.ResetParameter();
            TPTH.ResetParameter();
            ETIFU.ResetParameter();
            ETR.ResetParameter();


            TVS.Click += SpeedCheckbox_Clicked;
            FAS.Click += SpeedCheckbox_Clicked;
            WVS.Click += SpeedCheckbox_Clicked;
            NVS.Click += SpeedCheckbox_Clicked;

        }

        /// <summary>
        /// Covers the value sliders only; the speed-source checkboxes, offset sliders and VIN and
        /// ECU fields are not affected.
        /// </summary>
        private void ToggleEnabledInputs(Boolean b) {
            Speed.EnableParameter(b);
            RPM.EnableParameter(b);

            foreach (SliderTextParameter slider in EngineHoursAndDist.ParameterControls)
                slider.EnableParameter(b);
            TPTH.EnableParameter(b);
            ETIFU.EnableParameter(b);
            ETR.EnableParameter(b);

            EIT.EnableParameter(b);
            ECT.EnableParameter(b);
            EOT.EnableParameter(b);
            EFT.EnableParameter(b);
            EET.EnableParameter(b);

        }

        /// <summary>
        /// Needs InitAutoUpdateThread to have run, since the thread object is used without a null
        /// check. Nothing happens when auto-update is off.
        /// </summary>
        private void RestartHoursDistUpdateThread() {
            if (Properties.Settings.Default.AutoUpdateHoursDist) {
                if (updateHoursAndDist != null && updateHoursAndDist.IsRunning) updateHoursAndDist.StopThread();
                // Starts the same thread object again after stopping it, rather than creating a
                // new one.
                updateHoursAndDist.StartThread();
            }
        }

        /// <summary>
        /// Replaces this page with a new connection page that shares the same window, and resets
        /// the window title.
        /// </summary>
        private void LoadConnectionControl() {
            ConnectionControl control = new ConnectionControl();
            control.Context = Context;
            // Update so that when user press x to close window, the params are saved.
            SaveParameters();
            Context.Title = Utils.ApplicationName;
            Context.LoadControl(control);
        }

        /// <summary>
        /// The CheckBox's Name chooses which offset slider to update. Omitting the value, which
        /// leaves it at -1, keeps the current offset and only narrows the range again. The text box
        /// always shows the clamped value.
        /// </summary>
        private void ChangeSliderValues(CheckBox box, int value = -1) {
            if (box.Name.Equals("TVS")) {
                // Minimum is set before Maximum, and the slider clamps Value as the range changes.
                // For example, with Speed 250 and an offset of 10, the maximum becomes 5, the
                // offset becomes 5 and the text shows "5".
                TachographVariation.Minimum = -Speed.SliderValue.Value;
                TachographVariation.Maximum = 255 - Speed.SliderValue.Value;
                TachographVariation.Value = (value == -1) ? TachographVariation.Value : value;
                TachographText.Text = TachographVariation.Value.ToString();

            } else if (box.Name.Equals("FAS")) {
                FrontAxleVariation.Minimum = -Speed.SliderValue.Value;
                FrontAxleVariation.Maximum = 255 - Speed.SliderValue.Value;
                FrontAxleVariation.Value = (value == -1) ? FrontAxleVariation.Value : value;
                FrontAxleText.Text = FrontAxleVariation.Value.ToString();
            } else if (box.Name.Equals("WVS")) {
                WheelVariation.Minimum = -Speed.SliderValue.Value;
                WheelVariation.Maximum = 255 - Speed.SliderValue.Value;
                WheelVariation.Value = (value == -1) ? WheelVariation.Value : value;
                WheelText.Text = WheelVariation.Value.ToString();
            } else if (box.Name.Equals("NVS")) {
                NavigationVariation.Minimum = -Speed.SliderValue.Value;
                NavigationVariation.Maximum = 255 - Speed.SliderValue.Value;
                NavigationVariation.Value = (value == -1) ? NavigationVariation.Value : value;
                NavigationText.Text = NavigationVariation.Value.ToString();



            }
        }
    }
}
