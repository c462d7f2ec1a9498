/*
 * Advances hour and distance values in the background while the simulation runs, and fires a
 * callback when a change is pushed to a slider. The worker wakes about every three seconds and
 * turns the elapsed seconds into hours. It adds them to running totals and asks the given check
 * delegates whether each total has moved far enough from its last pushed value. For each slider,
 * one list holds the running total and the other the value last pushed, and their gap is the part
 * not yet shown. All slider reads and writes go through the window's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace EcuSimulator.Threads
{
    class AutoUpdateParamsThread
    {
        public delegate void AutoUpdateCallback();
        /// <summary>
        /// Given a running total and its last pushed value, returns whether the total should be
        /// written to its slider. The constructor's params array supplies the hour check at index 0
        /// and the distance check at index 1.
        /// </summary>
        public delegate bool CheckHourUpdate(double current, double previous);
        public bool IsRunning { get; set; }
        public bool IsSimRunning { get; set; }
        private AutoUpdateCallback callback;
        private Window context;
        private Thread autoUpdateThread;
        /// <summary>
        /// Fixed slots in the slider list. Every index from TotalHoursIndex to the end of the list
        /// is treated as an hours counter.
        /// </summary>
        private readonly int RpmIndex = 0;
        private readonly int SpeedIndex = 1;
        private readonly int IdleHoursIndex = 2;
        private readonly int DistanceIndex = 3;
        private readonly int TotalHoursIndex = 4;
        private CheckHourUpdate[] checkForUpdate = new CheckHourUpdate[2];

        private List<Slider> parameterSliders = new List<Slider>();
        /// <summary>
        /// Both lists hold one entry per slider, with 0.0 for a null slider, so their indices stay
        /// aligned with parameterSliders.
        /// </summary>
        private List<double> currParameterValues = new List<double>();
        private List<double> prevParameterValues = new List<double>();

        public AutoUpdateParamsThread(Window context, List<Slider> sliders, AutoUpdateCallback callback, params CheckHourUpdate[] checkCallback)
        {
            this.context = context;
            parameterSliders = sliders;
            foreach(Slider slider in parameterSliders)
            {
                if(slider != null)
                {
                    currParameterValues.Add(slider.Value);
                    prevParameterValues.Add(slider.Value);
                }
                else
                {
                    currParameterValues.Add(0.0);
                    prevParameterValues.Add(0.0);
                }
            }
            this.callback = callback;
            this.checkForUpdate = checkCallback;
            this.IsRunning = false;
            IsSimRunning = false;
        }

        /// <summary>
        /// Rebases the totals onto the sliders' current values, such as after a user drag, and
        /// keeps each pending gap. With prev 10.0, curr 10.3 and the slider moved to 20, the
        /// difference is 9.7, so curr becomes 20 and prev 19.7, and the 0.3 not yet pushed
        /// survives.
        /// </summary>
        public void UpdateValues()
        {
            for(int i = 0; i < parameterSliders.Count; i++)
            {
                if(parameterSliders[i] != null)
                {
                    double difference = parameterSliders[i].Value - currParameterValues[i];
                    currParameterValues[i] += difference;
                    prevParameterValues[i] += difference;
                }
            }
        }

        public void StartThread()
        {
            // A running worker is aborted before the new one starts, so two loops never advance
            // the totals together.
            if (autoUpdateThread != null && autoUpdateThread.IsAlive) autoUpdateThread.Abort();
            autoUpdateThread = new Thread(new ThreadStart(UpdateHoursAndDist));
            IsRunning = true;
            autoUpdateThread.Start();
        }

        public void StopThread()
        {
            if (autoUpdateThread != null && autoUpdateThread.IsAlive) autoUpdateThread.Abort();
            IsRunning = false;
        }

        private void UpdateHoursAndDist()
        {
            // Syncs the lists with the sliders before timing starts, so slider changes made while
            // the worker was stopped become the starting point.
            if (context != null)
            {
                context.Dispatcher.Invoke(() => {
                    UpdateValues();
                });
            }
            // Only differences of these whole-second stamps are used, so the fixed epoch cancels
            // out, and UTC keeps a daylight-saving change out of them.
            long prevTime = (long)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
            Thread.Sleep(100);
            while (IsRunning)
            {
                
                long time = (long)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
                // prevTime is still advanced below while the simulation is paused, so paused time
                // is never added later.
                if (IsSimRunning)
                {
                    try
                    {
                        bool sendData = false;
                        if (context == null)
                        {
                            break;
                        }
                        context.Dispatcher.Invoke(()=> {

                            int i = 0;
                            // Speed and RPM are read without a null check, so those two sliders
                            // must be present.
                            int speed = (int)parameterSliders[SpeedIndex].Value;
                            // With RPM at zero no counter moves, yet prevTime still advances, so
                            // that time is dropped rather than carried over.
                            if(parameterSliders[RpmIndex].Value > 0)
                            {
                                // Hours are added to every total from TotalHoursIndex onward, null
                                // sliders included, but only non-null ones are checked. A total
                                // whose check returns false keeps accumulating until a later tick
                                // passes it.
                                for (i = TotalHoursIndex; i < parameterSliders.Count; i++)
                                {
                                    currParameterValues[i] += (time - prevTime) / 3600.0;
                                }
                                for (i = TotalHoursIndex; i < parameterSliders.Count; i++)
                                {
                                    if (parameterSliders[i] != null)
                                    {
                                        if (checkForUpdate[0](currParameterValues[i], prevParameterValues[i]))
                                        {
                                            sendData = true;
                                            UpdateSlider(i);
                                        }
                                    }
                                }
                                if (speed > 0)
                                {
                                    if (parameterSliders[DistanceIndex] != null)
                                    {
                                        // Speed is taken as distance per hour and multiplied by
                                        // the elapsed hours. At speed 60 and a 3-second tick this
                                        // adds 60 * 3 / 3600 = 0.05.
                                        currParameterValues[DistanceIndex] += speed * (time - prevTime) / 3600.0;
                                        if (checkForUpdate[1](currParameterValues[DistanceIndex], prevParameterValues[DistanceIndex]))
                                        {
                                            sendData = true;
                                            UpdateSlider(DistanceIndex);
                                        }
                                    }
                                }
                                else
                                {
                                    if (parameterSliders[IdleHoursIndex] != null)
                                    {
                                        // With the engine turning and speed at zero, elapsed time
                                        // counts as idle hours instead of distance.
                                        currParameterValues[IdleHoursIndex] += (time - prevTime) / 3600.0;
                                        if (checkForUpdate[0](currParameterValues[IdleHoursIndex], prevParameterValues[IdleHoursIndex]))
                                        {
                                            sendData = true;
                                            UpdateSlider(IdleHoursIndex);
                                        }
                                    }
                                }
                            }
                            // The callback fires at most once per tick, however many sliders
                            // changed.
                            if (sendData) publishUpdate();
                        });
                        System.Diagnostics.Debug.WriteLine("Updated the Hours and Distance");
                        Thread.Sleep(3000);
                    }
                    // An abort from StartThread or StopThread is not caught, so it cannot clear
                    // the IsRunning that a restart has already set for the new worker.
                    catch (Exception e) when (!(e is ThreadAbortException))
                    {
                        System.Diagnostics.Debug.WriteLine(e.Message + "\n" + e.StackTrace);
                        // Any other exception ends the loop.
                        IsRunning = false;
                    }
                    
                }
                else
                {
                    Thread.Sleep(3000);
                }  
                prevTime = time;
            }
            IsRunning = false;
        }

        /// <summary>
        /// Pushes the pending gap onto the slider. If the slider no longer shows the last pushed
        /// value, the total is first rebased on it. With prev 5.0, curr 5.12 and the slider moved
        /// to 8, curr and prev become 8.12 and the slider gains 0.12 to reach 8.12. Either way prev
        /// ends equal to curr, so the gap restarts at zero.
        /// </summary>
        private void UpdateSlider(int index)
        {
            double currDiff = currParameterValues[index] - prevParameterValues[index];
            if(prevParameterValues[index] != parameterSliders[index].Value)
            {
                currParameterValues[index] = parameterSliders[index].Value + currDiff;
                prevParameterValues[index] = currParameterValues[index];
            }
            else
            {
                prevParameterValues[index] = currParameterValues[index];
            }
            parameterSliders[index].Value += currDiff;
        }
        /// <summary>
        /// Runs the callback through the dispatcher. It is reached from inside the worker's own
        /// dispatcher call in UpdateHoursAndDist.
        /// </summary>
        private void publishUpdate()
        {
            context.Dispatcher.Invoke(() =>{
                if (callback != null) callback();
            });
        }
    }
}
