/*
 * Edits driving scripts stored as JSON files in the Scripts folder under Utils.SaveDirectory. The
 * combo box lists the file names without ".json", and the first file is read straight into
 * selectedScript. Choosing another entry replaces selectedScript with that file's contents.
 * Commands are added or edited through the modal CreateCommand dialog. A right-click on a row
 * records its index in selectedCommand, which EditCommand and RemoveCommand use and then reset.
 * RefreshCommandList rebuilds every row from selectedScript.Commands after each change. Saving
 * serializes the whole script and closes the window.
 */
using EcuSimulator.EventSystem;
using EcuSimulator.EventSystem.EventModels;
using EcuSimulator.Utilities;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace EcuSimulator.DialogWindows
{
    public partial class EditScriptWindow : Window
    {
        /// <summary>
        /// The index of the row last right-clicked, or -1 when no row is chosen. The edit and
        /// remove handlers set it back to -1 after use.
        /// </summary>
        private int selectedCommand = -1;
        /// <summary>
        /// Starts as an empty script, so commands can be added and saved before any file exists.
        /// </summary>
        private DrivingScript selectedScript;

        public EditScriptWindow()
        {
            InitializeComponent();
            selectedScript = new DrivingScript();
            InitializeScriptList();
        }

        private void InitializeScriptList()
        {
            // Detached so that clearing the list and setting SelectedIndex to 0 do not run
            // ScriptSelectionChanged. The first file is read directly below instead.
            ScriptList.SelectionChanged -= ScriptSelectionChanged;
            ScriptList.Items.Clear();
            CommandList.Items.Clear();

            if (Directory.Exists(Utils.SaveDirectory + "Scripts/"))
            {
                // Only file names are kept. The Replace below removes ".json" wherever it appears
                // in a name.
                var scripts = Directory.EnumerateFiles(Utils.SaveDirectory + "Scripts/").Select(m => Path.GetFileName(m)).ToArray();

                if (scripts.Length > 0)
                {
                    foreach (var s in scripts)
                        ScriptList.Items.Add(s.Replace(".json", ""));

                    ScriptList.SelectedIndex = 0;

                    try
                    {
                        using (StreamReader reader = new StreamReader(Utils.SaveDirectory + "Scripts/" + scripts[0]))
                        {
                            string json = reader.ReadToEnd();
                            selectedScript = JsonConvert.DeserializeObject<DrivingScript>(json);

                            // Each call rebuilds the whole list, so a pass per command ends with
                            // the same rows as a single call. With no commands the list stays
                            // empty from the Clear above.
                            foreach (Command cmd in selectedScript.Commands)
                            {
                                RefreshCommandList();
                            }
                        }
                    }catch(Exception s)
                    {
                        // A file that cannot be read or parsed is logged and leaves an empty
                        // script with nothing selected, so it is not edited under that name. The
                        // script names stay listed.
                        System.Diagnostics.Debug.WriteLine(s.Message + "\n" + s.StackTrace);
                        selectedScript = new DrivingScript();
                        ScriptList.SelectedIndex = -1;
                        RefreshCommandList();
                    }
                }
            }

            // Attached again only after the list and the first script are in place.
            ScriptList.SelectionChanged += ScriptSelectionChanged;
        }

        private void WindowClosed(object sender, EventArgs e)
        {
            Owner = null;
        }

        private void AddCommand_Clicked(object sender, RoutedEventArgs e)
        {
            CreateCommand createCommand = new CreateCommand();
            createCommand.Owner = Window.GetWindow(this);
            createCommand.ShowDialog();

            // Command stays null when the dialog produced none, and the script is then left
            // unchanged.
            if (createCommand.Command != null)
            {
                selectedScript.Commands.Add(createCommand.Command);
                RefreshCommandList();
            }
        }

        private void SaveScript_Clicked(object sender, RoutedEventArgs e)
        {
            // Nothing is selected when no script file exists yet.
            string name = ScriptList.SelectedIndex >= 0 ? ScriptList.Items[ScriptList.SelectedIndex].ToString() : selectedScript.ScriptName;

            // A script with no commands is not written, and the window stays open.
            if (selectedScript.Commands.Count > 0)
            {
                try
                {
                    string script = JsonConvert.SerializeObject(selectedScript);
                    Directory.CreateDirectory(Utils.SaveDirectory + "Scripts/");
                    // The path comes from selectedScript.ScriptName plus ".json", and
                    // File.WriteAllText overwrites a file of that name. Close runs only after a
                    // successful write; on an exception the message is shown and the window stays
                    // open.
                    File.WriteAllText(Utils.SaveDirectory + "Scripts/" + selectedScript.ScriptName + ".json", script);
                    Close();
                }
                catch (Exception error)
                {
                    MessageBox.Show(error.Message + "\n" + error.StackTrace);
                }
            }
            else
            {
                MessageBox.Show("You have not added any commands to this script. Please enter atleast one command to save the script.");
            }
        }

        private void EditCommand(object sender, RoutedEventArgs e)
        {
            if (selectedCommand >= 0)
            {
                CreateCommand createCommand = new CreateCommand();
                // The combo index is the enum's integer value, so the ActionList items must follow
                // DrivingAction's order.
                createCommand.ActionList.SelectedIndex = (int)selectedScript.Commands[selectedCommand].Action;

                double time = selectedScript.Commands[selectedCommand].TimeInState;
                // TimeInState holds minutes, with the fraction as part of a minute. For example,
                // 125.5 gives 2 hours, 125.5 % 60 = 5.5 truncated to 5 minutes, and round(0.5 ×
                // 60) = 30 seconds.
                int cmdHrs = (int)(time / 60.0);
                int cmdMins = (int)(time % 60.0);
                int cmdSecs = (int)Math.Round(((time % 1) * 60));

                // Only temperature actions select a parameter. The index is the offset from
                // INTERCOOLER_TEMP, so the list must follow the enum order from that member.
                if (selectedScript.Commands[selectedCommand].Action == DrivingAction.DECREASE_TEMP || selectedScript.Commands[selectedCommand].Action == DrivingAction.INCREASE_TEMP)
                    createCommand.ParameterList.SelectedIndex = selectedScript.Commands[selectedCommand].Parameter - Parameter.INTERCOOLER_TEMP;

                createCommand.ValueInput.Text = selectedScript.Commands[selectedCommand].ParamValue.ToString();
                createCommand.HoursText.Text = cmdHrs.ToString();
                createCommand.MinutesText.Text = cmdMins.ToString();
                createCommand.SecondsText.Text = cmdSecs.ToString();

                // A RandomInterval of -1 marks a command without a varying value, so the interval
                // and offset fields are left at their defaults.
                if (selectedScript.Commands[selectedCommand].RandomInterval != -1)
                {
                    createCommand.VaryingParamEnabled.IsChecked = true;
                    createCommand.IntervalRange.Value = selectedScript.Commands[selectedCommand].RandomInterval;
                    createCommand.ValueOffsetText.Text = selectedScript.Commands[selectedCommand].RandomRange.ToString();
                }
                else
                {
                    createCommand.VaryingParamEnabled.IsChecked = false;
                }

                createCommand.ShowDialog();

                if (createCommand.Command != null)
                    selectedScript.Commands[selectedCommand] = createCommand.Command;

                RefreshCommandList();
            }

            // The index is reset in every case, so a later menu click does not act on a stale row.
            selectedCommand = -1;
        }

        private void RemoveCommand(object sender, RoutedEventArgs e)
        {
            // The upper bound check guards against an index that points past the end after the
            // list has shrunk.
            if (selectedCommand >= 0 && selectedCommand < selectedScript.Commands.Count)
            {
                selectedScript.Commands.RemoveAt(selectedCommand);
                RefreshCommandList();
            }

            selectedCommand = -1;
        }

        private void OpenContextMenu(object sender, RoutedEventArgs e)
        {
            // Rows are the ListBoxItems built in RefreshCommandList, so IndexOf matches the
            // command's position. A row not found gives -1, and no menu is set.
            selectedCommand = CommandList.Items.IndexOf((ListBoxItem)sender);
            if (selectedCommand >= 0)
                ContextMenu = (System.Windows.Controls.ContextMenu)Resources["CommandContextMenu"];
        }

        private void ScriptSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox scriptList = (ComboBox)sender;

            try
            {
                // The file is found by the selected entry's text plus ".json", the reverse of the
                // name trimming in InitializeScriptList.
                using (StreamReader reader = new StreamReader(Utils.SaveDirectory + "Scripts/" + scriptList.Items[scriptList.SelectedIndex].ToString() + ".json"))
                {
                    string json = reader.ReadToEnd();
                    selectedScript = JsonConvert.DeserializeObject<DrivingScript>(json);

                    CommandList.Items.Clear();
                    CommandList.InvalidateArrange();
                    CommandList.UpdateLayout();
                    foreach (Command cmd in selectedScript.Commands)
                    {
                        RefreshCommandList();
                    }
                }
            }
            catch (Exception s)
            {
                // A file that cannot be read or parsed leaves an empty script, so the commands of
                // the script shown before are not edited under this name.
                System.Diagnostics.Debug.WriteLine(s.Message + "\n" + s.StackTrace);
                selectedScript = new DrivingScript();
                RefreshCommandList();
                MessagePrompts.ShowGenericErrorMessage("The script could not be read.\n" + s.Message);
            }
        }

        private void RefreshCommandList()
        {
            CommandList.Items.Clear();

            foreach (var command in selectedScript.Commands)
            {
                ListBoxItem row = new ListBoxItem();
                Grid grid = new Grid();
                row.Content = grid;

                CommandList.Items.Add(row);
                grid.HorizontalAlignment = HorizontalAlignment.Stretch;

                for (int i = 0; i < 4; ++i)
                {
                    ColumnDefinition column = new ColumnDefinition();
                    // Four fixed columns of 102 pixels, 408 in all, for action, parameter, value
                    // and time.
                    column.Width = new GridLength(100 + 2, GridUnitType.Pixel);
                    grid.ColumnDefinitions.Add(column);
                }

                TextBlock item = new TextBlock();
                item.TextWrapping = TextWrapping.Wrap;
                item.VerticalAlignment = VerticalAlignment.Center;
                item.TextAlignment = TextAlignment.Center;
                item.Padding = new Thickness(0, 5, 0, 5);
                item.Text = command.Action.GetName();
                grid.Children.Add(item);
                Grid.SetColumn(item, 0);

                item = new TextBlock();
                item.TextWrapping = TextWrapping.Wrap;
                item.VerticalAlignment = VerticalAlignment.Center;
                item.TextAlignment = TextAlignment.Center;
                item.Text = command.Parameter.GetName();
                grid.Children.Add(item);
                Grid.SetColumn(item, 1);

                Label lbl = new Label();
                lbl.VerticalAlignment = VerticalAlignment.Center;
                lbl.HorizontalContentAlignment = HorizontalAlignment.Center;
                // A null ParamValue shows as an empty cell.
                lbl.Content = command.ParamValue == null ? "" : command.ParamValue.ToString();
                grid.Children.Add(lbl);
                Grid.SetColumn(lbl, 2);

                lbl = new Label();
                lbl.VerticalAlignment = VerticalAlignment.Center;
                lbl.HorizontalContentAlignment = HorizontalAlignment.Center;
                int hrs = (int)(command.TimeInState / 60.0);
                // Each part is padded to two digits, so 5 shows as "05". Hours of 100 or more show
                // all their digits.
                string hr = hrs < 10 ? "0" + hrs.ToString() : hrs.ToString();

                int min = (int)(command.TimeInState % 60.0);
                string mins = min < 10 ? "0" + min.ToString() : min.ToString();

                // Math.Round rounds the seconds part to the nearest whole second, with midpoints
                // going to the even value. For example, 0.25 minutes gives 15.
                int sec = (int)Math.Round((command.TimeInState % 1) * 60);
                string secs = sec < 10 ? "0" + sec.ToString() : sec.ToString();

                lbl.Content = hr + ":" + mins + ":" + secs;
                grid.Children.Add(lbl);
                Grid.SetColumn(lbl, 3);

                // Each new row gets its own right-click handler, which is how OpenContextMenu
                // learns the row's index.
                row.PreviewMouseRightButtonUp += OpenContextMenu;
            }

            CommandList.InvalidateArrange();
            CommandList.UpdateLayout();
        }
    }
}
