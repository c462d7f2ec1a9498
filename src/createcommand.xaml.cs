/*
 * Modal editor that turns the user's choice of driving action, parameter, value, duration and
 * optional random variation into a Command. The action list is filled from DrivingAction's names,
 * and its selection decides which parameter and inputs are offered. A valid create keeps the new
 * Command by setting savingCommand before Close; any other close sets Command to null, which is
 * how the opener tells a cancel from a save. TimeInState is stored in minutes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EcuSimulator.Utilities;

namespace EcuSimulator
{
    public partial class CreateCommand : Window
    {
        public Command Command = new Command();
        /// <summary>
        /// The order of these names must match the Parameter members that start at
        /// INTERCOOLER_TEMP, since CreateCommand_Clicked adds the list index to that member.
        /// </summary>
        public static string[] ParameterNames = new string[] { "Engine Intercooler", "Engine Coolant", "Engine Oil", "Engine Fuel", "Engine ECU", "Intake Air", "Ambient Air" };
        private bool savingCommand = false;

        public CreateCommand ()
        {
            InitializeComponent();
            InitActionList();
        }

        private void InitActionList ()
        {
            // Casting ActionList.SelectedIndex back to DrivingAction elsewhere assumes the enum
            // values run 0, 1, 2... in the order these names are returned.
            string[] actions = System.Enum.GetNames(typeof(DrivingAction));
            foreach(string action in actions)
            {
                ActionList.Items.Add(action);
            }
            ActionList.SelectedIndex = 0;
        }

        /// <summary>
        /// Brings the visibility of the varying settings in line with the checkbox, which
        /// CreateScriptWindow.EditCommand sets before the window is shown.
        /// </summary>
        private void OnWindowRendered (object sender, EventArgs e)
        {
            if(VaryingParamEnabled.IsChecked == true)
            {
                VaryingSettings.Visibility = Visibility.Visible;
            }
            else
            {
                VaryingSettings.Visibility = Visibility.Collapsed;
            }
        }

        private void Window_Closed (object sender, EventArgs e)
        {
            // Command starts as a new instance, so without this a window closed without saving
            // would hand back a default command.
            if(!savingCommand)
                this.Command = null;
        }

        private void ActonsListSelection_Changed (object sender, SelectionChangedEventArgs e)
        {
            // The parameter list is rebuilt for every action: RPM and speed actions offer one
            // fixed entry, while the temperature actions enable the list and fill it with all
            // ParameterNames.
            ParameterList.Items.Clear();
            switch((DrivingAction)ActionList.SelectedIndex)
            {
                case DrivingAction.ENGINE_ON:
                    ValueInput.IsEnabled = true;
                    ParameterList.IsEnabled = false;
                    ParameterList.Items.Add("RPM");
                    ParameterList.SelectedIndex = 0;
                    if (VaryingParamEnabled.IsChecked == true)
                    {
                        VaryingSettings.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        VaryingSettings.Visibility = Visibility.Collapsed;
                    }
                    VaryingParamEnabled.IsEnabled = true;
                    break;
                // Engine-off and stop-driving fix the value at 0 and allow no random variation, so
                // the input and checkbox are disabled and the checkbox is cleared.
                case DrivingAction.ENGINE_OFF:
                    ValueInput.IsEnabled = false;
                    ParameterList.IsEnabled = false;
                    ParameterList.Items.Add("RPM");
                    ParameterList.SelectedIndex = 0;
                    ValueInput.Text = "0";
                    VaryingSettings.Visibility = Visibility.Collapsed;
                    VaryingParamEnabled.IsChecked = false;
                    VaryingParamEnabled.IsEnabled = false;
                    break;
                case DrivingAction.START_DRIVING:
                    ValueInput.IsEnabled = true;
                    ParameterList.IsEnabled = false;
                    ParameterList.Items.Add("Speed");
                    ParameterList.SelectedIndex = 0;
                    if (VaryingParamEnabled.IsChecked == true)
                    {
                        VaryingSettings.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        VaryingSettings.Visibility = Visibility.Collapsed;
                    }
                    VaryingParamEnabled.IsEnabled = true;
                    break;
                case DrivingAction.STOP_DRIVING:
                    ValueInput.IsEnabled = false;
                    ParameterList.IsEnabled = false;
                    ParameterList.Items.Add("Speed");
                    ParameterList.SelectedIndex = 0;
                    ValueInput.Text = "0";
                    VaryingSettings.Visibility = Visibility.Collapsed;
                    VaryingParamEnabled.IsChecked = false;
                    VaryingParamEnabled.IsEnabled = false;
                    break;
                case DrivingAction.INCREASE_TEMP:
                case DrivingAction.DECREASE_TEMP:
                    ParameterList.IsEnabled = true;
                    ValueInput.IsEnabled = true;
                    VaryingSettings.Visibility = Visibility.Collapsed;
                    VaryingParamEnabled.IsChecked = false;
                    VaryingParamEnabled.IsEnabled = false;

                    InitParameterList();
                    break;
            }
        }

        private void InitParameterList()
        {
            foreach (string paramName in CreateCommand.ParameterNames)
                ParameterList.Items.Add(paramName);

            ParameterList.SelectedIndex = 0;
        }

        private void CreateCommand_Clicked (object sender, RoutedEventArgs e)
        {
            double value = 0;
            int hours = 0, minutes = 0, seconds = 0;
            // All four fields must parse, and an empty box fails TryParse, so each one needs a
            // number even when it is zero.
            if (!Double.TryParse(ValueInput.Text, out value) || !int.TryParse(HoursText.Text, out hours) || !int.TryParse(MinutesText.Text, out minutes) || !int.TryParse(SecondsText.Text, out seconds))
            {
                MessageBox.Show("Please enter a valid Number");
            }
            else
            {
                Parameter param = Parameter.RPM;
                switch ((DrivingAction)ActionList.SelectedIndex)
                {
                    case DrivingAction.ENGINE_ON:
                    case DrivingAction.ENGINE_OFF:
                        param = Parameter.RPM;
                        break;
                    case DrivingAction.START_DRIVING:
                    case DrivingAction.STOP_DRIVING:
                        param = Parameter.SPEED;
                        break;
                    case DrivingAction.INCREASE_TEMP:
                    case DrivingAction.DECREASE_TEMP:
                        // Example: with "Engine Oil" selected the index is 2, giving
                        // INTERCOOLER_TEMP + 2, the third temperature member.
                        param = (Parameter)ParameterList.SelectedIndex + (int)Parameter.INTERCOOLER_TEMP;
                        break;
                    default:
                        param = Parameter.RPM;
                        break;
                }

                // A duration is rejected only when every part is zero or less, so 0 h 0 min 1 s is
                // the shortest one accepted.
                if (hours <= 0 && minutes <= 0 && seconds <= 0)
                {
                    EcuSimulator.Utilities.MessagePrompts.ShowGenericErrorMessage("The action must take at least 1 second or more.", "");
                    return;
                }

                // TimeInState is in minutes: 1 h 30 min 30 s gives 1 * 60 + 30 + 30 / 60.0 = 90.5.
                Command = new Command()
                {
                    Action = (DrivingAction) ActionList.SelectedIndex,
                    Parameter = param,
                    ParamValue = value,
                    TimeInState = hours * 60 + minutes + seconds / 60.0f
                };

                if (VaryingParamEnabled.IsChecked == true)
                {
                    Command.RandomInterval = (int)IntervalRange.Value;

                    // RandomRange is parsed straight into the new Command; if parsing fails,
                    // savingCommand stays false and the window stays open, so closing it later
                    // still discards the command.
                    if (Int32.TryParse(ValueOffsetText.Text, out Command.RandomRange))
                    {
                        savingCommand = true;
                        Close();
                    }
                    else
                    {
                        EcuSimulator.Utilities.MessagePrompts.ShowGenericErrorMessage("Please enter a valid value for the Random Value Range.", "");
                    }
                }
                else
                {
                    // A value of -1 in both fields marks a command without random variation;
                    // EditCommand reads RandomInterval != -1 back as the checkbox state.
                    Command.RandomInterval = -1;
                    Command.RandomRange = -1;
                    savingCommand = true;
                    Close();
                }
            }
        }

        private void Numeric_PreviewTextInput (object sender, TextCompositionEventArgs e)
        {
            // Marks the input as handled, which drops the typed text, when it does not match
            // Utils.NumberInput.
            e.Handled = !Utils.NumberInput.IsMatch(e.Text);
        }

        private void VaryingParamEnabled_Click (object sender, RoutedEventArgs e)
        {
            if(VaryingParamEnabled.IsChecked == true)
            {
                // The window grows to make room for the varying settings and shrinks back when
                // they are hidden.
                Height = 300;
                VaryingSettings.Visibility = Visibility.Visible;
            }
            else
            {
                Height = 245;
                VaryingSettings.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Plain data for one script step, serialized to JSON with the rest of a DrivingScript;
    /// ParamValue is the value for the chosen Parameter and TimeInState is the duration in minutes.
    /// </summary>
    public class Command
    {
        public DrivingAction Action = DrivingAction.ENGINE_ON;
        public Parameter Parameter = Parameter.RPM;
        public double ParamValue = 0;
        public double TimeInState = 0.0;
        public int RandomInterval = -1;
        public int RandomRange = 0;

        public override string ToString() { return Action.ToString() + " | " + Parameter.ToString() + " | " + ParamValue.ToString() + " | " + TimeInState.ToString(); }
    }
}
