/*
 * Raises StartupComplete once, 3 seconds after construction, from a DispatcherTimer on the
 * creating thread's dispatcher. The startupCompleteExecuted flag in InvokeStartupComplete stops a
 * second raise, and Close detaches and stops the timer so that a closed instance does not fire.
 */
using System;
using System.Windows.Threading;

namespace TaskCanvas
{
    class Startup
    {
        public delegate void EventHandler();
        public event EventHandler StartupComplete;

        VSServices vs;

        DispatcherTimer startupCompleteBackupTimer;
        bool startupCompleteExecuted;

        public Startup(VSServices vs)
        {
            this.vs = vs;
            startupCompleteExecuted = false;

            startupCompleteBackupTimer = new DispatcherTimer();
            startupCompleteBackupTimer.Interval = TimeSpan.FromMilliseconds(3000);
            startupCompleteBackupTimer.Tick += OnStartupCompleteBackupTimer;
            startupCompleteBackupTimer.Start();
        }

        public void Close()
        {
            startupCompleteBackupTimer.Tick -= OnStartupCompleteBackupTimer;
            startupCompleteBackupTimer.Stop();
        }

        void OnStartupCompleteBackupTimer(object o, EventArgs a)
        {
            try
            {
                // Stopping before invoking makes the timer fire only once.
                startupCompleteBackupTimer.Stop();
                InvokeStartupComplete();
            }
            catch (Exception e)
            {
                ExceptionHandler.UnhandledException(e);
            }
        }

        void InvokeStartupComplete()
        {
            // The flag is never cleared once set, so every later call returns at once and the
            // event is raised at most once per instance.
            if (startupCompleteExecuted)
                return;
            startupCompleteExecuted = true;

            if (StartupComplete != null)
                StartupComplete();
        }
    }
}
