/*
 * Contracts WebServer depends on: a factory maps a request path to a handler, and the handler
 * writes into the response, which WebServer closes afterward.
 */
using System.Net;

namespace Box.LocalComCore
{
    public interface ILocalComServerEnvironment
    {
        string UserName { get; }
    }

    public interface IRequestHandlerFactory
    {
        // null: no handler for the path
        IRequestHandler GetHandler(string path);
    }

    public interface IRequestHandler
    {
        void HandleRequest(HttpListenerContext context, ILocalComServerEnvironment environment);
    }
}
