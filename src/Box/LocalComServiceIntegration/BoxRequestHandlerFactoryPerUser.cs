/*
 * Routes only the exact path "/status" to a new StatusRequestHandler per request; any other path,
 * such as "/Status" or "/status/", gets null and so a 404. The status handler writes a JSON object
 * with status, user name and the executing assembly's version, and leaves closing the response to
 * WebServer.
 */
using Box.LocalComCore;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace Box.LocalComServiceIntegration
{
    public class BoxRequestHandlerFactoryPerUser : IRequestHandlerFactory
    {
        public IRequestHandler GetHandler(string path)
        {
            return path == "/status" ? new StatusRequestHandler() : null;
        }
    }

    public class StatusRequestHandler : IRequestHandler
    {
        public void HandleRequest(HttpListenerContext context, ILocalComServerEnvironment environment)
        {
            string json = new JavaScriptSerializer().Serialize(new Dictionary<string, string>
            {
                {"status", "running"},
                {"user", environment.UserName},
                {"version", Assembly.GetExecutingAssembly().GetName().Version.ToString()}
            });
            byte[] body = Encoding.UTF8.GetBytes(json);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
