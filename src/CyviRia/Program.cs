using static Bgp.Logging;
using Box.Desktop.DeviceId;
using Box.Metrics.Reporter;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Net;

namespace CyviRia
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // Enables TLS 1.0, 1.1 and 1.2 for outgoing HTTPS, including metric uploads.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(CrashReportEventHandler);
            // The Local prefix limits the mutex to the current session, so each logged-in user can
            // run one copy.
            var mutexId = "Local\\{2C7BC2CD-1E33-4306-BA6D-484B381D7B08}"; // Local instances of this assembly.

            using (var mutex = new Mutex(true, mutexId)) 
            {
                // A zero timeout means a second copy exits at once when another holds the mutex.
                // Passing true to exitContext releases the mutex when the using block ends.
                if (mutex.WaitOne(TimeSpan.Zero, true)) 
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new Context());
                }
            }
        }

        /// <summary>
        /// Runs before the runtime terminates the process. Every step is wrapped so the handler
        /// itself never throws.
        /// </summary>
        private static void CrashReportEventHandler(object sender, UnhandledExceptionEventArgs args)
        {
            try
            {
                Log("Application is about to terminate unexpectedly.", LogLevel.Critical);
                // ExceptionObject can be a non-Exception object, in which case this cast throws
                // and is caught below.
                Exception ex = (Exception)args.ExceptionObject;
                // The trace is JavaScript-escaped so quotes and newlines stay inside one log entry
                // or metric field.
                Log(System.Web.HttpUtility.JavaScriptStringEncode(ex.StackTrace), LogLevel.Critical);

                // Send Crash Metric
                MetricsService metricsService = new MetricsService();

                // Seconds since the Unix epoch. The int cast overflows after 2^31-1 seconds.
                int currentEpochTime = (int)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
                Dictionary<string, string> metricData = new Dictionary<string, string>
                {
                    {"application_version", FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion}, // Product version (from Assembly info) (ie 3.6.9.1733)
                    {"os_version", Environment.OSVersion.Version.ToString()}, // Operating system version (ie 10.1)
                    {"environment", "Prod"}, // Always set to Prod
                    {"category", "plugins_crashes"}, // Always plugins_crashes
                    {"event_type", MetricsConfig.EventTypes.Crash.ToString()}, // Always Crash
                    {"device_id", DeviceIdHelper.GetDeviceId(false)}, // Unique Device ID
                    {"event_guid", Guid.NewGuid().ToString()}, // Unique ID for the metric
                    {"component", "Local Com Server Windows Per User"}, // Always Local Com Server Windows Per User
                    {"created", currentEpochTime.ToString()}, // Epoch time of when the metric is created
                    {"crash_time", currentEpochTime.ToString()}, // Epoch time of when the crash occurs
                    {"detail", System.Web.HttpUtility.JavaScriptStringEncode(ex.StackTrace)} // Full stack trace of the crash
                };

                metricsService.RecordSingleMetric("ComServer_Windows_Crash", metricData);
                Log("Crash metric processed.", LogLevel.Critical);
            }
            catch (Exception ex)
            {
                Log("Error while processing crash metric." + ex.StackTrace, LogLevel.Critical);
            }
        }
    }
}
