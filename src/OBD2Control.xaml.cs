/*
 * WPF control that lets the user set simulated OBD-II values (speed, RPM, four temperatures,
 * engine and idle hours, odometer) and packs them into 41-byte frames queued on SendDataHandler.
 * Start or Save VIN sends the VIN/ECU frame C0A5, and only its success callback sets
 * ApplicationStarted, which every other send checks first. A background AutoUpdateParamsThread
 * calls back into SendDataFrameC0A0. Script commands arrive through EventSystem, are applied to
 * the sliders on the UI thread, and are followed by a C0A8 frame. Disconnect or a failed send
 * stops both threads, closes the port, saves the parameters and swaps back to the connection
 * control.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EcuSimulator.Controls;
using EcuSimulator.EventSystem;
using EcuSimulator.EventSystem.EventModels;
using EcuSimulator.Interfaces;
using EcuSimulator.ProtocolParams;
using EcuSimulator.Threads;
using EcuSimulator.Utilities;


namespace EcuSimulator {
	public partial class OBD2Control : UserControl, IProtocolControl {

		/// <summary>
		/// Built by InitAutoUpdateThread when the control loads. Its IsSimRunning flag is set on
		/// Start and cleared on Stop.
		/// </summary>
		private AutoUpdateParamsThread updateHoursAndDist;
		/// <summary>
		/// Replaced on every RunDriverScript. While it runs, its start and finish callbacks lock
		/// and unlock the inputs.
		/// </summary>
		private ScriptedDrivingThread drivingThread;

		public MainWindow Context { get; set; }

		/// <summary>
		/// Set true only in the success callback of the C0A5 frame. Stop, Disconnect and
		/// FailedToSendData clear it, and every frame sender checks it before building data.
		/// </summary>
		private bool ApplicationStarted = false;
		/// <summary>
		/// Makes OnApplicationStart push the full C0A0 and C0A8 state only on the first successful
		/// start of this control instance.
		/// </summary>
		private bool firstTimeLaunch = true;

		/// <summary>
		/// Together with vin, holds the last VIN and ECU address that were sent successfully. The
		/// C0A5 callback compares against them to decide whether to show the restart notice.
		/// </summary>
		private byte ecuAddress = 0x01;
		/// <summary>
		/// Starts empty, and C0A5 only sends 17-character VINs, so the first successful start
		/// always differs and always shows the restart notice.
		/// </summary>
		private string vin = "";

		/// <summary>
		/// InitializeUI runs before LoadProperties so the slider ranges and handlers it sets up are
		/// in place before saved values are assigned. The current protocol is set to OBDII, and the
		/// simulator serial and firmware are saved to settings and then reloaded.
		/// </summary>
		public OBD2Control () {
			InitializeComponent();
			InitializeUI();

			MainWindow.CurrentProtocol = EcuSimulator.Utilities.Protocols.OBDII;

			Properties.Settings.Default.SimSerialNo = ApplicationData.SimSerialNo;
			Properties.Settings.Default.SimVersion = ApplicationData.SimFirmwareVersion;
			Properties.Settings.Default.Save();
			Properties.Settings.Default.Reload();
			// Subscribed once here and removed in OnControllUnloaded. Loaded does not subscribe
			// again.
			SubscribeEvents();
			LoadProperties();
			InitLogo();
		}

		private void SubscribeEvents () {
			EventSystem<ScriptUpdateProtocol>.SubscribeEvent(UpdateParameterFromCommand);
		}

		private void UnsubscribeEvents () {
			EventSystem<ScriptUpdateProtocol>.UnsubscribeEvent(UpdateParameterFromCommand);
		}

		//This is a event handler that defines what a control should for a specific event, in this case which keyboard inputs a certain object should accept
		private void Numeric_PreviewTextInput (object sender, TextCompositionEventArgs e) {
			e.Handled = !Utils.NumberInput.IsMatch(e.Text); // Rejects input that is not numeric
		}

		// Removes Event Handler
		private void OnControllUnloaded (object sender, RoutedEventArgs e) {
			UnsubscribeEvents();
		}

		/// <summary>
		/// Rebuilds the auto-update thread on each load. It is started only when the checkbox,
		/// already set from settings by LoadProperties, is checked.
		/// </summary>
		private void OnControlLoaded (object sender, EventArgs e) {
			InitAutoUpdateThread();
			if (EngineHoursAndDist.EnableAutoUpdateCheckbox.IsChecked.Value)
				RestartHoursDistUpdateThread();
		}

		/*
		Instantiates individual UI features for OBD parameters
		*/
		private void InitializeUI () {
			// The four controls are used by index everywhere below: 0 is engine hours, 1 is
			// odometer, 2 is idle hours and 3 is idle PTO hours.
			EngineHoursAndDist.InitializeParameters(
				new SliderTextProperties() {
					SliderMin = 0,
					SliderMax = 100000,
					SliderTickFreq = .1,
					SliderDefaultValue = 0,
					LabelContent = "Total Engine Hours (Hrs)"
				},
				new SliderTextProperties() {
					SliderMin = 0,
					SliderMax = 3000000,
					SliderTickFreq = .1,
					SliderDefaultValue = 0,
					LabelContent = "Odometer (Km)"
				},
				new SliderTextProperties() {
					SliderMin = 0,
					SliderMax = 100000,
					SliderTickFreq = .1,
					SliderDefaultValue = 0,
					LabelContent = "Total Idle Engine Hours (Hrs)"
				},
				new SliderTextProperties() {
					SliderMin = 0,
					SliderMax = 100000,
					SliderTickFreq = .1,
					SliderDefaultValue = 0,
					LabelContent = "Total Idle PTO Hours (Hrs)"
				}
			);
			EngineHoursAndDist.EnableAutoUpdateCheckbox.Click += ToggleAutoUpdateHours_Clicked;
			// Each hours/odometer control sends C0A0 on slider mouse-up, on text focus loss and on
			// its button.
			foreach (var p in EngineHoursAndDist.ParameterControls) {
				p.SliderValue.PreviewMouseUp += SendSliderHours;
				p.TextLabel.LostFocus += SendHours_Clicked;
				p.ButtonAction.Click += SendHours_Clicked;
			}

			// Speed is limited to 0–255 because C0A8 carries it in a single byte.
			Speed.SetProperties(new SliderTextProperties() {
				SliderMin = 0,
				SliderMax = 255,
				SliderDefaultValue = 0,
				SliderTickFreq = 1,
				LabelContent = ""
			});
			Speed.PartsVisible(true, true, true, false);
			Speed.SliderValue.PreviewMouseUp += SendSliderSpeedRpmTemp;
			Speed.SliderValue.ValueChanged += AnimateSpeedGauge;
			Speed.TextLabel.LostFocus += SendSpeedRpmTemp_Clicked;
			Speed.ButtonAction.Click += SendSpeedRpmTemp_Clicked;
			// Sets the pointer once for the initial value. Later moves are handled by
			// AnimateSpeedGauge through ValueChanged.
			RotateGauge(Speed.SliderValue, SpeedGaugePointer);

			// RPM goes up to 16383 (0x3FFF), so the integer part fits the two bytes of C0A8. The
			// 0.25 step produces the fractions sent in byte 8.
			RPM.SetProperties(new SliderTextProperties() {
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

			// All four temperature sliders span -40 to 215. C0A8 adds 40 to each, so every value
			// fits one byte from 0 to 255.
			ECT.SetProperties(new SliderTextProperties() {
				SliderMin = -40,
				SliderMax = 215,
				SliderDefaultValue = 0,
				SliderTickFreq = 1,
				LabelContent = "Engine Coolant Temp. (°C)"
			});
			ECT.SliderValue.PreviewMouseUp += SendSliderSpeedRpmTemp;
			ECT.TextLabel.LostFocus += SendSpeedRpmTemp_Clicked;
			ECT.ButtonAction.Click += SendSpeedRpmTemp_Clicked;

			IAT.SetProperties(new SliderTextProperties() {
				SliderMin = -40,
				SliderMax = 215,
				SliderDefaultValue = 0,
				SliderTickFreq = 1,
				LabelContent = "Intake Air Temp. (°C)"
			});
			IAT.SliderValue.PreviewMouseUp += SendSliderSpeedRpmTemp;
			IAT.TextLabel.LostFocus += SendSpeedRpmTemp_Clicked;
			IAT.ButtonAction.Click += SendSpeedRpmTemp_Clicked;

			AAT.SetProperties(new SliderTextProperties() {
				SliderMin = -40,
				SliderMax = 215,
				SliderDefaultValue = 0,
				SliderTickFreq = 1,
				LabelContent = "Ambient Air Temp. (°C)"
			});
			AAT.SliderValue.PreviewMouseUp += SendSliderSpeedRpmTemp;
			AAT.TextLabel.LostFocus += SendSpeedRpmTemp_Clicked;
			AAT.ButtonAction.Click += SendSpeedRpmTemp_Clicked;

			EOT.SetProperties(new SliderTextProperties() {
				SliderMin = -40,
				SliderMax = 215,
				SliderDefaultValue = 0,
				SliderTickFreq = 1,
				LabelContent = "Engine Oil Temp. (°C)"
			});
			EOT.SliderValue.PreviewMouseUp += SendSliderSpeedRpmTemp;
			EOT.TextLabel.LostFocus += SendSpeedRpmTemp_Clicked;
			EOT.ButtonAction.Click += SendSpeedRpmTemp_Clicked;
		}

		public void InitAutoUpdateThread () {
			// The slider list is ordered RPM, speed, idle hours, odometer, engine hours. Both
			// checks return true only when the value crosses a tenth boundary, for example 12.34
			// against 12.29 gives 123 > 122, true, while 12.35 against 12.31 gives 123 = 123,
			// false.
			updateHoursAndDist = new AutoUpdateParamsThread(Context,
					new List<Slider>() { RPM.SliderValue, Speed.SliderValue, EngineHoursAndDist.ParameterControls[2].SliderValue, EngineHoursAndDist.ParameterControls[1].SliderValue, EngineHoursAndDist.ParameterControls[0].SliderValue },
					() => { SendDataFrameC0A0(); },
					new AutoUpdateParamsThread.CheckHourUpdate((current, previous) => { return ((int)(current * 10) > (int)(previous * 10)); }), //Checks for the tenth decimal
					new AutoUpdateParamsThread.CheckHourUpdate((current, previous) => { return ((int)(current * 10) > (int)(previous * 10)); })
					);
		}

		private void LoadProperties () {
			// Adds a SaveParams setting definition, defaulting to false, when the settings file
			// has none, so the SaveParams reads below and in SaveParameters have a property to
			// read.
			if (Properties.Settings.Default.Properties["SaveParams"] == null) {
				System.Configuration.SettingsProperty property = new System.Configuration.SettingsProperty("SaveParams");
				property.PropertyType = typeof(bool);
				property.DefaultValue = false;
				Properties.Settings.Default.Properties.Add(property);
				Properties.Settings.Default.Save();
			}
			System.Diagnostics.Debug.WriteLine("Does the User want to save Parameters? " + Properties.Settings.Default.SaveParams.ToString());

			// A null result leaves the designer defaults in place. The checkbox is still set from
			// settings afterwards.
			OBD2Parameters param = (OBD2Parameters) Utils.LoadParameters(Protocols.OBDII);
			if (param != null) {
				// An empty saved VIN falls back to the default only when the text box is also
				// empty.
				if (param.VIN.Equals("")) {
					if (VIN.Text.Equals(""))
						VIN.Text = Utils.DefaultVin;
				}
				else {
					VIN.Text = param.VIN;
				}

				RPM.SliderValue.Value = param.Rpm;
				// Called explicitly because ValueChanged, and with it AnimateRpmGauge, does not
				// fire when the loaded value equals the current one.
				RotateGauge(RPM.SliderValue, RpmGaugePointer);

				Speed.SliderValue.Value = param.Speed;
				RotateGauge(Speed.SliderValue, SpeedGaugePointer);

				EngineHoursAndDist.ParameterControls[0].SliderValue.Value = param.EngineRunTime;
				EngineHoursAndDist.ParameterControls[2].SliderValue.Value = param.IdleRunTime;
				EngineHoursAndDist.ParameterControls[3].SliderValue.Value = param.IdlePTOTime;
				EngineHoursAndDist.ParameterControls[1].SliderValue.Value = param.Odometer;

				IAT.SliderValue.Value = param.IntakeAirTemp;
				AAT.SliderValue.Value = param.AmbientAirTemp;
				ECT.SliderValue.Value = param.EngineCoolantTemp;
				EOT.SliderValue.Value = param.EngineOilTemp;
			}

			// OnControlLoaded reads this checkbox to decide whether to start the auto-update
			// thread.
			EngineHoursAndDist.EnableAutoUpdateCheckbox.IsChecked = Properties.Settings.Default.AutoUpdateHoursDist;
		}

		private void InitLogo () {
			Logo.Source = new TransformedBitmap(new BitmapImage(new Uri("pack://application:,,,/images/GES Logo.png")),
				new ScaleTransform(.20f, .20f));
		}

		/// <summary>
		/// Dispatcher.Invoke runs the update on the UI thread and blocks the calling thread until
		/// it finishes. RPM and speed are set absolutely. Temperatures change relative to their
		/// current value: INCREASE_TEMP adds and any other action subtracts, so ECT at 90 with a
		/// value of 5 and a decrease goes to 85. A C0A8 frame follows every command, including
		/// parameters not matched here.
		/// </summary>
		private void UpdateParameterFromCommand (CommandUpdate command) {
			Dispatcher.Invoke(() => {
				int coefficient = 0;
				switch (command.parameter) {
					case Parameter.RPM:
						RPM.SliderValue.Value = command.value;
						break;
					case Parameter.SPEED:
						Speed.SliderValue.Value = command.value;
						break;
					case Parameter.COOLANT_TEMP:
						coefficient = command.action == DrivingAction.INCREASE_TEMP ? 1 : -1;
						ECT.SliderValue.Value = ECT.SliderValue.Value + (coefficient * command.value);
						break;
					case Parameter.INTAKE_AIR_TEMP:
						coefficient = command.action == DrivingAction.INCREASE_TEMP ? 1 : -1;
						IAT.SliderValue.Value = IAT.SliderValue.Value + (coefficient * command.value);
						break;
					case Parameter.AMBIENT_AIR_TEMP:
						coefficient = command.action == DrivingAction.INCREASE_TEMP ? 1 : -1;
						AAT.SliderValue.Value = AAT.SliderValue.Value + (coefficient * command.value);
						break;
					case Parameter.OIL_TEMP:
						coefficient = command.action == DrivingAction.INCREASE_TEMP ? 1 : -1;
						EOT.SliderValue.Value = EOT.SliderValue.Value + (coefficient * command.value);
						break;
				}
				SendDataFrameC0A8();
			});
		}

		/// <summary>
		/// Start callback of the driving thread. The start button now reads "Stop Script", and a
		/// click on it reaches the script-stopping branch of StartButton_Clicked.
		/// </summary>
		private void StartDrivingScript () {
			ResetBtn.IsEnabled = false;
			RandomBtn.IsEnabled = false;
			ToggleEnabledInputs(false);
			Context.RunScriptMenuItem.IsEnabled = false;
			StartBtn.Content = "Stop Script";
			StartBtn.FontSize = 24;
		}

		/// <summary>
		/// Finish callback of the driving thread. It re-enables all inputs, then
		/// UpdateAutoUpdateHours disables again the hour controls the running auto-update thread
		/// drives. The label returns to "Stop" because communications are still started.
		/// </summary>
		private void FinishDrivingScript () {
			ResetBtn.IsEnabled = true;
			RandomBtn.IsEnabled = true;
			ToggleEnabledInputs(true);
			if (updateHoursAndDist != null && updateHoursAndDist.IsRunning)
				UpdateAutoUpdateHours();

			Context.RunScriptMenuItem.IsEnabled = true;
			StartBtn.Content = "Stop";
			StartBtn.FontSize = 24;
		}

		/// <summary>
		/// Writes only when the SaveParams setting is true. An empty VIN is stored as the default
		/// VIN, RPM is kept as a float, and speed and the temperatures are truncated to int.
		/// </summary>
		public void SaveParameters () {
			if (Properties.Settings.Default.SaveParams) {
				Utils.SaveParameters(Protocols.OBDII,
					new OBD2Parameters() {
						VIN = VIN.Text.Equals("") ? Utils.DefaultVin : VIN.Text,
						Rpm = (float)RPM.SliderValue.Value,
						Speed = (int)Speed.SliderValue.Value,
						EngineRunTime = EngineHoursAndDist.ParameterControls[0].SliderValue.Value,
						IdleRunTime = EngineHoursAndDist.ParameterControls[2].SliderValue.Value,
						IdlePTOTime = EngineHoursAndDist.ParameterControls[3].SliderValue.Value,
						Odometer = EngineHoursAndDist.ParameterControls[1].SliderValue.Value,
						EngineCoolantTemp = (int)ECT.SliderValue.Value,
						IntakeAirTemp = (int)IAT.SliderValue.Value,
						AmbientAirTemp = (int)AAT.SliderValue.Value,
						EngineOilTemp = (int)EOT.SliderValue.Value
					});
			}
		}

		/// <summary>
		/// Needs ApplicationStarted. A script already running is stopped before its replacement is
		/// created and started.
		/// </summary>
		public void RunDriverScript (DrivingScript script) {
			if (ApplicationStarted) {
				if (drivingThread != null && drivingThread.IsRunning)
					drivingThread.StopThread();

				drivingThread = new ScriptedDrivingThread(script, Context);
				drivingThread.SetCallbacks(StartDrivingScript, FinishDrivingScript);
				drivingThread.StartThread();
			}
			else {
				MessageBox.Show("Please Start communications with the device before running the Script", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
		}

		/// <summary>
		/// Either thread may still be null if the control never loaded or no script has run, hence
		/// the separate checks.
		/// </summary>
		public void StopAllThreads () {
			if (updateHoursAndDist != null)
				updateHoursAndDist.StopThread();
			if (drivingThread != null)
				drivingThread.StopThread();
		}

		/// <summary>
		/// Marshals to the UI thread because it is called from the C0A5 success callback. After the
		/// first start, later starts only resend the VIN frame.
		/// </summary>
		public void OnApplicationStart () {
			Dispatcher.Invoke(() => {
				StartBtn.Content = "Stop";

				if (firstTimeLaunch) {
					SendDataFrameC0A0();
					SendDataFrameC0A8();
					firstTimeLaunch = false;
				}
			});
		}

		/// <summary>
		/// The click does one of three things. If not started, it validates the ECU and sends C0A5.
		/// If a script is running, it stops the script. Otherwise it stops locally by re-enabling
		/// inputs and clearing the started flag, with no frame sent.
		/// </summary>
		private void StartButton_Clicked (object sender, RoutedEventArgs e) {
			if (!ApplicationStarted) {
				byte address = 0;
				bool ecuParse = byte.TryParse(ECU.Text, out address);
				// TryParse rejects text that is not numeric, negative or above 255. The range
				// check then keeps only 1–8, so "9" parses but is refused.
				if (ecuParse && address < 0x09 && address > 0x00) {
					SendDataFrameC0A5();
					// IsSimRunning is set before the C0A5 frame has been acknowledged.
					// ApplicationStarted waits for the success callback.
					updateHoursAndDist.IsSimRunning = true;
					UpdateAutoUpdateHours();
					DisconnectBtn.IsEnabled = false;
					ECU.IsEnabled = false;
				}
				else {
					MessagePrompts.ShowRangeErrorMessage(1, 8);
				}
			}
			else if (drivingThread != null && drivingThread.IsRunning) {
				drivingThread.StopThread();
			}
			else {
				// IsSimRunning is cleared only while the auto-update thread is running.
				if (updateHoursAndDist.IsSimRunning && updateHoursAndDist.IsRunning)
					updateHoursAndDist.IsSimRunning = false;

				ResetBtn.IsEnabled = true;
				RandomBtn.IsEnabled = true;
				ToggleEnabledInputs(true);
				DisconnectBtn.IsEnabled = true;
				ECU.IsEnabled = true;

				ApplicationStarted = false;
				StartBtn.Content = "Start";
			}
		}

		/// <summary>
		/// The button stays disabled until the device acknowledges the A0AE command. On success the
		/// sliders return to their defaults and the auto-update lock is applied again. On failure
		/// the connection is torn down instead.
		/// </summary>
		private void ResetButton_Clicked (object sender, RoutedEventArgs e) {
			ResetBtn.IsEnabled = false;
			SimulatorSysCommands.SendDataFrameA0AE(failedCallback: FailedToSendData, successCallback: () => {
				ResetUI();
				ResetBtn.IsEnabled = true;
				UpdateAutoUpdateHours();
			});
		}

		/// <summary>
		/// Clears the stored simulator identity after closing the port. LoadConnectionControl then
		/// saves the parameters and swaps the view.
		/// </summary>
		private void DisconnectBtn_Clicked (object sender, RoutedEventArgs e) {
			StopAllThreads();
			ApplicationStarted = false;
			Context.CloseSerialPort();
			ApplicationData.SimSerialNo = "";
			ApplicationData.SimFirmwareVersion = "";
			LoadConnectionControl();
		}

		/// <summary>
		/// The dialog is modal. A chosen script runs only with an open port, and RunDriverScript
		/// additionally requires ApplicationStarted.
		/// </summary>
		private void ScriptButton_Clicked (object sender, RoutedEventArgs e) {
			RunScriptDialog runScript = new RunScriptDialog();
			runScript.Owner = Context;
			runScript.ShowDialog();
			if (runScript.isRunningScript()) {
				if (Context.SelectedPort != null && Context.SelectedPort.IsOpen) {
					RunDriverScript(runScript.getSelectedScript());
				}
				else if (Context.SelectedPort == null || !Context.SelectedPort.IsOpen) {
					MessageBox.Show("Please connect to the device before running the script", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				}
			}
		}

		/// <summary>
		/// Resends the VIN/ECU frame. Its success callback also sets ApplicationStarted, so this
		/// can start communications just as Start does.
		/// </summary>
		private void SaveVin_Clicked (object sender, RoutedEventArgs e) {
			SendDataFrameC0A5();
		}

		private void SendSpeedRpmTemp_Clicked (object sender, RoutedEventArgs e) {
			if (ApplicationStarted) {
				SendDataFrameC0A8();
				UpdateAutoUpdateHours();
			}
			else {
				MessagePrompts.ShowStartApplicationMessage();
			}
		}

		/// <summary>
		/// When the auto-update thread is running, its UpdateValues is called before the C0A0 frame
		/// is built.
		/// </summary>
		private void SendHours_Clicked (object sender, RoutedEventArgs e) {
			if (ApplicationStarted) {
				if (updateHoursAndDist != null && updateHoursAndDist.IsRunning)
					updateHoursAndDist.UpdateValues();
				SendDataFrameC0A0();
			}
			else {
				MessagePrompts.ShowStartApplicationMessage();
			}
		}

		private void ToggleTempSliders_Clicked (object sender, RoutedEventArgs e) {
			if (TempPanel.Visibility == Visibility.Visible) {
				TempPanel.Visibility = Visibility.Collapsed;
				HideTemp.Content = "Show";
			}
			else {
				TempPanel.Visibility = Visibility.Visible;
				HideTemp.Content = "Hide";
			}
		}

		/// <summary>
		/// Persists the checkbox state first. Turning it off stops the thread and re-enables inputs
		/// unless a script holds them. Turning it on restarts the thread and, once started, locks
		/// the hour controls that follow RPM and speed.
		/// </summary>
		private void ToggleAutoUpdateHours_Clicked (object sender, RoutedEventArgs e) {
			Properties.Settings.Default.AutoUpdateHoursDist = EngineHoursAndDist.EnableAutoUpdateCheckbox.IsChecked.Value;
			Properties.Settings.Default.Save();
			if (!Properties.Settings.Default.AutoUpdateHoursDist) {
				if (updateHoursAndDist != null && updateHoursAndDist.IsRunning)
					updateHoursAndDist.StopThread();
				if (drivingThread == null || !drivingThread.IsRunning)
					ToggleEnabledInputs(true);
			}
			else {
				RestartHoursDistUpdateThread();
				if (ApplicationStarted)
					UpdateAutoUpdateHours();
			}
		}

		/// <summary>
		/// Sends on mouse release rather than on ValueChanged, so dragging a slider does not queue
		/// a frame per step.
		/// </summary>
		private void SendSliderSpeedRpmTemp (object sender, MouseEventArgs e) {
			if (ApplicationStarted) {
				SendDataFrameC0A8();
				UpdateAutoUpdateHours();
			}
			else {
				MessagePrompts.ShowStartApplicationMessage();
			}
		}

		private void SendSliderHours (object sender, MouseEventArgs e) {
			if (ApplicationStarted) {
				SendDataFrameC0A0();
			}
			else {
				MessagePrompts.ShowStartApplicationMessage();
			}
		}

		private void AnimateSpeedGauge (object sender, RoutedPropertyChangedEventArgs<double> e) {
			Slider s = (Slider)sender;
			RotateGauge(s, SpeedGaugePointer);
		}

		private void AnimateRpmGauge (object sender, RoutedPropertyChangedEventArgs<double> e) {
			Slider s = (Slider)sender;
			RotateGauge(s, RpmGaugePointer);
		}

		private void RotateGauge (Slider slider, Image pointer) {
			// Maps the value's share of the maximum onto a 260-degree sweep centred on zero. Speed
			// 0 gives -130°, 127.5 gives 0° and 255 gives +130°.
			RotateTransform rotateValue = new RotateTransform(((slider.Value / slider.Maximum) * 260) - 130);
			rotateValue.CenterX = 0.5;
			rotateValue.CenterY = 0.5;
			pointer.RenderTransform = rotateValue;
		}

		/*
		Will check If the Controller for Engine Hours and Odometer should be enable or disabled
		*/
		private void UpdateAutoUpdateHours () {
			// Does nothing when auto-update is off or a script is running, leaving the controls as
			// they are. For example, RPM 800 at speed 0 enables odometer and disables idle hours.
			// RPM 800 at speed 60 does the reverse. RPM 0 enables all four.
			if (Properties.Settings.Default.AutoUpdateHoursDist) {
				if (drivingThread == null || !drivingThread.IsRunning) {
					//If RPM > 0 engine hours should be constantly updating, if SPEED > 0 odometer should also be constantly updating
					if (RPM.SliderValue.Value > 0) {
						EngineHoursAndDist.ParameterControls[1].EnableParameter(Speed.SliderValue.Value == 0);
						EngineHoursAndDist.ParameterControls[2].EnableParameter(Speed.SliderValue.Value > 0);
						EngineHoursAndDist.ParameterControls[0].EnableParameter(false);
						EngineHoursAndDist.ParameterControls[3].EnableParameter(false);
					}
					else {
						EngineHoursAndDist.ParameterControls[1].EnableParameter(true);
						EngineHoursAndDist.ParameterControls[2].EnableParameter(true);
						EngineHoursAndDist.ParameterControls[0].EnableParameter(true);
						EngineHoursAndDist.ParameterControls[3].EnableParameter(true);
					}
				}
			}
		}

		private void SendDataFrameC0A0 () {
			if (ApplicationStarted) {
				// All frames are 41 bytes prefilled with 0xFF. Bytes 0–1 hold the command and
				// bytes 2–4 stay 0xFF. GenerateCrc32 is passed 37, the count of bytes before the
				// last four.
				byte[] data = new byte[41];
				Utils.FillArray<byte>(ref data, 0xFF);
				double odometerDouble = EngineHoursAndDist.ParameterControls[1].SliderValue.Value;
				//Engine Hours
				byte[] engineHours = BitConverter.GetBytes((uint)(EngineHoursAndDist.ParameterControls[0].SliderValue.Value * 3600.0));
				byte[] engineHoursPTO = BitConverter.GetBytes((uint)(EngineHoursAndDist.ParameterControls[3].SliderValue.Value * 3600.0));
				byte[] idleEngineHours = BitConverter.GetBytes((uint)(EngineHoursAndDist.ParameterControls[2].SliderValue.Value * 3600.0));
				//Odometer
				byte[] odometer = BitConverter.GetBytes((uint)odometerDouble);
				// Takes only the tenths digit: 1234.56 km sends 1234 in bytes 17–20 and 5 in byte
				// 21.
				byte odometerDividend = (byte)((odometerDouble - (int)odometerDouble) * 10);

				data[0] = 0xC0;
				data[1] = 0xA0;
				//Engine Hours (Seconds)
				data[5] = engineHours[0];
				data[6] = engineHours[1];
				data[7] = engineHours[2];
				data[8] = engineHours[3];
				//Idle Engine Hours (Seconds)
				data[9] = idleEngineHours[0];
				data[10] = idleEngineHours[1];
				data[11] = idleEngineHours[2];
				data[12] = idleEngineHours[3];
				//Engine Hours PTO (Seconds)
				data[13] = engineHoursPTO[0];
				data[14] = engineHoursPTO[1];
				data[15] = engineHoursPTO[2];
				data[16] = engineHoursPTO[3];

				//Odometer (Kilometers)
				data[17] = odometer[0];
				data[18] = odometer[1];
				data[19] = odometer[2];
				data[20] = odometer[3];

				//Odometer Dividend (Kilometers)
				data[21] = odometerDividend;
				Utils.GenerateCrc32(ref data, 37);
				// The $-separated hex string is only written to the debug output.
				string unencoded = "$" + BitConverter.ToString(data).Replace("-", "$");
				System.Diagnostics.Debug.WriteLine(unencoded);
				SendDataHandler.AddRequest(data);
			}
			else {
				MessagePrompts.ShowStartApplicationMessage();
			}
		}

		private void SendDataFrameC0A8 () {
			if (ApplicationStarted) {
				byte[] data = new byte[41];
				Utils.FillArray<byte>(ref data, 0xFF);
				data[0] = 0xC0;
				data[1] = 0xA8;
				// Only the low byte of speed is sent, which is enough for the 0–255 slider range.
				data[5] = BitConverter.GetBytes((uint)Speed.SliderValue.Value)[0];
				byte[] rpm = BitConverter.GetBytes((uint)RPM.SliderValue.Value);
				// RPM goes high byte first, unlike the C0A0 fields. For example, 3000.75 sends
				// 0x0B, 0xB8, then fraction 75 in byte 8.
				data[6] = rpm[1];
				data[7] = rpm[0];
				byte fraction = (byte)((RPM.SliderValue.Value - (int)RPM.SliderValue.Value) * 100);
				data[8] = fraction;
				// Adds the absolute slider minimum, 40, so 90 °C is sent as 130, -40 as 0 and 215
				// as 255.
				data[9] = BitConverter.GetBytes((int)(ECT.SliderValue.Value + Math.Abs(ECT.SliderValue.Minimum)))[0];
				data[10] = BitConverter.GetBytes((int)(IAT.SliderValue.Value + Math.Abs(IAT.SliderValue.Minimum)))[0];
				data[11] = BitConverter.GetBytes((int)(AAT.SliderValue.Value + Math.Abs(AAT.SliderValue.Minimum)))[0];
				data[12] = BitConverter.GetBytes((int)(EOT.SliderValue.Value + Math.Abs(EOT.SliderValue.Minimum)))[0];
				Utils.GenerateCrc32(ref data, 37);
				string unencoded = "$" + BitConverter.ToString(data).Replace("-", "$");
				System.Diagnostics.Debug.WriteLine(unencoded);
				SendDataHandler.AddRequest(data);
			}
			else {
				MessagePrompts.ShowStartApplicationMessage();
			}
		}

		private void SendDataFrameC0A5 () {
			// A VIN that is not exactly 17 characters is refused with a message and nothing is
			// sent.
			if (VIN.Text.Length == 17) {
				try {
					// Empty, non-numeric or over-255 text throws here and lands in the catch
					// below, which shows the 1-8 range message. A parsed address outside 1-8
					// shows it too, since Save VIN reaches this without Start's check.
					byte newEcu = byte.Parse(ECU.Text);
					if (newEcu < 0x01 || newEcu > 0x08) {
						MessagePrompts.ShowRangeErrorMessage(1, 8);
						return;
					}
					byte[] data = new byte[41];
					Utils.FillArray<byte>(ref data, 0xFF);
					data[0] = 0xC0;
					data[1] = 0xA5;

					// Each VIN character is cast to a byte, filling bytes 5–21. The ECU address
					// follows in byte 22.
					for (int i = 0; i < VIN.Text.Length; i++) {
						data[i + 5] = (byte)VIN.Text[i];
					}
					data[22] = newEcu;

					Utils.GenerateCrc32(ref data, 37);
					// On success the started flag is set before OnApplicationStart, because the
					// C0A0 and C0A8 sends inside it check that flag. vin and ecuAddress are
					// updated only when one of them changed.
					SendDataHandler.AddRequest(data, successCallback: () => {
						ApplicationStarted = true;
						OnApplicationStart();
						if (!VIN.Text.Equals(vin) || newEcu != ecuAddress) {
							vin = VIN.Text;
							ecuAddress = newEcu;
							MessageBox.Show("To properly read the new VIN or ECU Address, you may need to restart your Receiver Device.", "", MessageBoxButton.OK, MessageBoxImage.Information);
						}
					}, failedCallback: () => {
						FailedToSendData();
					});
				}
				catch (Exception ioe) {
					MessagePrompts.ShowRangeErrorMessage(1, 8);
					System.Diagnostics.Debug.WriteLine(ioe.Message + "\n" + ioe.StackTrace);
				}
			}
			else {
				MessageBox.Show("The VIN must be 17 characters long!", "", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Stops the threads and shows the modal message first. Closing the port and loading the
		/// connection view run on the UI thread, and the started flag is cleared last.
		/// </summary>
		private void FailedToSendData () {
			StopAllThreads();
			MessageBox.Show("Unable to send data to Device. Please try reconnecting.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			Dispatcher.Invoke(() => {
				Context.CloseSerialPort();
				LoadConnectionControl();
			});
			ApplicationStarted = false;
		}

		/// <summary>
		/// Restores the slider defaults only. Nothing is sent from here.
		/// </summary>
		private void ResetUI () {
			Speed.ResetParameter();
			RPM.ResetParameter();
			ECT.ResetParameter();
			IAT.ResetParameter();
			AAT.ResetParameter();
			EOT.ResetParameter();
			foreach (var parameter in EngineHoursAndDist.ParameterControls) {
				parameter.ResetParameter();
			}
		}

		/// <summary>
		/// Enables or disables the slider, text and button of every parameter together.
		/// </summary>
		private void ToggleEnabledInputs (bool b) {
			Speed.EnableParameter(b);
			RPM.EnableParameter(b);
			ECT.EnableParameter(b);
			IAT.EnableParameter(b);
			AAT.EnableParameter(b);
			EOT.EnableParameter(b);
			foreach (var param in EngineHoursAndDist.ParameterControls)
				param.EnableParameter(b);
		}

		/// <summary>
		/// Requires InitAutoUpdateThread to have run, since StartThread is called on the field
		/// directly. A running thread is stopped before it is started again.
		/// </summary>
		private void RestartHoursDistUpdateThread () {
			if (Properties.Settings.Default.AutoUpdateHoursDist) {
				if (updateHoursAndDist != null && updateHoursAndDist.IsRunning)
					updateHoursAndDist.StopThread();
				updateHoursAndDist.StartThread();
			}
		}


		/// <summary>
		/// Saves the parameters before swapping views so the current values are stored. The new
		/// connection control receives the same main window as its Context.
		/// </summary>
		private void LoadConnectionControl () {
			ConnectionControl cc = new ConnectionControl();
			cc.Context = Context;
			SaveParameters();
			Context.Title = Utils.ApplicationName;
			Context.LoadControl(cc);
		}
	}
}
