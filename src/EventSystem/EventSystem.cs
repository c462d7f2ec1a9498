/*
 * Keeps one static multicast delegate for each delegate type T, so every closed type
 * EventSystem<X> has its own subscriber list. Subscribing combines a handler into the chain, and
 * unsubscribing removes it. The InvokeUi methods run the whole chain on the given MainWindow's
 * Dispatcher thread, with one argument or none, and do nothing when the window is null.
 */
using EcuSimulator.Utilities;
using System;
using System.Diagnostics;

namespace EcuSimulator.EventSystem
{
    public static class EventSystem<T> where T : Delegate
    {
        private static T events; 

        public static void SubscribeEvent(T func)
        {
            events = Delegate.Combine(events, func) as T;
        }

        public static void UnsubscribeEvent(T func)
        {
            try
            {
                events = Delegate.Remove(events, func) as T;
            }catch(Exception s)
            {
                Console.WriteLine(s.Message + "\n" + s.InnerException + "\n" + s.StackTrace);
            }
        }

        public static void InvokeUi<S>(MainWindow context, S value)
        {
            if(context != null)
            {
                context.Dispatcher.Invoke(() =>
                {
                    // Trigger is null while nobody has subscribed, and then nothing runs.
                    // Otherwise DynamicInvoke passes the value to each subscriber in turn.
                    Trigger?.DynamicInvoke(value);
                });
            }
        }

        public static void InvokeUi(MainWindow context)
        {
            if (context != null)
            {
                context.Dispatcher.Invoke(() =>
                {
                    Trigger?.DynamicInvoke();
                });
            }
        }

        public static T Trigger
        {
            get { return events; }
        }
    }
}
