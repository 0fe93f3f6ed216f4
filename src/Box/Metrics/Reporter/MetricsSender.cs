/*
 * Keeps each metric as a JSON file in a folder and uploads the files to an HTTP endpoint, deleting
 * a file only once its upload succeeds. Every record call writes one file and then tries to send
 * the whole folder, and Start adds a timer that retries every SendIntervalMs, starting at once.
 * Both paths take sendLock, so sends never overlap within one sender. Each metric is the
 * constructor's fixed fields plus its name and data.
 */
using static Bgp.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Box.Metrics.Reporter
{
    public class MetricsSender
    {
        /// <summary>
        /// Read only when Start creates the timer, so changing it later does not affect a running
        /// timer.
        /// </summary>
        internal static int SendIntervalMs = 60000;

        private readonly Dictionary<string, object> senderFields;
        private readonly string metricsFolder;
        private readonly string endpoint;
        private readonly object sendLock = new object();
        private Timer timer;

        public MetricsSender(string application, string product, string deviceId, string version, string component,
            string metricsFolder, string environment, string endpoint, WellKnownSidType sidType)
        {
            this.metricsFolder = metricsFolder;
            this.endpoint = endpoint;
            senderFields = new Dictionary<string, object>
            {
                {"application", application},
                {"product", product},
                {"device_id", deviceId},
                {"version", version},
                {"component", component},
                {"environment", environment},
                {"sid", new SecurityIdentifier(sidType, null).Value}
            };
        }

        public void Start()
        {
            Directory.CreateDirectory(metricsFolder);
            timer = new Timer(state => SendSavedMetrics(), null, 0, SendIntervalMs);
        }

        public void Stop()
        {
            timer?.Dispose();
        }

        public void RecordSingleMetric(string metricName, Dictionary<string, string> metricData)
        {
            // A copy of the shared fields, so each metric gets its own dictionary; senderFields
            // has no "name" or "data" key, so these adds cannot collide.
            var metric = new Dictionary<string, object>(senderFields) { {"name", metricName}, {"data", metricData} };
            lock (sendLock)
            {
                Directory.CreateDirectory(metricsFolder);
                File.WriteAllText(Path.Combine(metricsFolder, Guid.NewGuid() + ".json"), new JavaScriptSerializer().Serialize(metric));
                // The lock is reentrant, so SendSavedMetrics can take it again on this thread; if
                // the send fails, the new file stays in the folder.
                SendSavedMetrics();
            }
        }

        public void RecordSingleMetricAsync(string metricName, Dictionary<string, string> metricData)
        {
            Task.Run(() => RecordSingleMetric(metricName, metricData));
        }

        private void SendSavedMetrics()
        {
            lock (sendLock)
            {
                foreach (string file in Directory.GetFiles(metricsFolder, "*.json"))
                {
                    try
                    {
                        using (var client = new WebClient())
                        {
                            client.Headers[HttpRequestHeader.ContentType] = "application/json";
                            client.UploadString(endpoint, File.ReadAllText(file));
                        }
                        // Deleted only after UploadString returns; on any failure the file stays
                        // and is retried by the next record call or timer tick.
                        File.Delete(file);
                    }
                    catch (Exception error)
                    {
                        Error($"Metric {Path.GetFileName(file)} not sent: {error.Message}", true);
                    }
                }
            }
        }
    }
}
