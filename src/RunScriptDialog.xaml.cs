using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EcuSimulator.Controls;
using EcuSimulator.Utilities;
using Newtonsoft.Json;

namespace EcuSimulator
{
    /// <summary>
    /// Lists the saved driving scripts and returns the one the user chose to run.
    /// </summary>
    public partial class RunScriptDialog : Window
    {
        private bool runningScript = false;

        public RunScriptDialog()
        {
            InitializeComponent();
            if (Directory.Exists(Utils.SaveDirectory + "Scripts/"))
            {
                foreach (var file in Directory.EnumerateFiles(Utils.SaveDirectory + "Scripts/").Select(m => Path.GetFileName(m)))
                    ScriptList.Items.Add(file.Replace(".json", ""));
            }
            if (ScriptList.Items.Count > 0) ScriptList.SelectedIndex = 0;
        }

        /// <summary>
        /// True only when the user pressed Run with a script selected.
        /// </summary>
        public bool isRunningScript()
        {
            return runningScript;
        }

        /// <summary>
        /// Reads the selected script from its file, or returns null when there is none.
        /// </summary>
        public DrivingScript getSelectedScript()
        {
            if (ScriptList.SelectedItem == null) return null;
            string path = Utils.SaveDirectory + "Scripts/" + ScriptList.SelectedItem.ToString() + ".json";
            try
            {
                return File.Exists(path) ? JsonConvert.DeserializeObject<DrivingScript>(File.ReadAllText(path)) : null;
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.Message + "\n" + e.StackTrace);
                return null;
            }
        }

        private void ScriptSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CommandList.Items.Clear();
            DrivingScript script = getSelectedScript();
            RunButton.IsEnabled = script != null;
            if (script == null) return;
            foreach (Command command in script.Commands)
            {
                // TimeInState is in minutes, shown as hh:mm:ss rounded to the second as ScriptedDrivingThread runs it.
                TimeSpan time = TimeSpan.FromSeconds(Math.Round(command.TimeInState * 60));
                CommandList.Items.Add(new RunScriptListControl(command.Action.GetName(), command.Parameter.GetName(), command.ParamValue.ToString(),
                    string.Format("{0:00}:{1:00}:{2:00}", (int)time.TotalHours, time.Minutes, time.Seconds)));
            }
        }

        private void RunButton_Clicked(object sender, RoutedEventArgs e)
        {
            runningScript = true;
            Close();
        }
    }
}
