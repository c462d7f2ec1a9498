/*
 * A WPF user control that simulates an engine controller on the J1587 protocol. It turns slider,
 * text and button input into fixed 41-byte frames queued through SendDataHandler: one frame
 * carries the VIN, one the hour and distance totals, and one speed, RPM and four temperatures. No
 * value frame goes out until the VIN frame has been acknowledged, which sets ApplicationStarted. A
 * background AutoUpdateParamsThread advances the totals from the RPM and speed sliders. A
 * ScriptedDrivingThread pushes slider changes through ScriptUpdateProtocol events, and the last
 * values can be saved to and loaded from settings.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using EcuSimulator.Controls;
using EcuSimulator.EventSystem;
using EcuSimulator.EventSystem.EventModels;
using EcuSimulator.Threads;
using EcuSimulator.Utilities;
using EcuSimulator.Interfaces;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EcuSimulator.ProtocolParams;
using System.Windows.Media.Imaging;
using System.Runtime.CompilerServices;

namespace EcuSimulator
{
    /// <summary>
    /// Interaction logic for J1587Control.xaml
    /// </summary>
    public partial class J1587Control : UserControl, IProtocolControl
    {
        /// <summary>
        /// Background worker that advances the hour and distance sliders. It is created in
        /// InitAutoUpdateThread when the control loads, and is then started, stopped or flagged as
        /// running by the button and checkbox handlers.
        /// </summary>
        private AutoUpdateParamsThread updateHoursAndDist;
        /// <summary>
        /// The driving script currently or most recently run. It is replaced on each
        /// RunDriverScript call, and a running instance makes UpdateAutoUpdateHours and the Start
        /// button behave differently.
        /// </summary>
        private ScriptedDrivingThread drivingThread;
        public MainWindow Context { get; set; }

        /// <summary>
        /// Set true only in the success callback of the VIN frame and cleared on stop, disconnect
        /// or a failed send. Every value-sending handler checks it and otherwise shows the start
        /// prompt instead of sending.
        /// </summary>
        private bool ApplicationStarted = false;
        /// <summary>
        /// Makes OnApplicationStart send the full hours and speed/temperature frames only after the
        /// first successful start, not on later restarts.
        /// </summary>
        private bool IsFirstTimeLaunch = true;
        /// <summary>
        /// The VIN most recently acknowledged by the device. It starts empty, so the first
        /// successful VIN send always shows the restart notice, and later sends show it only when
        /// the text differs.
        /// </summary>
        private string vin = "";
        /// <summary>
        /// True when the four temperature sliders hold Celsius values. SendDataFrameD0A8 converts
        /// them to Fahrenheit before encoding, so the frame is always sent in Fahrenheit.
        /// </summary>
        private bool IsShowingCelcius = false;
        
        /// <summary>
        /// Settings are written and reloaded before LoadProperties runs, so the stored simulator
        /// serial and firmware match the device that is currently connected.
        /// </summary>
        public J1587Control()
        {
            InitializeComponent();
            InitializeUI();
            MainWindow.CurrentProtocol = Protocols.J1587;

            Properties.Settings.Default.SimSerialNo = ApplicationData.SimSerialNo;
            Properties.Settings.Default.SimVersion = ApplicationData.SimFirmwareVersion;
            Properties.Settings.Default.Save();
            Properties.Settings.Default.Reload();
            SubscribeEvents();
            LoadProperties();
            InitLogo();
        }

        /// <summary>
        /// The handler receives parameter updates published by the driving script, so it must be
        /// removed on unload or the event system will keep calling into a discarded control.
        /// </summary>
        private void SubscribeEvents()
        {
            EventSystem<ScriptUpdateProtocol>.SubscribeEvent(UpdateParameterFromCommand);
        }
        private void UnsubscribeEvents()
        {
            EventSystem<ScriptUpdateProtocol>.UnsubscribeEvent(UpdateParameterFromCommand);
        }

        private void OnControllUnloaded(object sender, RoutedEventArgs e)
        {
            UnsubscribeEvents();
        }
        /// <summary>
        /// The auto-update thread is built here rather than in the constructor, because it takes
        /// Context, which is assigned after construction. It is started straight away if the saved
        /// checkbox state asks for it.
        /// </summary>
        private void OnControlLoaded(object sender, EventArgs e)
        {
            InitAutoUpdateThread();
            if (EngineHoursAndDist.EnableAutoUpdateCheckbox.IsChecked.Value) RestartHoursDistUpdateThread();
        }

        /// <summary>
        /// Configures every slider and wires its events. The five hour and distance rows keep fixed
        /// indices that the rest of the class relies on: 0 engine hours, 1 distance in km, 2 idle
        /// hours, 3 vehicle hours, 4 PTO hours. When this runs from the constructor,
        /// IsShowingCelcius still holds its initial false.
        /// </summary>
        private void InitializeUI()
        {
            EngineHoursAndDist.InitializeParameters(new SliderTextProperties[]{
                new SliderTextProperties
                {
                    SliderMin = 0,
                    SliderMax = 100000,
                    SliderTickFreq = .1,
                    SliderDefaultValue = 0,
                    LabelContent = "Total Engine Hours (Hrs)"
                },
                new SliderTextProperties
                {
                    SliderMin = 0,
                    SliderMax = 3000000,
                    SliderTickFreq = .1,
                    SliderDefaultValue = 0,
                    LabelContent = "Total Vehicle Distance (Km)"
                },
                new SliderTextProperties
                {
                    SliderMin = 0,
                    SliderMax = 100000,
                    SliderTickFreq = .1,
                    SliderDefaultValue = 0,
                    LabelContent = "Total Idle Engine Hours (Hrs)"
                },
                new SliderTextProperties
                {
                    SliderMin = 0,
                    SliderMax = 100000,
                    SliderTickFreq = .1,
                    SliderDefaultValue = 0,
                    LabelContent = "Total Vehicle Hours (Hrs)"
                },
                new SliderTextProperties
                {
                    SliderMin = 0,
                    SliderMax = 100000,
                    SliderTickFreq = .1,
                    SliderDefaultValue = 0,
                    LabelContent = "Total PTO Hours (Hrs)"
                }
            });
            // Each row sends the hours frame when the mouse is released on the slider, when the
            // text box loses focus, or when its button is clicked. A value is therefore sent once
            // at the end of a drag, not on every intermediate value.
            EngineHoursAndDist.EnableAutoUpdateCheckbox.Click += ToggleAutoUpdateHours_Clicked;
            foreach(SliderTextParameter param in EngineHoursAndDist.ParameterControls)
            {
                param.SliderValue.PreviewMouseUp += SendSliderHours;
                param.TextLabel.LostFocus += SendHours_Clicked;
                param.ButtonAction.Click += SendHours_Clicked;
            }

            // Speed runs from 0 to 205 in whole steps. Only the low byte is encoded in
            // SendDataFrameD0A8, so the maximum still fits in one byte.
            Speed.SetProperties(new SliderTextProperties
            {
                SliderMin = 0,
                SliderMax = 205,
                SliderDefaultValue = 0,
                SliderTickFreq = 1,
                LabelContent = ""
            });
            Speed.PartsVisible(true, true, true, false);
            Speed.SliderValue.PreviewMouseUp += SendSliderSpeedRpmTemp;
            // ValueChanged redraws the gauge for every change, including changes made by scripts
            // and by LoadProperties, whereas frames are sent only on mouse-up, focus loss or a
            // click.
            Speed.SliderValue.ValueChanged += AnimateSpeedGauge;
            Speed.TextLabel.LostFocus += SendSpeedRpmTemp_Clicked;
            Speed.ButtonAction.Click += SendSpeedRpmTemp_Clicked;
            RotateGauge(Speed.SliderValue, SpeedGaugePointer);

            // RPM allows quarter steps up to 16383. The whole part is sent as two bytes and the
            // fraction as hundredths in SendDataFrameD0A8.
            RPM.SetProperties(new SliderTextProperties
            {
                SliderMin = 0,
                SliderMax = 16383,
                SliderDefaultValue = 0,
                SliderTickFreq = .25,
                LabelContent = ""
            });
            RPM.PartsVisible(true, true, true, false);
            RPM.SliderValue.PreviewMouseUp += SendSliderSpeedRpmTemp;
            RPM.SliderValue.ValueChanged += AnimateRpmGauge;
            RPM.TextLabel.LostFocus += SendSpeedRpmTemp_Clicked;
            RPM.ButtonAction.Click += SendSpeedRpmTemp_Clicked;
            RotateGauge(RPM.SliderValue, RpmGaugePointer);
            if (IsShowingCelcius)
            {
                EIT.SetProperties(new SliderTextProperties
                {
                    SliderMin = -17,
                    SliderMax = 124,
                    SliderDefaultValue = 0,
                    SliderTickFreq = 1,
                    LabelContent = "Engine Intercooler Temp. (°C)"
                });

                ECT.SetProperties(new SliderTextProperties
                {
                    SliderMin = -17,
                    SliderMax = 124,
                    SliderDefaultValue = 0,
                    SliderTickFreq = 1,
                    LabelContent = "Engine Coolant Temp. (°C)"
                });

                EOT.SetProperties(new SliderTextProperties
                {
                    SliderMin = -4569,
                    SliderMax = 4533,
                    SliderDefaultValue = 0,
                    SliderTickFreq = 1,
                    LabelContent = "Engine Oil Temp. (°C)"
                });

                EFT.SetProperties(new SliderTextProperties
                {
                    SliderMin = -4569,
                    SliderMax = 4533,
                    SliderDefaultValue = 0,
                    SliderTickFreq = 1,
                    LabelContent = "Engine Fuel Temp. (°C)"
                });
            }
            else
            {
                EIT.SetProperties(new SliderTextProperties
                {
                    SliderMin = 0,
                    SliderMax = 255,
                    SliderDefaultValue = 0,
                    SliderTickFreq = 1,
                    LabelContent = "Engine Intercooler Temp. (°F)"
                });

                ECT.SetProperties(new SliderTextProperties
                {
                    SliderMin = 0,
                    SliderMax = 255,
                    SliderDefaultValue = 0,
                    SliderTickFreq = 1,
                    LabelContent = "Engine Coolant Temp. (°F)"
                });

                EOT.SetProperties(new SliderTextProperties
                {
                    SliderMin = -8192,
                    SliderMax = 8191,
                    SliderDefaultValue = 0,
                    SliderTickFreq = 1,
                    LabelContent = "Engine Oil Temp. (°F)"
                });

                EFT.SetProperties(new SliderTextProperties
                {
                    SliderMin = -8192,
                    SliderMax = 8191,
                    SliderDefaultValue = 0,
                    SliderTickFreq = 1,
                    LabelContent = "Engine Fuel Temp. (°F)"
                });
            }
            // All four temperature sliders share the handlers of the speed and RPM sliders, so
            // changing any of them resends the whole speed, RPM and temperature frame.
            EIT.SliderValue.PreviewMouseUp += SendSliderSpeedRpmTemp;
            EIT.TextLabel.LostFocus += SendSpeedRpmTemp_Clicked;
            EIT.ButtonAction.Click += SendSpeedRpmTemp_Clicked;

            ECT.SliderValue.PreviewMouseUp += SendSliderSpeedRpmTemp;
            ECT.TextLabel.LostFocus += SendSpeedRpmTemp_Clicked;
            ECT.ButtonAction.Click += SendSpeedRpmTemp_Clicked;

            EOT.SliderValue.PreviewMouseUp += SendSliderSpeedRpmTemp;
            EOT.TextLabel.LostFocus += SendSpeedRpmTemp_Clicked;
            EOT.ButtonAction.Click += SendSpeedRpmTemp_Clicked;

            EFT.SliderValue.PreviewMouseUp += SendSliderSpeedRpmTemp;
            EFT.TextLabel.LostFocus += SendSpeedRpmTemp_Clicked;
            EFT.ButtonAction.Click += SendSpeedRpmTemp_Clicked;
        }

        /// <summary>
        /// Builds the auto-update thread. It gets the sliders it may advance, in the order RPM,
        /// speed, idle hours, distance, engine hours, vehicle hours, plus a callback that resends
        /// the hours frame. Two predicates decide whether a change is worth sending: both compare
        /// whole tenths, for example 12.29 to 12.34 gives 122 to 123 and returns true. The second
        /// converts kilometres to miles first, so it triggers on tenth-of-a-mile steps, the unit
        /// the hours frame carries.
        /// </summary>
        public void InitAutoUpdateThread()
        {
            updateHoursAndDist = new AutoUpdateParamsThread(Context, new List<Slider>{
                    RPM.SliderValue, Speed.SliderValue, EngineHoursAndDist.ParameterControls[2].SliderValue,
                    EngineHoursAndDist.ParameterControls[1].SliderValue, EngineHoursAndDist.ParameterControls[0].SliderValue, EngineHoursAndDist.ParameterControls[3].SliderValue
                }, () =>
                {
                    SendDataFrameD0A0();
                },
                new AutoUpdateParamsThread.CheckHourUpdate((double current, double previous) => {
                    return (int)(current * 10) > (int)(previous * 10);
                }),
                new AutoUpdateParamsThread.CheckHourUpdate((double current, double previous) => {
                    double curVal = ConvertToMiles(current);
                    double prevVal = ConvertToMiles(previous);
                    return (int)(curVal * 10) > (int)(prevVal * 10);
                }));
        }

        /// <summary>
        /// Restores saved values when the stored parameters can be read. The temperature scale is
        /// applied and UpdateTempSliders runs before the four temperatures are assigned, so the
        /// saved numbers land on sliders whose ranges already match their scale. The auto-update
        /// checkbox is restored whether or not parameters were found.
        /// </summary>
        private void LoadProperties()
        {
            //If the setting hasn't been added then add the setting to the user config and save it. 
            if (Properties.Settings.Default.Properties["SaveParams"] == null)
            {
                // The setting is created at runtime as a bool defaulting to false, so saving
                // parameters stays off until the user turns it on.
                SettingsProperty itemToAdd = new SettingsProperty("SaveParams");
                itemToAdd.PropertyType = typeof(bool);
                itemToAdd.DefaultValue = false;
                Properties.Settings.Default.Properties.Add(itemToAdd);
                Properties.Settings.Default.Save();
            }
            Debug.WriteLine("Does the User want to save Parameters? "+Properties.Settings.Default.SaveParams.ToString());
            J1587Parameters properties = (J1587Parameters)Utilities.Utils.LoadParameters(Protocols.J1587);
            if (properties != null)
            {
                // An empty saved VIN only falls back to the default when the text box is also
                // empty, so a VIN already typed in is kept.
                if (properties.VIN.Equals(""))
                {
                    if(VIN.Text.Equals("")) VIN.Text = Utils.DefaultVin;
                }
                else
                {
                    VIN.Text = properties.VIN;
                }
                // Setting RPM and speed fires ValueChanged, which also rotates the gauges. The
                // explicit RotateGauge calls make sure the pointers match even when the value does
                // not change.
                RPM.SliderValue.Value = properties.Rpm;
                RotateGauge(RPM.SliderValue, RpmGaugePointer);
                Speed.SliderValue.Value = properties.Speed;
                RotateGauge(Speed.SliderValue, SpeedGaugePointer);
                EngineHoursAndDist.ParameterControls[0].SliderValue.Value = properties.TotalEngineHours;
                EngineHoursAndDist.ParameterControls[2].SliderValue.Value = properties.TotalIdleHours;
                EngineHoursAndDist.ParameterControls[3].SliderValue.Value = properties.TotalVehicleHours;
                EngineHoursAndDist.ParameterControls[1].SliderValue.Value = properties.TotalVehicleDist;
                EngineHoursAndDist.ParameterControls[4].SliderValue.Value = properties.TotalPtoHours;
                SwitchTempScaleCB.IsChecked = properties.IsCelcius;
                IsShowingCelcius = properties.IsCelcius;
                UpdateTempSliders();
                EIT.SliderValue.Value = properties.EIT;
                EFT.SliderValue.Value = properties.EFT;
                ECT.SliderValue.Value = properties.ECT;
                EOT.SliderValue.Value = properties.EOT;
            }
            EngineHoursAndDist.EnableAutoUpdateCheckbox.IsChecked = Properties.Settings.Default.AutoUpdateHoursDist;
        }
        private void InitLogo()
        {
            Uri filePath = new Uri("pack://application:,,,/images/GES Logo.png");
            Logo.Source = new TransformedBitmap(new BitmapImage(filePath), new ScaleTransform(0.2f, 0.2f));
        }

        /// <summary>
        /// Applies a parameter change published by the driving script. The work is marshalled to
        /// the UI thread with Dispatcher.Invoke because it touches sliders. RPM and speed are set
        /// absolutely, while the temperatures move relative to their current value: INCREASE_TEMP
        /// adds and any other action subtracts. For example, ECT at 180 with value 5 and a decrease
        /// gives 175. WPF coerces the result into the slider's range. The speed and temperature
        /// frame is sent for every command, including unmatched ones.
        /// </summary>
        private void UpdateParameterFromCommand(CommandUpdate command)
        {
            this.Dispatcher.Invoke(() =>
            {
                int modifier = 0;
                switch (command.parameter)
                {
                    case Parameter.RPM:
                        RPM.SliderValue.Value = command.value;
                        break;
                    case Parameter.SPEED:
                        Speed.SliderValue.Value = command.value;
                        break;
                    case Parameter.COOLANT_TEMP:
                        modifier = command.action == DrivingAction.INCREASE_TEMP ? 1 : -1;
                        ECT.SliderValue.Value = ECT.SliderValue.Value + (modifier * command.value);
                        break;
                    case Parameter.INTERCOOLER_TEMP:
                        modifier = command.action == DrivingAction.INCREASE_TEMP ? 1 : -1;
                        EIT.SliderValue.Value = EIT.SliderValue.Value + (modifier * command.value);
                        break;
                    case Parameter.FUEL_TEMP:
                        modifier = command.action == DrivingAction.INCREASE_TEMP ? 1 : -1;
                        EFT.SliderValue.Value = EFT.SliderValue.Value + (modifier * command.value);
                        break;
                    case Parameter.OIL_TEMP:
                        modifier = command.action == DrivingAction.INCREASE_TEMP ? 1 : -1;
                        EOT.SliderValue.Value = EOT.SliderValue.Value + (modifier * command.value);
                        break;
                    default:
                        break;
                }
                SendDataFrameD0A8();
            });
        }

        /// <summary>
        /// Start callback of the script thread. It locks manual input and the script menu item
        /// while the script drives the sliders, and turns the Start button into a script stop
        /// button.
        /// </summary>
        private void StartDrivingScript()
        {
            ResetBtn.IsEnabled = false;
            RandomBtn.IsEnabled = false;
            ToggleEnabledInputs(false);
            Context.RunScriptMenuItem.IsEnabled = false;
            StartBtn.Content = "Stop Script";
            StartBtn.FontSize = 24;
        }
        /// <summary>
        /// Finish callback of the script thread. It re-enables inputs, then reapplies the
        /// auto-update locking so that the sliders advanced by the thread stay disabled. The button
        /// reads Stop because communication is still running.
        /// </summary>
        private void FinishDrivingScript()
        {
            ResetBtn.IsEnabled = true;
            RandomBtn.IsEnabled = true;
            ToggleEnabledInputs(true);
            if(updateHoursAndDist!= null && updateHoursAndDist.IsRunning) UpdateAutoUpdateHours();
            Context.RunScriptMenuItem.IsEnabled = true;
            StartBtn.Content = "Stop";
            StartBtn.FontSize = 24;
            
        }
        /// <summary>
        /// Does nothing unless the SaveParams setting is on. Speed and temperatures are cast to
        /// int, so fractional slider values are truncated when stored, while the totals keep their
        /// decimals.
        /// </summary>
        public void SaveParameters()
        {
            if (Properties.Settings.Default.SaveParams)
            {
                J1587Parameters properties = new J1587Parameters()
                {
                    VIN = VIN.Text.Equals("") ? Utils.DefaultVin : VIN.Text,
                    Rpm = (float)RPM.SliderValue.Value,
                    Speed = (int)Speed.SliderValue.Value,
                    TotalEngineHours = EngineHoursAndDist.ParameterControls[0].SliderValue.Value,
                    TotalIdleHours = EngineHoursAndDist.ParameterControls[2].SliderValue.Value,
                    TotalPtoHours = EngineHoursAndDist.ParameterControls[4].SliderValue.Value,
                    TotalVehicleDist = EngineHoursAndDist.ParameterControls[1].SliderValue.Value,
                    TotalVehicleHours = EngineHoursAndDist.ParameterControls[3].SliderValue.Value,
                    ECT = (int)ECT.SliderValue.Value,
                    EIT = (int)EIT.SliderValue.Value,
                    EFT = (int)EFT.SliderValue.Value,
                    EOT = (int)EOT.SliderValue.Value,
                    IsCelcius = SwitchTempScaleCB.IsChecked.Value
                };
                Utils.SaveParameters(Protocols.J1587, properties);
            }
        }

        /// <summary>
        /// Scripts run only after the VIN frame has been acknowledged. Any running script is
        /// stopped before the new thread replaces it, so two scripts never write to the sliders at
        /// once.
        /// </summary>
        public void RunDriverScript(DrivingScript script)
        {
            if (ApplicationStarted)
            {
                if (drivingThread != null && drivingThread.IsRunning) drivingThread.StopThread();
                drivingThread = new ScriptedDrivingThread(script, Context);
                drivingThread.SetCallbacks(StartDrivingScript, FinishDrivingScript);
                drivingThread.StartThread();
            }
            else
            {
                MessageBox.Show("Please Start communications with the device before running the Script", "", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Either thread may not exist yet, so each reference is checked before it is stopped.
        /// </summary>
        public void StopAllThreads()
        {
            if(updateHoursAndDist != null) updateHoursAndDist.StopThread();
            if(drivingThread != null) drivingThread.StopThread();
        }
        /// <summary>
        /// Called from the VIN frame's success callback. Dispatcher.Invoke lets it update the
        /// button whichever thread the callback runs on. The full hours and speed frames are sent
        /// only once per control lifetime, so later restarts keep whatever state the device already
        /// has.
        /// </summary>
        public void OnApplicationStart()
        {
            this.Dispatcher.Invoke(() =>
            {
                StartBtn.Content = "Stop";
                if (IsFirstTimeLaunch)
                {
                    SendDataFrameD0A0();
                    SendDataFrameD0A8();
                    IsFirstTimeLaunch = false;
                }
            });
        }

        #region Button Events

        /// <summary>
        /// Three-way button. When not started, it sends the VIN frame, which sets
        /// ApplicationStarted once acknowledged. When a script is running, it only stops the
        /// script. Otherwise it stops the simulation, pausing the auto-update thread through
        /// IsSimRunning rather than ending it, and unlocks the inputs.
        /// </summary>
        private void StartButton_Clicked(object sender, RoutedEventArgs e)
        {
            if (!ApplicationStarted)
            {
                SendDataFrameD0A5();
                // This is set before the VIN is acknowledged, so the auto-update thread may
                // consider the simulation running even if the VIN send then fails.
                updateHoursAndDist.IsSimRunning = true;
                UpdateAutoUpdateHours();
                DisconnectBtn.IsEnabled = false;
            }
            else if(drivingThread != null && drivingThread.IsRunning)
            {
                drivingThread.StopThread();
            }
            else
            {
                if(updateHoursAndDist.IsSimRunning && updateHoursAndDist.IsRunning) updateHoursAndDist.IsSimRunning = false;
                ResetBtn.IsEnabled = true;
                RandomBtn.IsEnabled = true;
                ToggleEnabledInputs(true);
                DisconnectBtn.IsEnabled = true;
                ApplicationStarted = false;
                StartBtn.Content = "Start";
            }
        }

        /// <summary>
        /// The button stays disabled until the reset command completes. On success the sliders
        /// return to their defaults and the auto-update locking is reapplied for the reset RPM and
        /// speed. On failure the shared failure path disconnects.
        /// </summary>
        private void ResetButton_Clicked(object sender, RoutedEventArgs e)
        {
            ResetBtn.IsEnabled = false;
            SimulatorSysCommands.SendDataFrameA0AE(new SendDataCallback(FailedToSendData), new SendDataCallback(()=> {
                ResetUI();
                ResetBtn.IsEnabled = true;
                UpdateAutoUpdateHours();
            }));
        }

        /// <summary>
        /// Clears the stored simulator identity and swaps in the connection control.
        /// LoadConnectionControl saves parameters first, so the last values survive the swap when
        /// saving is enabled.
        /// </summary>
        private void DisconnectBtn_Clicked(object sender, RoutedEventArgs e)
        {
            StopAllThreads();
            ApplicationStarted = false;
            Context.CloseSerialPort();
            ApplicationData.SimSerialNo = "";
            ApplicationData.SimFirmwareVersion = "";
            LoadConnectionControl();
        }

        /// <summary>
        /// ShowDialog blocks until the dialog closes. A script runs only when one was chosen and
        /// the serial port is open, and RunDriverScript further requires a started simulation.
        /// </summary>
        private void ScriptButton_Clicked(object sender, RoutedEventArgs e)
        {
            RunScriptDialog dialog = new RunScriptDialog();
            dialog.Owner = Context;
            dialog.ShowDialog();
            if (dialog.isRunningScript())
            {
                if(Context.SelectedPort != null && Context.SelectedPort.IsOpen)
                {
                    RunDriverScript(dialog.getSelectedScript());
                }
                else
                {
                    MessageBox.Show("Please connect to the device before running the script", "", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        #endregion

        #region Slider Events
        /// <summary>
        /// Saving the VIN reuses the start frame, so a successful save also marks the simulation as
        /// started.
        /// </summary>
        private void SaveVin_Clicked(object sender, RoutedEventArgs e)
        {
            SendDataFrameD0A5();
        }
        private void SendSpeedRpmTemp_Clicked(object sender, RoutedEventArgs e)
        {
            if(ApplicationStarted)
            {
                SendDataFrameD0A8();
                UpdateAutoUpdateHours();
            }
            else
            {
                MessagePrompts.ShowStartApplicationMessage();
            }
        }

        private void SendHours_Clicked(object sender, RoutedEventArgs e)
        {
            if (ApplicationStarted)
            {
                SendDataFrameD0A0();
            }
            else
            {
                MessagePrompts.ShowStartApplicationMessage();
            }
        }

        private void ToggleTempSliders_Clicked(object sender, RoutedEventArgs e)
        {
            if(TempPanel.Visibility == Visibility.Visible)
            {
                TempPanel.Visibility = Visibility.Hidden;
                HideTemp.Content = "Show";
               
            }
            else
            {
                TempPanel.Visibility = Visibility.Visible;
                HideTemp.Content = "Hide";

            }
        }
        /// <summary>
        /// Persists the checkbox immediately. Turning it off stops the thread and unlocks the hour
        /// sliders unless a script is running, since a script keeps inputs locked. Turning it on
        /// restarts the thread and, when started, reapplies the locking for the current RPM and
        /// speed.
        /// </summary>
        private void ToggleAutoUpdateHours_Clicked(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.AutoUpdateHoursDist = EngineHoursAndDist.EnableAutoUpdateCheckbox.IsChecked.Value;
            Properties.Settings.Default.Save();
            if (!Properties.Settings.Default.AutoUpdateHoursDist)
            {
                if(updateHoursAndDist != null && updateHoursAndDist.IsRunning) updateHoursAndDist.StopThread();
                if(drivingThread == null || !drivingThread.IsRunning) ToggleEnabledInputs(true);
            }
            else
            {
                RestartHoursDistUpdateThread();
                if(ApplicationStarted) UpdateAutoUpdateHours();
            }
        }

        private void SendSliderSpeedRpmTemp(object sender, MouseEventArgs e)
        {
            if (ApplicationStarted)
            {
                SendDataFrameD0A8();
                UpdateAutoUpdateHours();
            }
            else
            {
                MessagePrompts.ShowStartApplicationMessage();
            }
        }

        private void SendSliderHours(object sender, MouseEventArgs e)
        {
            if (ApplicationStarted)
            {
                SendDataFrameD0A0();
            }
            else
            {
                MessagePrompts.ShowStartApplicationMessage();
            }
        }
        private void AnimateSpeedGauge(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider slider = (Slider)sender;

            RotateGauge(slider, SpeedGaugePointer);
        }

        private void AnimateRpmGauge(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider slider = (Slider)sender;

            RotateGauge(slider, RpmGaugePointer);
        }

        /// <summary>
        /// Maps the slider's share of its maximum onto a 260-degree sweep centred on zero. For
        /// speed, 0 gives -130°, 102.5 of 205 gives 0°, and 205 gives +130°. The 0.5 centre values
        /// are relative to the pointer image, so it pivots about its middle.
        /// </summary>
        private void RotateGauge(Slider slider, Image pointer)
        {
            RotateTransform _transformObj = new RotateTransform((slider.Value / slider.Maximum) * 260 - 130);
            _transformObj.CenterX = .5;
            _transformObj.CenterY = .5;
            pointer.RenderTransform = _transformObj;
        }

        /// <summary>
        /// Only switches the scale. UpdateTempSliders converts the current values, and nothing is
        /// sent until the next slider or button event.
        /// </summary>
        private void SwitchTempScaleCB_Clicked(object sender, RoutedEventArgs e)
        {
            IsShowingCelcius = ((CheckBox)sender).IsChecked.Value;
            UpdateTempSliders();
        }

        /// <summary>
        /// While auto-update is on and no script runs, it locks the sliders the thread advances.
        /// With the engine running, engine and vehicle hours are locked, distance is editable only
        /// at speed 0, and idle hours only while moving. With RPM at 0 every row is editable again.
        /// PTO hours at index 4 are never changed here.
        /// </summary>
        private void UpdateAutoUpdateHours()
        {
            if (EcuSimulator.Properties.Settings.Default.AutoUpdateHoursDist)
            {
                if (drivingThread == null || !drivingThread.IsRunning)
                {
                    if (RPM.SliderValue.Value > 0)
                    {
                        EngineHoursAndDist.ParameterControls[1].EnableParameter(Speed.SliderValue.Value == 0);
                        EngineHoursAndDist.ParameterControls[2].EnableParameter(Speed.SliderValue.Value > 0);
                        EngineHoursAndDist.ParameterControls[0].EnableParameter(false);
                        EngineHoursAndDist.ParameterControls[3].EnableParameter(false);
                    }
                    else
                    {
                        EngineHoursAndDist.ParameterControls[1].EnableParameter(true);
                        EngineHoursAndDist.ParameterControls[2].EnableParameter(true);
                        EngineHoursAndDist.ParameterControls[0].EnableParameter(true);
                        EngineHoursAndDist.ParameterControls[3].EnableParameter(true);
                    }
                }
            }
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Builds the hours and distance frame: a 41-byte buffer prefilled with 0xFF, 0xD0 and 0xA0
        /// in its first two bytes, then five fields of five bytes each from byte 5 on. Each field
        /// is the whole value as four bytes in BitConverter's machine order, low byte first on
        /// little-endian hardware, followed by one byte of tenths.
        /// </summary>
        private void SendDataFrameD0A0()
        {
            if (ApplicationStarted)
            {
                byte[] data = new byte[41];
                Utils.FillArray<byte>(ref data, 0xFF);

                // Distance is kept in kilometres on the slider but encoded in miles. For example,
                // 100 km gives 62.137 mi, which becomes whole 62 and tenth byte 1.
                double currentMiles = ConvertToMiles(EngineHoursAndDist.ParameterControls[1].SliderValue.Value);
                byte[] hoursValue = BitConverter.GetBytes((UInt32)EngineHoursAndDist.ParameterControls[0].SliderValue.Value);
                byte[] ptoHoursValue = BitConverter.GetBytes((UInt32)EngineHoursAndDist.ParameterControls[4].SliderValue.Value);
                byte[] idleHoursValue = BitConverter.GetBytes((UInt32)EngineHoursAndDist.ParameterControls[2].SliderValue.Value);
                byte[] vehHoursValue = BitConverter.GetBytes((UInt32)EngineHoursAndDist.ParameterControls[3].SliderValue.Value);
                byte[] distInMilesValue = BitConverter.GetBytes((UInt32)currentMiles);
                byte distTenthByte;
                byte hrTenthByte;
                byte ptoTenthByte;
                byte idleTenthByte;
                byte vehTenthByte;

                // Tenths come from the truncated fractional part. For example, 123.47 hours gives
                // whole 123 and (0.47 × 10) truncated to 4. Floating-point error can make a value
                // land one tenth low.
                distTenthByte = (byte)(((currentMiles - (int)currentMiles) * 10));
                hrTenthByte = (byte)(((EngineHoursAndDist.ParameterControls[0].SliderValue.Value - (int)EngineHoursAndDist.ParameterControls[0].SliderValue.Value) * 10));
                ptoTenthByte = (byte)(((EngineHoursAndDist.ParameterControls[4].SliderValue.Value - (int)EngineHoursAndDist.ParameterControls[4].SliderValue.Value) * 10));
                idleTenthByte = (byte)(((EngineHoursAndDist.ParameterControls[2].SliderValue.Value - (int)EngineHoursAndDist.ParameterControls[2].SliderValue.Value) * 10));
                vehTenthByte = (byte)(((EngineHoursAndDist.ParameterControls[3].SliderValue.Value - (int)EngineHoursAndDist.ParameterControls[3].SliderValue.Value) * 10));

                data[0] = 0xD0;
                data[1] = 0xA0;
                data[5] = hoursValue[0];
                data[6] = hoursValue[1];
                data[7] = hoursValue[2];
                data[8] = hoursValue[3];
                data[9] = hrTenthByte;
                data[10] = vehHoursValue[0];
                data[11] = vehHoursValue[1];
                data[12] = vehHoursValue[2];
                data[13] = vehHoursValue[3];
                data[14] = vehTenthByte;
                data[15] = idleHoursValue[0];
                data[16] = idleHoursValue[1];
                data[17] = idleHoursValue[2];
                data[18] = idleHoursValue[3];
                data[19] = idleTenthByte;
                data[20] = ptoHoursValue[0];
                data[21] = ptoHoursValue[1];
                data[22] = ptoHoursValue[2];
                data[23] = ptoHoursValue[3];
                data[24] = ptoTenthByte;
                data[25] = distInMilesValue[0];
                data[26] = distInMilesValue[1];
                data[27] = distInMilesValue[2];
                data[28] = distInMilesValue[3];
                data[29] = distTenthByte;
                // The checksum is generated after every payload byte is written, so it covers the
                // final contents. The hex string is only for debug output.
                Utils.GenerateCrc32(ref data, 37);
                string binary = "$" + Utils.ByteArrayToHexStr(data);
                Debug.WriteLine(binary);
                SendDataHandler.AddRequest(data);
            }
            else
            {
                MessagePrompts.ShowStartApplicationMessage();
            }
        }

        private void SendDataFrameD0A8() //dataframe for PID 84 (Speed), PID 190(EngRPM), PID 110, PID 105, PID 174, PID 175 (Celsius or Farenheit) 
        {
            // Both one-byte temperatures are offset by the absolute value of their slider minimum,
            // and the two two-byte ones too. In Fahrenheit mode coolant and intercooler use a
            // minimum of 0, so they are unchanged, while fuel -40 becomes -40 + 8192 = 8152. In
            // Celsius mode the value and the minimum are both converted to Fahrenheit first, for
            // example coolant 20 °C gives 68.
            if (ApplicationStarted)
            {
                byte tempCoolant = 0;
                byte tempIntercooler = 0;
                byte[] tempFuel = new byte[2];
                byte[] tempOil = new byte[2];
                if (IsShowingCelcius)
                {
                    tempCoolant = (byte)(ConvertToFarenheit(ECT.SliderValue.Value)); //Convert from C to F
                    tempIntercooler = (byte)(ConvertToFarenheit(EIT.SliderValue.Value)); //Convert from C to F
                    tempFuel = BitConverter.GetBytes((short)(ConvertToFarenheit(EFT.SliderValue.Value) + Math.Abs(ConvertToFarenheit(EFT.SliderValue.Minimum))));
                    tempOil = BitConverter.GetBytes((short)(ConvertToFarenheit(EOT.SliderValue.Value) + Math.Abs(ConvertToFarenheit(EOT.SliderValue.Minimum))));
                }
                else
                {
                    tempCoolant = (byte)(ECT.SliderValue.Value + Math.Abs(ECT.SliderValue.Minimum));
                    tempIntercooler = (byte)(EIT.SliderValue.Value + Math.Abs(EIT.SliderValue.Minimum));
                    tempFuel = BitConverter.GetBytes((short)(EFT.SliderValue.Value + Math.Abs(EFT.SliderValue.Minimum)));
                    tempOil = BitConverter.GetBytes((short)(EOT.SliderValue.Value + Math.Abs(EOT.SliderValue.Minimum)));
                }
                byte[] data = new byte[41];
                Utils.FillArray<byte>(ref data, 0xFF);
                data[0] = 0xD0;
                data[1] = 0xA8;
                // Only the low byte of the speed is used. That is enough because the slider stops
                // at 205.
                data[5] = BitConverter.GetBytes((UInt32)Speed.SliderValue.Value)[0]; //Set Speed in MPH
                byte[] RPMSeparateBytes = BitConverter.GetBytes((UInt32)RPM.SliderValue.Value); //Set RPM
                // RPM is written high byte first, the reverse of the hours frame. For example,
                // 1234.5 puts 0x04 in byte 6, 0xD2 in byte 7, and the hundredths (0.5 × 100) = 50
                // in byte 8.
                data[6] = RPMSeparateBytes[1];
                data[7] = RPMSeparateBytes[0];
                byte RPMdecimal = (byte)((RPM.SliderValue.Value - (int)RPM.SliderValue.Value) * 100);
                data[8] = RPMdecimal;
                data[9] = tempCoolant;
                data[10] = tempIntercooler;
                // The two-byte temperatures are also written high byte first, taking index 1
                // before index 0 of the BitConverter output.
                data[11] = tempFuel[1];
                data[12] = tempFuel[0];
                data[13] = tempOil[1];
                data[14] = tempOil[0];
                Utils.GenerateCrc32(ref data, 37);
                string binary = "$" + BitConverter.ToString(data).Replace("-", "$");
                Debug.WriteLine(binary);
                SendDataHandler.AddRequest(data);
            }
            else
            {
                MessagePrompts.ShowStartApplicationMessage();
            }
        }

        /// <summary>
        /// Sends the VIN as one byte per character in bytes 5 to 21. Casting a char to byte keeps
        /// only its low 8 bits. Its success callback is the only place ApplicationStarted becomes
        /// true, and it triggers OnApplicationStart. A failed send goes through FailedToSendData.
        /// Any other VIN length is rejected before anything is sent.
        /// </summary>
        private void SendDataFrameD0A5()
        {
            if (VIN.Text.Length == 17)
            {
                try
                {
                    byte[] data = new byte[41];
                    Utils.FillArray<byte>(ref data, 0xFF);
                    data[0] = 0xD0;
                    data[1] = 0xA5;
                    for (int i = 0; i < VIN.Text.Length; i++)
                    {
                        data[i + 5] = (byte)VIN.Text[i];
                    }
                    Utils.GenerateCrc32(ref data, 37);
                    // The first callback runs when the device accepts the frame and the second
                    // when sending fails. The started state therefore changes only after the
                    // device answers, not when the request is queued.
                    SendDataHandler.AddRequest(data, ()=> {
                        ApplicationStarted = true;
                        OnApplicationStart();
                        if (!VIN.Text.Equals(vin))
                        {
                            vin = VIN.Text;
                            MessageBox.Show("To properly read the new VIN, you may need to restart your Receiver Device.", "", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }, ()=> {
                        FailedToSendData();
                    });
                }
                catch (Exception e)
                {
                    MessagePrompts.ShowRangeErrorMessage(1, 8);
                    Debug.WriteLine(e.Message + "\n" + e.StackTrace);
                }

            }
            else
            {
                MessageBox.Show("The VIN must be 17 characters long!", "", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// Shared failure path. It stops both threads, warns the user, then closes the port and
        /// returns to the connection screen on the UI thread. ApplicationStarted is cleared last,
        /// after the UI switch.
        /// </summary>
        private void FailedToSendData()
        {
            StopAllThreads();
            MessageBox.Show("Unable to send data to Device. Please try reconnecting.", "", MessageBoxButton.OK, MessageBoxImage.Warning);
            this.Dispatcher.Invoke(() =>
            {
                Context.CloseSerialPort();
                LoadConnectionControl();
            });
            ApplicationStarted = false;
        }

        /// <summary>
        /// ResetParameter is applied to every slider, including all five hour and distance rows.
        /// Speed and RPM value changes also redraw their gauges.
        /// </summary>
        private void ResetUI()
        {
            Speed.ResetParameter();
            RPM.ResetParameter();
            ECT.ResetParameter();
            EIT.ResetParameter();
            EFT.ResetParameter();
            EOT.ResetParameter();
            foreach(SliderTextParameter param in EngineHoursAndDist.ParameterControls) param.ResetParameter();
        }

        /// <summary>
        /// Covers every input, including all five hour rows, so callers such as
        /// UpdateAutoUpdateHours must run afterwards to re-lock the sliders owned by the
        /// auto-update thread.
        /// </summary>
        private void ToggleEnabledInputs(bool b)
        {
            Speed.EnableParameter(b);
            RPM.EnableParameter(b);
            ECT.EnableParameter(b);
            EIT.EnableParameter(b);
            EFT.EnableParameter(b);
            EOT.EnableParameter(b);
            foreach (SliderTextParameter param in EngineHoursAndDist.ParameterControls) param.EnableParameter(b);
        }

        /// <summary>
        /// Switches the four temperature sliders to the new scale by converting their current
        /// values as well as the ranges. For example, 212 °F becomes 100 °C, and 100 °C becomes 212
        /// °F. The current values are read before each slider's new range is applied, so they are
        /// converted from the old scale.
        /// </summary>
        private void UpdateTempSliders()
        {
            if (IsShowingCelcius)
            {
                EIT.SetSliderProperties(-18, ConvertToCelcius(EIT.SliderValue.Value), 124);
                EIT.UpdateParameterLabel("Engine Intercooler Temp. (°C)");
                ECT.SetSliderProperties(-18, ConvertToCelcius(ECT.SliderValue.Value), 124);
                ECT.UpdateParameterLabel("Engine Coolant Temp. (°C)");
                EFT.SetSliderProperties(-4569, ConvertToCelcius(EFT.SliderValue.Value), 4533);
                EFT.UpdateParameterLabel("Engine Fuel Temp. (°C)");
                EOT.SetSliderProperties(-4569, ConvertToCelcius(EOT.SliderValue.Value), 4533);
                EOT.UpdateParameterLabel("Engine Oil Temp. (°C)");
            }
            else
            {
                EIT.SetSliderProperties(0, ConvertToFarenheit(EIT.SliderValue.Value), 255);
                EIT.UpdateParameterLabel("Engine Intercooler Temp. (°F)");
                ECT.SetSliderProperties(0, ConvertToFarenheit(ECT.SliderValue.Value), 255);
                ECT.UpdateParameterLabel("Engine Coolant Temp. (°F)");
                EFT.SetSliderProperties(-8192, ConvertToFarenheit(EFT.SliderValue.Value), 8191);
                EFT.UpdateParameterLabel("Engine Fuel Temp. (°F)");
                EOT.SetSliderProperties(-8192, ConvertToFarenheit(EOT.SliderValue.Value), 8191);
                EOT.UpdateParameterLabel("Engine Oil Temp. (°F)");
            }
        }

        /// <summary>
        /// Requires updateHoursAndDist to have been created by InitAutoUpdateThread. A running
        /// thread is stopped before it is started again, so only one loop advances the sliders.
        /// </summary>
        private void RestartHoursDistUpdateThread()
        {
            if (Properties.Settings.Default.AutoUpdateHoursDist)
            {
                if(updateHoursAndDist != null && updateHoursAndDist.IsRunning) updateHoursAndDist.StopThread();
                updateHoursAndDist.StartThread();
            }
        }

        /// <summary>
        /// Saves parameters before the control is replaced, while the sliders still hold their
        /// values, and resets the window title.
        /// </summary>
        private void LoadConnectionControl()
        {
            ConnectionControl connectionControl = new ConnectionControl();
            connectionControl.Context = Context;
            SaveParameters();
            Context.Title = Utils.ApplicationName;
            Context.LoadControl(connectionControl);
        }
        /// <summary>
        /// For example, 212 °F gives (212 - 32) / 1.8 = 100 °C.
        /// </summary>
        private double ConvertToCelcius(double far)
        {
            return (far - 32) / 1.8;
        }

        /// <summary>
        /// For example, -40 °C gives -40 × 1.8 + 32 = -40 °F.
        /// </summary>
        private double ConvertToFarenheit(double celc)
        {
            return celc * 1.8 + 32;
        }
        /// <summary>
        /// Divides by 1.609344, the exact number of kilometres in a mile. For example, 160.9344 km
        /// gives 100 miles.
        /// </summary>
        private double ConvertToMiles(double value)
        {
            return value / 1.609344;
        }
        #endregion

    }
}
