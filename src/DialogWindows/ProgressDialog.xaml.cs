/*
 * Shows a progress bar split into equal stages. A BackgroundWorker started when the window loads
 * raises ProgressValue by one every 0.9 s toward the end of the current stage, while NextStage
 * jumps the value to a stage boundary. Both report through ProgressChanged, which copies
 * ProgressValue into the bar and label. The worker stops at 100 or when StopWorker cancels it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace EcuSimulator.DialogWindows
{
    /// <summary>
    /// Interaction logic for ProgressDialog.xaml
    /// </summary>
    public partial class ProgressDialog : Window
    {
        /// <summary>
        /// The progress value of this dialog.
        /// </summary>
        public int ProgressValue { get; set; }

        /// <summary>
        /// The number of stages the progress dialog should make.  Default should be 1.
        /// </summary>
        int numStages = 1; 

        /// <summary>
        /// The current stage.
        /// </summary>
        int currentStage = 0;

        /// <summary>
        /// The background worker that will be doing the uodate of the progress bar in the background.
        /// </summary>
        BackgroundWorker worker;
        
        public ProgressDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Defines the behavior when the window is loaded.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onWindowLoaded(object sender, EventArgs e)
        {
            // The worker exists only after the window has loaded, so StopWorker and NextStage need
            // the window to be shown first.
            worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += OnDoWork;
            worker.ProgressChanged += OnProgressChanged;
            worker.WorkerSupportsCancellation = true;

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Method that defines what the background worker does when its in its background thread.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnDoWork(object sender, DoWorkEventArgs e)
        {
            while (ProgressValue < 100 && !worker.CancellationPending)
            {
                // With 4 stages, stage 0 gives a target of 25 and the value creeps from 1 to 25.
                // After NextStage sets stage 1 and a value of 25, the target becomes 50.
                int newVal = (int)(100f * ((float)(currentStage + 1) / numStages));
                if (ProgressValue < newVal)
                {
                    worker.ReportProgress(++ProgressValue);
                    System.Threading.Thread.Sleep(900); // Sleep in the thread doing the Work, call no sleep in control thread.                    
                }
            }
        }

        /// <summary>
        /// Sets the number of stages that the progress bar should make.
        /// If you set 3 stages, it should make 3 jumps to 33%, 66% and 100%.
        /// </summary>
        /// <param name="numStages">The number of stages it should make</param>
        public void SetStages(int numStages)
        {
            this.numStages = numStages;
        }

        /// <summary>
        /// A method that is called everytime the background when the background worker thread tells the progress bar to update.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Shows the shared ProgressValue rather than the percentage carried by the event.
            ProgressBar.Value = ProgressValue;
            ProgressMessage.Content = ProgressValue + "%";                        
        }

        /// <summary>
        /// Update the Progress exactly to the prcentage value.  Is not recommended to use of the progress dialog has more than 1 stage.
        /// </summary>
        /// <param name="progress"></param>
        public void UpdateProgress(int progress)
        {
            // Only sets the value, which appears at the next report. A value of 100 or more ends
            // the worker's loop.
            ProgressValue = progress;
        }
               
        /// <summary>
        /// Stops the background working thread.
        /// </summary>
        public void StopWorker()
        {
            worker.CancelAsync();
        }

        /// <summary>
        /// Advance one the progress dialog one step.
        /// </summary>
        public void NextStage()
        {
            // With 4 stages, the first call sets 25 and the fourth sets 100, which also ends the
            // worker loop.
            currentStage++;

            // Check if it needs to advance further
            if (currentStage >= numStages)
                ProgressValue = 100;
            else
                ProgressValue = (int)(100f * ((float)currentStage / numStages));

            // Advance the Progress bar
            try { 
            // An exception from reporting is ignored so advancing a stage never fails the caller.
            worker.ReportProgress(ProgressValue);
            } catch (Exception) { }
        }
    }
}
