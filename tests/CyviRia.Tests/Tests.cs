/*
 * MetricsTests drive MetricsService directly against the fake endpoint: the environment field, the
 * crash handler, metrics kept while the endpoint is down, and Stop ending the send timer.
 * ProgramTests run the program on the shared UI thread and check the /status reply, one metric per
 * request, the session mutex, a taken port and the quit after service discovery. Private members
 * are reached by reflection, and each program run ends with Application.Exit followed by a wait on
 * its event.
 */
using Box;
using Box.Desktop.DeviceId;
using Box.Metrics.Reporter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CyviRia.Tests
{
    public class MetricsTests : ProgramTest
    {
        [Fact]
        public void Environment_comes_from_HKCU_else_Prod()
        {
            // RecordSingleMetric is expected to post before it returns, so each NextMetric takes
            // the metric from the call just made.
            Settings().SetValue("Environment", "Staging");
            new MetricsService().RecordSingleMetric("Test", new Dictionary<string, string>());
            Assert.Equal("Staging", NextMetric()["environment"]);

            Settings().DeleteValue("Environment");
            new MetricsService().RecordSingleMetric("Test", new Dictionary<string, string>());
            Assert.Equal("Prod", NextMetric()["environment"]);
        }

        [Fact]
        public void Crash_handler_sends_the_crash_metric_before_it_returns()
        {
            // Invoked with a null sender. The following TryTake has no timeout, so it checks that
            // the post had already happened when the handler returned; this works because Receive
            // stores each body before answering.
            typeof(Program).GetMethod("CrashReportEventHandler", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { null, new UnhandledExceptionEventArgs(new InvalidOperationException(), true) });

            Dictionary<string, object> metric;
            Assert.True(Metrics.TryTake(out metric));
            Assert.Equal("ComServer_Windows_Crash", metric["name"]);
            Assert.Equal("Crash", ((Dictionary<string, object>)metric["data"])["event_type"]);
        }

        [Fact]
        public void Metric_kept_while_the_endpoint_is_down_goes_out_at_the_next_Start()
        {
            // With the endpoint closed, the upload fails, so the record is expected to stay behind
            // as exactly one .json file.
            Dispose();
            var service = new MetricsService();
            service.RecordSingleMetric("Kept", new Dictionary<string, string>());
            Assert.Single(Directory.GetFiles(MetricsFolder, "*.json"));

            StartEndpoint();
            // Once the endpoint is back, Start alone is expected to send the kept file.
            service.Start();
            Assert.Equal("Kept", NextMetric()["name"]);
            service.Stop();
        }

        [Fact]
        public void Stop_ends_the_send_timer()
        {
            // With a 200 ms interval, the timer rather than a record call must deliver the saved
            // file within NextMetric's 10 s.
            MetricsSender.SendIntervalMs = 200;
            var service = new MetricsService();
            service.Start();
            SaveMetric("BeforeStop");
            Assert.Equal("BeforeStop", NextMetric()["name"]);

            service.Stop();
            // Sleeping longer than one interval lets a tick already under way finish before the
            // second file appears; in the following second, five ticks would have sent it had the
            // timer kept running.
            Thread.Sleep(300);
            SaveMetric("AfterStop");
            Assert.False(Metrics.TryTake(out _, 1000));
        }
    }

    public class ProgramTests : ProgramTest
    {
        // Waits for the server to listen.
        private string Get(string path)
        {
            // Retries only while no HTTP response came back, as with a refused connection, up to
            // 50 times at 200 ms, about 10 s; an error response such as a 404 is rethrown at once.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new WebClient().DownloadString($"http://127.0.0.1:{Port}{path}");
                }
                catch (WebException error) when (error.Response == null && attempt < 50)
                {
                    Thread.Sleep(200);
                }
            }
        }

        [Fact]
        public void Program_serves_status_and_reports_each_request()
        {
            ManualResetEventSlim program = RunOnUiThread(Main);
            string version = typeof(Context).Assembly.GetName().Version.ToString();
            // The comparison is on exact text, so the key order and spacing of the serialized body
            // matter.
            Assert.Equal($"{{\"status\":\"running\",\"user\":\"{Environment.UserName}\",\"version\":\"{version}\"}}", Get("/status"));
            var error = Assert.Throws<WebException>(() => Get("/nope"));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)error.Response).StatusCode);

            // The two metrics can arrive in either order, so the path-and-status pairs are sorted
            // before comparing.
            var metrics = new[] { NextMetric(), NextMetric() };
            Assert.Equal(new[] { "/nope 404", "/status 200" }, metrics.Select(metric => (Dictionary<string, object>)metric["data"])
                .Select(data => data["path"] + " " + data["status_code"]).OrderBy(request => request));
            // Each metric must carry the per-user device id, the assembly version and, because the
            // constructor removed the Environment value, "Prod".
            Assert.All(metrics, metric => Assert.Equal(
                new object[] { "ComServer_Windows_Request", DeviceIdHelper.GetDeviceId(false), version, "Box Local Com Server", "Prod" },
                new[] { metric["name"], metric["device_id"], metric["version"], metric["component"], metric["environment"] }));

            Application.Exit();
            Assert.True(program.Wait(10000));
        }

        [Fact]
        public void Second_Main_returns_at_once_while_the_session_mutex_is_held()
        {
            // The test thread owns the mutex from creation, so Main on the UI thread finds it
            // held; ReleaseMutex has to run on this owning thread before disposal.
            using (var mutex = new Mutex(true, @"Local\{2C7BC2CD-1E33-4306-BA6D-484B381D7B08}"))
            {
                Assert.True(RunOnUiThread(Main).Wait(5000));
                mutex.ReleaseMutex();
            }
        }

        [Fact]
        public void Port_in_use_stops_metrics_and_the_program_stays_up()
        {
            MetricsSender.SendIntervalMs = 200;
            var taken = new TcpListener(IPAddress.Loopback, Port);
            taken.Start();
            ManualResetEventSlim program;
            RunContext(out program);
            // After the start failure has had time to take effect, a saved file must not be sent
            // within five 200 ms intervals, while the message loop keeps running.
            Thread.Sleep(300);
            SaveMetric("AfterServerStop");
            Assert.False(Metrics.TryTake(out _, 1000));
            Assert.False(program.IsSet);

            Application.Exit();
            Assert.True(program.Wait(10000));
            taken.Stop();
        }

        [Fact]
        public void Program_quits_on_a_tick_once_the_service_is_there()
        {
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            ManualResetEventSlim program;
            var discovery = typeof(Context).GetField("serviceDiscovery", Private).GetValue(RunContext(out program));
            var timer = (System.Timers.Timer)typeof(LCSServiceDiscovery).GetField("timer", Private).GetValue(discovery);
            MethodInfo tick = typeof(LCSServiceDiscovery).GetMethod("Timer_Elapsed", Private);
            Assert.True(timer.Enabled);

            // The tick is invoked by hand with null arguments; with no service mutex present, the
            // program must still be running after 500 ms.
            tick.Invoke(discovery, new object[] { null, null });
            Assert.False(program.Wait(500));

            // The mutex is created without being owned, so its mere existence is what the next
            // tick is expected to detect; the program then ends, the timer stops and the detection
            // is logged.
            using (new Mutex(false, LCSConstants.LCSServiceMutexName))
            {
                tick.Invoke(discovery, new object[] { null, null });
                Assert.True(program.Wait(10000));
            }
            Assert.False(timer.Enabled);
            Assert.Contains("Local Com Server system service has been detected", File.ReadAllText(Bgp.Logging.LogFile));
        }
    }
}
