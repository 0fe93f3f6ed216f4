/*
 * Builds the per-user process's application context: it logs the assembly version, starts a
 * metrics service, then creates and starts the web server and service discovery. The server's
 * events are wired to the metrics service: a stop event stops it, and each metric event is logged
 * at debug level and handed on for asynchronous recording.
 */
using static Bgp.Logging;
using Box.LocalComCore;
using Box.LocalComServer.Environment.PerUser;
using Box.LocalComServiceIntegration;
using Box.Utilities.CustomEventArgs;
using Box.Utilities.Util;
using System;
using System.Reflection;
using System.Windows.Forms;

namespace CyviRia
{
    public class Context : ApplicationContext
    {
        private readonly WebServer server;
        private readonly LCSServiceDiscovery serviceDiscovery = new LCSServiceDiscovery();

        public Context()
        {
            Log("========== Box Local Com Server v" + Assembly.GetExecutingAssembly().GetName().Version + " ==========", LogLevel.Info);
            Log("Running as a per-user installation", LogLevel.Info);

            // The lambdas below capture this local, which keeps the service alive for as long as
            // the server holds its handlers.
            MetricsService metricService = new MetricsService();
            metricService.Start();

            // Create Com Server
            server = new WebServer(new LocalComServerEnvironmentPerUser(),
                new ApplicationSettingsManager(false), new BoxRequestHandlerFactoryPerUser(), new RegistryUtilities());

            // Handle OnStop 
            server.OnStop += (s, e) => 
            {
                metricService.Stop();
            };

            // Handle OnRecordMetric
            server.OnRecordMetric += (s, e) => 
            {
                Log("Metric Name " + e.MetricName, LogLevel.Debug);
                // If the sender could not be built, the metric is dropped quietly here rather than
                // throwing.
                metricService.RecordSingleMetricAsync(e.MetricName, e.MetricData);
            };

            // Launch server
            server.StartServer();

            // Quit once the machine-wide service shows up
            serviceDiscovery.Start();
        }
    }
}
