/*
 * Reads the metrics endpoint from the MetricsEndpoint app setting, which is null when absent.
 */
using System.Configuration;

namespace Box.Metrics.Reporter
{
    public static class MetricsConfig
    {
        public enum EventTypes { Crash }

        public static string GetMetricsEndpoint()
        {
            return ConfigurationManager.AppSettings["MetricsEndpoint"];
        }
    }
}
