/*
 * Shows the live progress of a driving script, one row per command, and can export a CSV report.
 * GetInstance holds a single window and closes any loaded previous one. SetScript must be called
 * before the window renders, because rendering builds the rows from script.Commands and then runs
 * the loaded callback. While open, the window handles script events: NEXT_STATE moves the
 * indicator to the next row, COMPLETED records the completion time, and update events set the
 * current row's bar.
 */
using EcuSimulator.Controls;
using EcuSimulator.EventSystem;
using EcuSimulator.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace EcuSimulator.DialogWindows
{
    /// <summary>
    /// Interaction logic for ScriptProgress.xaml
    /// </summary>
    public partial class ScriptProgress : Window
    {
        /// <summary>
        /// The last window created by GetInstance.
        /// </summary>
        static ScriptProgress MainDialog;

        public static ScriptProgress GetInstance() 
        {
            // Closes a previous window that is still loaded, so at most one loaded window is held
            // here.
            if (MainDialog?.IsLoaded == true)
                MainDialog.Close();
            MainDialog = new ScriptProgress();
            return MainDialog;
        }

        public delegate void ProgressWindowLoaded();

        /// <summary>
        /// Handles the global script object.
        /// </summary>
        private DrivingScript script = null;

        /// <summary>
        /// Handles action progress controls.
        /// </summary>
        private List<ActionProgressControl> actionList = new List<ActionProgressControl>();

        /// <summary>
        /// Index for driving script.
        /// </summary>
        private int index = -1;

        /// <summary>
        /// Completion time for the driving script.
        /// </summary>
        private DateTime completionTime;

        /// <summary>
        /// Callback function when the Progress Window is loaded.
        /// </summary>
        private ProgressWindowLoaded callback = null;

        public ScriptProgress()
        {
            InitializeComponent();

            // Do not show the ExportCsv button if the feature is disabled.
            if (FeaturesManager.GetStatus(FeatureType.EXPORT_SCRIPT_CSV))
                ExportCsv.Visibility = Visibility.Visible;
            else
                ExportCsv.Visibility = Visibility.Hidden;

            // Events can arrive as soon as this runs, before any rows exist. UpdateCurrentAction
            // indexes actionList, so updates are valid only after the first NEXT_STATE.
            EventSystem<ScriptProgressEvent>.SubscribeEvent(NextScriptEvent);
            EventSystem<ScriptProgressUpdateEvent>.SubscribeEvent(UpdateCurrentAction);
        }

        /// <summary>
        /// Sets the call back for this window based on instance.
        /// </summary>
        /// <param name="callback"></param>
        public void SetLoadedCallback(ProgressWindowLoaded callback)
        {
            this.callback = callback;
        }

        /// <summary>
        /// Actions when the window is created.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnWindowRendered(Object sender, EventArgs e)
        {
            // The rows are built before the callback runs, so they exist by the time it does.
            InitScriptList();
            if (callback != null)
                callback();
        }

        /// <summary>
        /// Actions when the window is closed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnWindowClosed(object sender, EventArgs e)
        {
            EventSystem<ScriptProgressEvent>.UnsubscribeEvent(NextScriptEvent);
            EventSystem<ScriptProgressUpdateEvent>.UnsubscribeEvent(UpdateCurrentAction);
        }

        /// <summary>
        /// Sets the object's title.
        /// </summary>
        /// <param name="scriptName"></param>
        public void SetTitle(string scriptName)
        {
            this.Title = "Script Progress: " + scriptName;
        }

        /// <summary>
        /// Initialize the action progress list.
        /// </summary>
        public void SetScript(DrivingScript script)
        {
            this.script = script;
        }
        
        /// <summary>
        /// Set the ActionState List for the ListBox.
        /// </summary>
        private void InitScriptList()
        {
            if (script.Commands.Count > 0)
            {
                foreach (Command command in script.Commands)
                {
                    Frame actionFrame = new Frame();
                    ActionProgressControl actionProgressControl = new ActionProgressControl();
                    actionProgressControl.SetActionValues(command.Action.GetName(), command.Parameter.GetName(), command.ParamValue);
                    actionProgressControl.ActionProgress.Minimum = 0;
                    // The bar's maximum is sixty times TimeInState, so a TimeInState of 2 gives
                    // 120.
                    actionProgressControl.ActionProgress.Maximum = command.TimeInState * 60;
                    actionProgressControl.ActionProgress.Value = 0;
                    actionList.Add(actionProgressControl);
                    // Each control is hosted in a Frame in the list. actionList keeps the controls
                    // in command order, so actionList[i] matches script.Commands[i].
                    actionFrame.Navigate(actionProgressControl);
                    CommandList.Items.Add(actionFrame);
                }
            }
        }

        /// <summary>
        /// This methods defines what the event system does when it encounters a Start Event call.
        /// </summary>
        /// <param name="_event">The script event.</param>
        public void NextScriptEvent(ScriptEvent _event)
        {
            // Event values other than these two are ignored.
            switch (_event)
            {
                case ScriptEvent.NEXT_STATE:
                    NextAction();
                    break;
                case ScriptEvent.COMPLETED:
                    ScriptCompleted();
                    break;
            }
        }

        /// <summary>
        /// Update ListBox selection to next state.
        /// </summary>
        private void NextAction()
        {
            // Check for index and remove indication symbol
            if (index >= 0)
            {
                // Update the remainder of the time count for this indication.
                UpdateCurrentAction((int)actionList[index].ActionProgress.Maximum);
                actionList[index].Indicator.Visibility = Visibility.Hidden;
            }
            // Before this, the finished row's bar is filled to its maximum and its indicator
            // hidden. Because index starts at -1, the first NEXT_STATE marks row 0 without filling
            // any bar. Past the last row no row is marked.
            index++;
            if (index < actionList.Count) {
                // This start time is what the CSV export writes for the row.
                actionList[index].SetTimeStamp(DateTime.Now);
                actionList[index].Indicator.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Handles what the display should do when the script is completed.
        /// </summary>
        public void ScriptCompleted()
        {
            // Stop Watch
            completionTime = DateTime.Now;
            // The label uses a month-name format, while the export writes the same time as
            // numbers.
            CompletionLabel.Content = completionTime.ToString("MMM dd, yyyy @ HH:mm");
        }

        /// <summary>
        /// Updates the current state time.
        /// </summary>
        /// <param name="timer">The current timer count.</param>
        public void UpdateCurrentAction(int timer)
        {
            // Requires index to be inside the list, so it applies only from the first NEXT_STATE
            // until the rows run out.
            actionList[index].ActionProgress.Value = timer;
        }

        /// <summary>
        /// Export the driving script report to a CSV file.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ExportBtn_Clicked(object sender, RoutedEventArgs e)
        {
            // Cancelling the comment dialog cancels the whole export.
            InputDialog commentDialog = new InputDialog("Script Comment", "Please enter a comment:", "");
            if (commentDialog.ShowDialog() == true)
            {
                string comment = commentDialog.Input;
                string output = GenerateOutputFile(comment);
                
                Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
                saveFileDialog.Filter = "Comma Separated File (*.csv)|*.csv";
                saveFileDialog.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                saveFileDialog.FileName = script.ScriptName;

                if (saveFileDialog.ShowDialog(this) == true) { 
                    // Writes the text to the chosen path, replacing any existing file there.
                    File.WriteAllText(saveFileDialog.FileName, output);
                }
            }
        }

        /// <summary>
        /// Generates the output text file to be saved.
        /// </summary>
        /// <returns>Returns the tect string.</returns>
        private string GenerateOutputFile(string comment="")
        {
            // The first line holds the script name, then the completion date as MM-dd-yyyy and
            // time as HH:mm:ss. The comment line follows only when a comment was given.
            string output = script.ScriptName + "," + completionTime.ToString("MM-dd-yyyy") + "," + completionTime.ToString("HH:mm:ss") + "\n";
            if (!comment.IsEmpty())
                output += comment + "\n";
            output += "Action List:\n";

            // Each row joins command i with actionList[i], relying on InitScriptList having built
            // the controls in the same order.
            for (int i = 0; i < script.Commands.Count; i++)
            {
                Command c = script.Commands[i];
                
                output += c.Action.GetName() + "," +
                    c.Parameter.GetName() + "," +
                    c.ParamValue.ToString() + "," +
                    actionList[i].ActionTimeStamp.ToString("MM-dd-yyyy") + "," +
                    actionList[i].ActionTimeStamp.ToString("HH:mm:ss") + "," +
                    c.TimeInState.ToString() + "," +
                    c.RandomInterval.ToString() + "," +
                    c.RandomRange.ToString();
                
                // No newline is added after the last row.
                if (i < (script.Commands.Count-1)) 
                    output += "\n";
            }            

            return output;
        }
    }
}
