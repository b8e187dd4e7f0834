/*
 * Wraps a DispatcherTimer so that each Start raises Tick only once, because OnTimer stops the
 * timer before raising it. Restart pushes the deadline back by the full interval, and Close
 * detaches the handler.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace TaskCanvas
{
    class OneTickTimer
    {
        public delegate void EventHandler();
        public event EventHandler Tick;
        DispatcherTimer timer;

        public OneTickTimer(double ms)
        {
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(ms);
            timer.Tick += OnTimer;
        }

        public void Start()
        {
            timer.Start();
        }

        public void Stop()
        {
            timer.Stop();
        }

        public void Restart()
        {
            timer.Stop();
            timer.Start();
        }

        public void Close()
        {
            timer.Stop();
            timer.Tick -= OnTimer;
        }

        void OnTimer(object o, EventArgs a)
        {
            try
            {
                // Stopping first is what makes the timer one-shot; any exception thrown by a Tick
                // handler is shown here.
                Stop();
                if (Tick != null)
                    Tick();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }
    }
}
