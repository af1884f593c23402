/*
 * Wraps the Crestron HttpServer: Initialise sets the port, attaches a handler and opens the
 * server, and StopListener closes it. One overload attaches a raw OnHttpRequestHandler, and the
 * other routes each request's query string to an IServerRequestHandler.
 */
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Http;
using Janus.Debug;

namespace Janus.Comms
{
    public class HTTPServer
    {
        private IServerRequestHandler _requestHandler;
        private Printer myDebugger;
        private HttpServer _server;

        public string DebugSystem { get { return myDebugger.Name; } }

        public HTTPServer()
        {
            myDebugger = Manager.CreatePrinter(this);
            _server = new HttpServer();
        }

        public void Initialise(int portNum, OnHttpRequestHandler handler)
        {
            _server.Port = portNum;
            _server.OnHttpRequest += handler;
            _server.Open();
        }

        private void OnLocalRequestHandler(object sender, OnHttpRequestArgs e)
        {
            // Only the query string is passed on; the request path and body are not.
            _requestHandler.HandleResponse(e.Request.QueryString.ToString());
        }

        public void Initialise(int portNum, IServerRequestHandler handler)
        {
            _server.Port = portNum;
            _requestHandler = handler;
            _server.OnHttpRequest += new OnHttpRequestHandler(OnLocalRequestHandler);
            _server.Open();
        }

        public void StopListener()
        {
            _server.Close();
        }
    }
}
