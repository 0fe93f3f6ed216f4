using static Bgp.Logging;
using Box.Utilities.CustomEventArgs;
using Box.Utilities.Util;
using System;
using System.Collections.Generic;
using System.Net;

namespace Box.LocalComCore
{
    public class WebServer
    {
        public const int DefaultPort = 17223;

        private readonly ILocalComServerEnvironment environment;
        private readonly ApplicationSettingsManager settings;
        private readonly IRequestHandlerFactory handlerFactory;
        private readonly RegistryUtilities registryUtilities;
        private readonly HttpListener listener = new HttpListener();

        public event EventHandler OnStop;
        public event EventHandler<RecordMetricEventArgs> OnRecordMetric;

        public WebServer(ILocalComServerEnvironment environment, ApplicationSettingsManager settings,
            IRequestHandlerFactory handlerFactory, RegistryUtilities registryUtilities)
        {
            this.environment = environment;
            this.settings = settings;
            this.handlerFactory = handlerFactory;
            this.registryUtilities = registryUtilities;
        }

        public void StartServer()
        {
            string port;
            // DefaultPort is used only when the Port value or its subkey is missing.
            if (!registryUtilities.GetValue(settings.GetSettingKey("Port"), out port))
            {
                port = DefaultPort.ToString();
            }
            string prefix = $"http://127.0.0.1:{port}/";
            try
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                Log("Listening on " + prefix, LogLevel.Info);
                listener.BeginGetContext(HandleContext, null);
            }
            catch (Exception error)
            {
                // A port that is already taken, or any other start failure, ends up here; the
                // exception does not escape to the caller.
                StopServer(error);
            }
        }

        private void HandleContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                // The listener is re-armed before this request is handled, so the next request can
                // be accepted while this one is still being served.
                listener.BeginGetContext(HandleContext, null);
            }
            catch (Exception error)
            {
                StopServer(error);
                return;
            }

            string path = context.Request.Url.AbsolutePath;
            try
            {
                IRequestHandler handler = handlerFactory.GetHandler(path);
                if (handler == null)
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    handler.HandleRequest(context, environment);
                }
                // Close sends the response. If a handler throws, this line is skipped and the
                // error is logged with a console echo.
                context.Response.Close();
            }
            catch (Exception error)
            {
                LogException(error, GetModuleAndMethodName(), LogLevel.Error, true);
            }

            // Raised even after a handler failure, with whatever status the response holds at that
            // point; a GET of /nope yields path "/nope" and status_code "404".
            OnRecordMetric?.Invoke(this, new RecordMetricEventArgs
            {
                MetricName = "ComServer_Windows_Request",
                MetricData = new Dictionary<string, string> { {"path", path}, {"status_code", context.Response.StatusCode.ToString()} }
            });
        }

        private void StopServer(Exception error)
        {
            LogException(error, GetModuleAndMethodName(), LogLevel.Error, true);
            listener.Close();
            OnStop?.Invoke(this, EventArgs.Empty);
        }
    }
}
