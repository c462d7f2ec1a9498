/*
 * Builds a DrivingScript from commands created in CreateCommand dialogs and saves it as JSON under
 * the save directory. The commands live in newScript, and the ListBox is rebuilt from them after
 * each change. Right-clicking an item records its index in selectedCommand and attaches the
 * context menu; the edit and remove handlers act on that index and then reset it to -1.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EcuSimulator.Controls;
using EcuSimulator.Utilities;
using Newtonsoft.Json;
using System.IO;

namespace EcuSimulator
{
    public partial class CreateScriptWindow : Window
    {
        DrivingScript newScript;
        /// <summary>
        /// -1 means no item is targeted; any other value is an index into newScript.Commands, which
        /// matches the CommandList index because the list is rebuilt in the same order.
        /// </summary>
        int selectedCommand = -1;

        public CreateScriptWindow()
        {
            InitializeComponent();
            newScript = new DrivingScript();
        }

        private void WindowClosed(object sender, EventArgs e)
        {
            this.Owner = null;
        }

        private void AddCommand_Clicked(object sender, RoutedEventArgs e)
        {
            CreateCommand createCommand = new CreateCommand();
            createCommand.Owner = Window.GetWindow(this);
            // ShowDialog blocks until the dialog closes; a null Command means it was closed
            // without saving.
            createCommand.ShowDialog();

            if (createCommand.Command != null)
            {
                newScript.Commands.Add(createCommand.Command);
                RefreshCommandList();
            }
        }

        private void SaveScript_Clicked(object sender, RoutedEventArgs e)
        {
            if(ScriptName.Text.Length > 0)
            {
                if(newScript.Commands.Count > 0)
                {
                    try
                    {
                        newScript.ScriptName = ScriptName.Text.ToString();
                        string json = JsonConvert.SerializeObject(newScript);
                        // CreateDirectory does nothing if the folder already exists, and
                        // WriteAllText replaces any script file already saved under the same name.
                        Directory.CreateDirectory(Utils.SaveDirectory + "Scripts/");
                        File.WriteAllText(Utils.SaveDirectory + "Scripts/" + newScript.ScriptName + ".json", json);
                        Close();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message + "\n" + ex.StackTrace);
                        return;
                    }
                }
                else
                    MessageBox.Show("You have not added any commands to this script. Please enter atleast one command to save the script.");
            }
            else
                MessageBox.Show("Please Specify a name for this Script");
        }

        private void EditCommand(object sender, RoutedEventArgs e)
        {
            if (selectedCommand >= 0)
            {
                CreateCommand editCommandWindow = new CreateCommand();
                // The action is set first because its selection handler refills ParameterList; the
                // parameter index is set afterwards so it lands in the refilled list.
                editCommandWindow.ActionList.SelectedIndex = (int)newScript.Commands[selectedCommand].Action;

                double time = newScript.Commands[selectedCommand].TimeInState;
                // Reverses the minutes encoding: 90.5 gives 1 hour, 90.5 % 60 = 30.5 truncated to
                // 30 minutes, and 0.5 * 60 = 30 seconds.
                int numHours = (int)(time / 60);
                int numMinutes = (int)(time % 60);
                int numSeconds = (int)Math.Round(((time % 1) * 60.0));

                if (newScript.Commands[selectedCommand].Action == DrivingAction.DECREASE_TEMP || newScript.Commands[selectedCommand].Action == DrivingAction.INCREASE_TEMP)
                    editCommandWindow.ParameterList.SelectedIndex = newScript.Commands[selectedCommand].Parameter - Parameter.INTERCOOLER_TEMP;

                editCommandWindow.ValueInput.Text = newScript.Commands[selectedCommand].ParamValue.ToString();
                editCommandWindow.HoursText.Text = numHours.ToString();
                editCommandWindow.MinutesText.Text = numMinutes.ToString();
                editCommandWindow.SecondsText.Text = numSeconds.ToString();
                editCommandWindow.IntervalRange.Value = newScript.Commands[selectedCommand].RandomInterval;
                editCommandWindow.ValueOffsetText.Text = newScript.Commands[selectedCommand].RandomRange.ToString();
                editCommandWindow.VaryingParamEnabled.IsChecked = newScript.Commands[selectedCommand].RandomInterval != -1;

                editCommandWindow.ShowDialog();

                // A cancelled edit leaves the stored command unchanged.
                if (editCommandWindow.Command != null)
                    newScript.Commands[selectedCommand] = editCommandWindow.Command;

                RefreshCommandList();
            }
            selectedCommand = -1;
        }

        private void RemoveCommand(object sender, RoutedEventArgs e)
        {            
            // The upper bound keeps an index left over from before the list shrank from reaching
            // RemoveAt.
            if(selectedCommand >= 0 && selectedCommand < newScript.Commands.Count)
            {
                newScript.Commands.RemoveAt(selectedCommand);
                RefreshCommandList();
            }
            selectedCommand = -1;
        }

        private void OpenContextMenu(object sender, RoutedEventArgs e)
        {
            // sender is the ListBoxItem the handler was attached to in RefreshCommandList, so its
            // position in Items is the command's index.
            selectedCommand = CommandList.Items.IndexOf(sender);
            if (selectedCommand >= 0)
                ContextMenu = (ContextMenu)this.Resources["CommandContextMenu"];
        }

        private void RefreshCommandList()
        {
            CommandList.Items.Clear();
            foreach (Command command in newScript.Commands)
            {
                double time = command.TimeInState;
                int numHours = (int)(time / 60);
                // Each part is padded to two digits, so 90.5 minutes shows as "01:30:30".
                string hours = numHours < 10 ? "0" + numHours.ToString() : numHours.ToString();

                int numMinutes = (int)(time % 60);
                string minutes = numMinutes < 10 ? "0" + numMinutes.ToString() : numMinutes.ToString();

                int numSeconds = (int)Math.Round(((time % 1) * 60.0));
                string seconds = numSeconds < 10 ? "0" + numSeconds.ToString() : numSeconds.ToString();

                ScriptListControl scriptControl = new ScriptListControl(command.Action.GetName(),
                                                                        command.Parameter.GetName(),
                                                                        command.ParamValue.ToString(),
                                                                        hours + ":" + minutes + ":" + seconds);
                scriptControl.HorizontalAlignment = HorizontalAlignment.Stretch;

                ListBoxItem item = new ListBoxItem();
                item.Content = scriptControl;
                CommandList.Items.Add(item);
                // The right-click handler goes on each new item so OpenContextMenu can find that
                // item by reference in CommandList.Items.
                item.PreviewMouseRightButtonUp += OpenContextMenu;
            } 
            // Forces a layout pass at once so the rebuilt items are measured and arranged without
            // waiting for the next one.
            CommandList.InvalidateArrange();
            CommandList.UpdateLayout();
        }
    }
}
