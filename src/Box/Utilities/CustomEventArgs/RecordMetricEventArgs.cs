/*
 * Carries one metric's name and string fields from WebServer to its OnRecordMetric subscribers.
 */
using System;
using System.Collections.Generic;

namespace Box.Utilities.CustomEventArgs
{
    public class RecordMetricEventArgs : EventArgs
    {
        public string MetricName { get; set; }
        public Dictionary<string, string> MetricData { get; set; }
    }
}
