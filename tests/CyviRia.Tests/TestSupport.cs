/*
 * Shared fixture for the program's tests. Each test's constructor empties the metrics folder,
 * removes the Environment setting, writes a free Port, and starts a fake metrics endpoint whose
 * received JSON bodies collect in Metrics, where NextMetric waits for them. Dispose closes that
 * endpoint and restores the static send interval. Program runs are queued through RunOnUiThread to
 * one background STA thread, and the event it returns tells when a run has ended.
 */
using Box.Metrics.Reporter;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// The tests share the registry, the metrics folder and the endpoint's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyviRia.Tests
{
    // Each test starts with the metrics endpoint that App.config names up, no saved metrics, no
    // Environment, a free Port and the default send interval.
    public abstract class ProgramTest : IDisposable
    {
        /// <summary>
        /// The tests expect the metrics service to keep unsent metrics here as .json files.
        /// </summary>
        protected static readonly string MetricsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Box\Box Tools\Metrics");
        protected readonly int Port;
        protected readonly BlockingCollection<Dictionary<string, object>> Metrics = new BlockingCollection<Dictionary<string, object>>();
        private HttpListener endpoint;

        // Under Mono, Application.Exit ends the loop of the first thread that ran one, so every
        // program of the tests runs on this one thread.
        private static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();

        /// <summary>
        /// One consumer runs queued work strictly in order, so a running message loop holds back
        /// any later queued work until it ends.
        /// </summary>
        static ProgramTest()
        {
            var thread = new Thread(() =>
            {
                foreach (Action work in uiWork.GetConsumingEnumerable())
                {
                    work();
                }
            }) { IsBackground = true };
            // Windows Forms message loops expect a single-threaded apartment, and as a background
            // thread it does not keep the test process alive.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        protected ProgramTest()
        {
            Directory.CreateDirectory(MetricsFolder);
            // Files left from an earlier test would otherwise be posted and show up as unexpected
            // metrics.
            Array.ForEach(Directory.GetFiles(MetricsFolder), File.Delete);
            Settings().DeleteValue("Environment", false);
            // Binding port 0 lets the system pick a free port, which is released at once so the
            // server under test can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Settings().SetValue("Port", Port.ToString());
            StartEndpoint();
        }

        public void Dispose()
        {
            endpoint.Close();
            // The interval is static, so a test that lowered it would otherwise leave it lowered
            // for every later test.
            MetricsSender.SendIntervalMs = 60000;
        }

        protected void StartEndpoint()
        {
            endpoint = new HttpListener();
            // The port is fixed, so only one endpoint can listen at a time; the running one must
            // be closed before another is started.
            endpoint.Prefixes.Add("http://127.0.0.1:18931/");
            endpoint.Start();
            endpoint.BeginGetContext(Receive, null);
        }

        // Keeps each posted metric before it answers.
        private void Receive(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = endpoint.EndGetContext(result);
                endpoint.BeginGetContext(Receive, null);
            }
            catch (Exception)
            {
                // EndGetContext throws once the endpoint is closed, and returning without
                // re-arming ends the receive loop.
                return;
            }
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                Metrics.Add(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd()));
            }
            context.Response.Close();
        }

        protected Dictionary<string, object> NextMetric()
        {
            Dictionary<string, object> metric;
            // Waits up to 10 s for the next posted metric and fails the test with a message if
            // none comes.
            Assert.True(Metrics.TryTake(out metric, 10000), "no metric arrived");
            return metric;
        }

        protected static RegistryKey Settings()
        {
            return Registry.CurrentUser.CreateSubKey(@"Software\Box\Box Tools");
        }

        protected static void SaveMetric(string name)
        {
            // The file gets its .json name only after its text is written; saving the same name
            // twice within one test makes the move fail.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "{\"name\":\"" + name + "\"}");
            File.Move(file, Path.Combine(MetricsFolder, name + ".json"));
        }

        // The event is set once the program returns.
        protected static ManualResetEventSlim RunOnUiThread(Action run)
        {
            var finished = new ManualResetEventSlim();
            uiWork.Add(() =>
            {
                // finished is set only if run returns without throwing.
                run();
                finished.Set();
            });
            return finished;
        }

        protected static void Main()
        {
            // Calls the private static Program.Main with empty arguments on the calling thread;
            // any exception arrives wrapped in TargetInvocationException.
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
        }

        // Runs Context as Program.Main does, less the mutex.
        protected static Context RunContext(out ManualResetEventSlim program)
        {
            Context context = null;
            var started = new ManualResetEventSlim();
            program = RunOnUiThread(() =>
            {
                context = new Context();
                // Set before Application.Run, so the returned Context exists but its message loop
                // may not be running yet; program is set when Run returns.
                started.Set();
                Application.Run(context);
            });
            Assert.True(started.Wait(10000));
            return context;
        }
    }
}
