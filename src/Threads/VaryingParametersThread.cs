/*
 * Sends randomly varied values for scripted parameters once per interval, on a background thread.
 * Script updates arrive through the event system and are stored per parameter. Each second, Run
 * copies the entries and counts each one's timer up to its interval. When an entry is due, Run
 * publishes a value scattered around its base through the event system. Start and stop manage both
 * the thread and the event subscription.
 */
using EcuSimulator.EventSystem;
using EcuSimulator.Utilities;
using System;
using System.Collections.Generic;
using System.Threading;
using EcuSimulator.EventSystem.EventModels;

namespace EcuSimulator.Threads
{
    public class VaryingParametersThread
    {
        private MainWindow context;
        private Thread ParameterUpdateThread;
        private bool isRunning = false;
        private Random rand = new Random();

        /// <summary>
        /// One entry per parameter. A later update for the same parameter replaces its settings
        /// rather than adding a second entry.
        /// </summary>
        private Dictionary<Parameter, VaryingParameter> paramsToUpdate = new Dictionary<Parameter, VaryingParameter>();
        public VaryingParametersThread(MainWindow context)
        {
            this.context = context;
        }

        public void StartVaryingThread()
        {
            if (ParameterUpdateThread != null && ParameterUpdateThread.IsAlive) ParameterUpdateThread.Abort();
            // Removed first, so a restart leaves the handler subscribed once.
            EventSystem<ScriptVaryingUpdate>.UnsubscribeEvent(UpdateVaryingParams);
            EventSystem<ScriptVaryingUpdate>.SubscribeEvent(UpdateVaryingParams);
            isRunning = true;
            // A Thread can be started only once, so every start builds a new one.
            ParameterUpdateThread = new Thread(Run);
            ParameterUpdateThread.Start();
        }

        public void StopVaryingThread()
        {
            // Run sees the flag only after its current sleep, so the thread can live up to a
            // second longer.
            isRunning = false;
            EventSystem<ScriptVaryingUpdate>.UnsubscribeEvent(UpdateVaryingParams);
        }

        /// <summary>
        /// An update for a known parameter zeroes both counters, so the new value goes out on the
        /// next tick. It runs on the UI thread, so the dictionary is locked against Run's copy.
        /// </summary>
        public void UpdateVaryingParams(Command updatedCommand)
        {
            if (updatedCommand != null)
            {
                lock (paramsToUpdate)
                {
                    if (paramsToUpdate.ContainsKey(updatedCommand.Parameter))
                    {
                        paramsToUpdate[updatedCommand.Parameter].Action = updatedCommand.Action;
                        paramsToUpdate[updatedCommand.Parameter].BaseValue = updatedCommand.ParamValue;
                        paramsToUpdate[updatedCommand.Parameter].Interval = updatedCommand.RandomInterval;
                        paramsToUpdate[updatedCommand.Parameter].RandomRange = updatedCommand.RandomRange;
                        paramsToUpdate[updatedCommand.Parameter].Timer = 0;
                        paramsToUpdate[updatedCommand.Parameter].TimeStamp = 0;
                    }
                    else
                    {
                        // A new entry starts with both counters at 0, so it too goes out on the
                        // next tick.
                        paramsToUpdate.Add(updatedCommand.Parameter, new VaryingParameter()
                        {
                            Action = updatedCommand.Action, BaseValue = updatedCommand.ParamValue, Interval = updatedCommand.RandomInterval, RandomRange = updatedCommand.RandomRange
                        });
                    }
                }
            }
        }

        public void Run()
        {
            while (isRunning)
            {
                List<KeyValuePair<Parameter, VaryingParameter>> entries;
                lock (paramsToUpdate) entries = new List<KeyValuePair<Parameter, VaryingParameter>>(paramsToUpdate);
                foreach(KeyValuePair<Parameter, VaryingParameter> entry in entries)
                {
                    // An Interval of -1, the default, keeps the entry stored but never sends it.
                    if (entry.Value.Interval != -1)
                    {
                        // Timer counts up once per second until it reaches the interval, and each
                        // send resets it. A value therefore goes out every Interval + 1 ticks:
                        // with Interval 3, at ticks 0, 4, 8 and so on.
                        if (entry.Value.Timer >= entry.Value.TimeStamp)
                        {
                            Console.WriteLine("Updating Varied Parameter");
                            entry.Value.TimeStamp = entry.Value.Interval;
                            entry.Value.Timer = 0;
                            // NextDouble lies in [0, 1), so the offset lies in [-RandomRange,
                            // RandomRange) before rounding. Base 50 with range 5 gives values from
                            // 45 to 55.
                            Double currValue = Math.Round(entry.Value.BaseValue + ((rand.NextDouble() - 0.5f) * 2.0f * entry.Value.RandomRange));
                            EventSystem<ScriptUpdateProtocol>.InvokeUi(context, new CommandUpdate() { action = entry.Value.Action, parameter = entry.Key, value = currValue});
                        }
                        else
                        {
                            entry.Value.Timer++;
                        }
                    }
                }
                Thread.Sleep(1000);
            }
        }

        public class VaryingParameter
        {
            public DrivingAction Action { get; set; }
            public double BaseValue { get; set; } = 0;
            public int Interval { get; set; } = -1;
            public int RandomRange { get; set; } = 0;
            /// <summary>
            /// Plain fields that Run changes each tick and UpdateVaryingParams zeroes.
            /// </summary>
            public int Timer = 0;
            public int TimeStamp = 0;
        }
    }
}
