using EcuSimulator.DialogWindows;
using EcuSimulator.EventSystem;
using EcuSimulator.EventSystem.EventModels;
using EcuSimulator.Utilities;
using System;
using System.Threading;

namespace EcuSimulator.Threads
{
    /// <summary>
    /// Runs the commands of a driving script in order on a background thread. Each command is sent
    /// to the protocol page and the varying thread, then held for its TimeInState while the
    /// progress window counts the seconds. The callbacks run on the window's dispatcher.
    /// </summary>
    public class ScriptedDrivingThread
    {
        public delegate void StartCallback();
        public delegate void CompleteCallback();

        public bool IsRunning { get; private set; }

        private DrivingScript script;
        private MainWindow context;
        private StartCallback startCallback;
        private CompleteCallback completeCallback;
        private VaryingParametersThread varyingThread;
        /// <summary>
        /// Set by StopThread, so a wait between seconds ends at once.
        /// </summary>
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        /// <summary>
        /// 1 once the script has ended or been stopped, so the completion runs only once.
        /// </summary>
        private int finished = 0;

        public ScriptedDrivingThread(DrivingScript script, MainWindow context)
        {
            this.script = script;
            this.context = context;
            varyingThread = new VaryingParametersThread(context);
        }

        public void SetCallbacks(StartCallback start, CompleteCallback complete)
        {
            startCallback = start;
            completeCallback = complete;
        }

        /// <summary>
        /// Opens the progress window; the start callback, the varying thread and the commands
        /// start once it has rendered its rows, unless the script was stopped before that.
        /// </summary>
        public void StartThread()
        {
            IsRunning = true;
            ScriptProgress progress = ScriptProgress.GetInstance();
            progress.SetTitle(script.ScriptName);
            progress.SetScript(script);
            progress.SetLoadedCallback(() =>
            {
                if (!IsRunning) return;
                startCallback?.Invoke();
                varyingThread.StartVaryingThread();
                new Thread(Run) { IsBackground = true }.Start();
            });
            progress.Owner = context;
            progress.Show();
        }

        public void StopThread()
        {
            if (IsRunning) Finish();
        }

        private void Run()
        {
            try
            {
                foreach (Command command in script.Commands)
                {
                    if (!IsRunning) break;
                    EventSystem<ScriptProgressEvent>.InvokeUi(context, ScriptEvent.NEXT_STATE);
                    EventSystem<ScriptUpdateProtocol>.InvokeUi(context, new CommandUpdate() { action = command.Action, parameter = command.Parameter, value = command.ParamValue });
                    EventSystem<ScriptVaryingUpdate>.InvokeUi(context, command);

                    // TimeInState is in minutes; the progress bar of the row runs to its seconds.
                    int seconds = (int)Math.Round(command.TimeInState * 60);
                    for (int elapsed = 1; elapsed <= seconds; elapsed++)
                    {
                        if (stopEvent.WaitOne(1000)) break;
                        EventSystem<ScriptProgressUpdateEvent>.InvokeUi(context, elapsed);
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.Message + "\n" + e.StackTrace);
            }
            Finish();
        }

        /// <summary>
        /// Stops the varying thread, stamps the completion on the progress window and calls the
        /// complete callback.
        /// </summary>
        private void Finish()
        {
            if (Interlocked.Exchange(ref finished, 1) == 1) return;
            IsRunning = false;
            stopEvent.Set();
            varyingThread.StopVaryingThread();
            EventSystem<ScriptProgressEvent>.InvokeUi(context, ScriptEvent.COMPLETED);
            context.Dispatcher.Invoke(() => completeCallback?.Invoke());
        }
    }
}
