/*
 * Polls once a minute for a named system-wide mutex that marks the running service, and when it
 * exists, logs, stops polling and exits the Windows Forms application. Callers construct the
 * object, then call Start; ticks repeat until Stop. The static check can also be called on its
 * own.
 */
using Bgp;
using System.Threading;
using Box;
using System.Timers;

namespace CyviRia
{
    class LCSServiceDiscovery
    {
        private System.Timers.Timer timer;
        public LCSServiceDiscovery()
        {
            timer = new System.Timers.Timer(LCSConstants.LCSServiceDiscoveryTimerMs);
            timer.Elapsed += Timer_Elapsed;
            // Without AutoReset the check would run only once, after the first minute.
            timer.AutoReset = true;
        }
        public static bool IsLCSServiceRunning()
        {
            bool running = false;
            try
            {
                // Only the mutex's existence is tested: it is opened and disposed at once, never
                // waited on or owned.
                using (Mutex mutex = Mutex.OpenExisting(LCSConstants.LCSServiceMutexName))
                {
                    running = true;
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                running = false;
            }
            return running;
        }
        public void Start()
        {
            timer.Start();
        }
        public void Stop()
        {
            timer.Stop();
        }


        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (IsLCSServiceRunning())
            {
                Logging.Log("Local Com Server system service has been detected. This user instance of Local Com Server will now quit.", Logging.LogLevel.Info);
                // Stopping first keeps later ticks from repeating the exit during shutdown.
                Stop();
                System.Windows.Forms.Application.Exit();
            }
        }
    }
}
