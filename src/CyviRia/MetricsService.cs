/*
 * Wraps a metrics sender configured with fixed application names, the device id, the assembly
 * version, a metrics folder under local application data, an environment read from the registry
 * and the configured endpoint. The constructor and Start each build a sender, and Start replaces
 * the constructor's sender before starting it. A failed build is logged and leaves the field as it
 * was, so it stays null if the constructor failed. Only the asynchronous record method checks for
 * null. The crash handler in Program records through an instance that was constructed but never
 * started.
 */
using static Bgp.Logging;
using Box.Metrics.Reporter;
using Box.Utilities.Util;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Principal;

namespace CyviRia
{
    internal class MetricsService
    {
        /// <summary>
        /// Not readonly, because Start assigns it again.
        /// </summary>
        private MetricsSender metricSender;
        private readonly RegistryUtilities registryUtilities = new RegistryUtilities();
        /// <summary>
        /// Read from the current user's hive through the 32-bit registry view.
        /// </summary>
        private const string EnvironmentRegistryKey = @"Software\Box\Box Tools";
        private const string EnvironmentRegistryValue = @"Environment";

        public MetricsService()
        {
            try
            {
                metricSender = new MetricsSender(
                    "Box Tools Win exe",
                    "BoxTools",
                    Box.Desktop.DeviceId.DeviceIdHelper.GetDeviceId(false),
                    Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    "Box Local Com Server",
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        @"Box\Box Tools\Metrics"),
                    GetEnvironment(),
                    MetricsConfig.GetMetricsEndpoint(),
                    WellKnownSidType.AuthenticatedUserSid);
            }
            catch (Exception error)
            {
                // A failure here is logged at info level and leaves the sender null until Start
                // succeeds.
                LogException(error, GetModuleAndMethodName(), LogLevel.Info, true);
            }
        }

        public void Start()
        {
            try
            {
                metricSender = new MetricsSender(
                    "Box Tools Win exe",
                    "BoxTools",
                    Box.Desktop.DeviceId.DeviceIdHelper.GetDeviceId(false),
                    Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    "Box Local Com Server",
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        @"Box\Box Tools\Metrics"),
                    GetEnvironment(),
                    MetricsConfig.GetMetricsEndpoint(),
                    WellKnownSidType.AuthenticatedUserSid);
                metricSender.Start();
            }
            catch (Exception error)
            {
                LogException(error, GetModuleAndMethodName(), LogLevel.Info, true);
            }
        }

        public void Stop()
        {
            try
            {
                // A null sender throws here, and the catch logs it as an error.
                metricSender.Stop();
            }
            catch (Exception error)
            {
                Error("Error stopping metrics service", true);
                LogException(error, GetModuleAndMethodName(), LogLevel.Error, true);
            }
        }

        public void RecordSingleMetricAsync(string metricName, Dictionary<string, string> metricData)
        {
            metricSender?.RecordSingleMetricAsync(metricName, metricData);
        }

        public void RecordSingleMetric(string metricName, Dictionary<string, string> metricData)
        {
            // No null check, so a null sender throws to the caller; Program's crash handler
            // catches that.
            metricSender.RecordSingleMetric(metricName, metricData);
        }

        private string GetEnvironment()
        {
            string environment;

            // Lookup environment from local registry under HKCU
            Tuple<RegistryHive, RegistryView, string, string> environmentKey = Tuple.Create(
                RegistryHive.CurrentUser,
                RegistryView.Registry32,
                EnvironmentRegistryKey,
                EnvironmentRegistryValue);

            // On success, the registry value is used as the environment and logged.
            if (registryUtilities.GetValue(environmentKey, out environment))
            {
                Info($"There was an Environment set up: {environment}", true);
                return environment;
            }
            else
            {
                // Used as the default when the value is absent or cannot be read.
                return "Prod";
            }
        }
    }
}
