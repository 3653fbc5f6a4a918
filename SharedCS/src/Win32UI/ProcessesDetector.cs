using System;
using System.Diagnostics;
using System.Threading;

namespace Win32UI
{
    /// <summary>
    /// Polls every 10 seconds on a thread-pool timer. Each check re-arms a one-shot timer only
    /// after it finishes, so two checks never overlap.
    /// </summary>
    public class ProcessesDetector
    {
        // lock on run check, so check not reentrant, but reasonably concurrent
        private object runLock;

        // Set by Start and null after you call Stop
        private Timer timer;

        // Set false when iTunes is not running
        private bool alreadyNotified;

        // Set false when no second zaldevioconsole is running
        private bool killalled;

        // Only change in check method invoked by timer
        private bool canRun = true;

        // Set by Stop and cleared by Start, so a check that is running during Stop does not re-arm
        private bool stopped;

        public EventHandler iTunesRunning;

        public class ServiceRunningArgs : EventArgs
        {
            public bool killalled;
            public Process[] processes;

            public ServiceRunningArgs(Process[] processes, bool killalled) : base()
            {
                this.processes = processes;
                this.killalled = killalled;
            }
        }

        public EventHandler<ServiceRunningArgs> serviceRunning;

        public ProcessesDetector() : base()
        {
            this.runLock = new object();
            this.timer = null;
            this.alreadyNotified = false;
        }

        public void Start()
        {
            if (this.timer != null)
                return;

            // A zero due time runs the first check at once. The 10-second period only matters
            // until that check replaces this timer with a one-shot one. The lock holds that check
            // back until the timer is stored.
            lock (this.runLock)
            {
                this.stopped = false;
                this.timer = new Timer(check, null, TimeSpan.Zero, TimeSpan.FromSeconds(10));
            }
        }

        public void Stop()
        {
            lock (this.runLock)
                this.stopped = true;
            if (this.timer == null)
                return;

            this.timer.Dispose();
            this.timer = null;
            this.alreadyNotified = false;
        }
        
        // Disable callback on timer before processing
        // done at the end of the routine, not the start, so concurrent calls nondestructive
        private void check(object o)
        {
            Process[] services;

            lock (this.runLock)
            {
                // No timer any more (after Stop): nothing to do.
                if (!this.canRun || this.timer == null)
                    return;

                this.canRun = false;

                // need to stop timer to prevent reentrancy
                this.timer.Dispose();
                this.timer = null;
            }

            if (Process.GetProcessesByName("iTunes").Length > 0)
            {
                // Raises iTunesRunning once for each stretch in which iTunes is seen running. The
                // flag resets only after a check finds no iTunes process.
                if (this.iTunesRunning != null && !this.alreadyNotified)
                {
                    this.iTunesRunning(this, null);
                    this.alreadyNotified = true;
                }
            }
            else
                this.alreadyNotified = false;

            services = Process.GetProcessesByName("zaldevioconsole");

            // More than one zaldevioconsole process means a second instance exists. Handlers get
            // false on the first report and true on every later check while the duplicate
            // persists.
            if (services.Length > 1)
            {
                if (this.serviceRunning != null)
                {
                    this.serviceRunning(this, new ServiceRunningArgs(services, this.killalled));
                    this.killalled = true;
                }
            }
            else
                this.killalled = false;
            
            // canRun and the new timer are set under the lock so that Start and Stop see a
            // consistent timer field.
            lock (this.runLock)
            {
                this.canRun = true;

                // Fire a run in 10 seconds, never repeats
                if (!this.stopped)
                    this.timer = new Timer(check, null, TimeSpan.FromSeconds(10), new TimeSpan(-1));
            }
        }
    }
}
