// Stand-in for the Crestron SIMPL# SDK (the controller's library, the host): only the members
// that src/ uses from Crestron.SimplSharp.Net.Http, doing real HTTP through System.Net.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace Crestron.SimplSharp.Net.Http
{
    /// <summary>
    /// Imitates the controller library's HTTP client and server with System.Net. Dispatch hands
    /// each request to Send, which builds and disposes a new System.Net.Http client for every call.
    /// Send copies each Header entry onto the request, and puts an entry on the body's headers when
    /// the request refuses it and there is a body. It returns the status code, body and merged
    /// response headers, and a HttpRequestException becomes an HttpException. The server listens on
    /// a background thread and raises OnHttpRequest for each request before closing it.
    /// </summary>
    public enum RequestType
    {
        Get,
        Post
    }

    public class UrlParser
    {
        private readonly string _url;

        public UrlParser(string url)
        {
            _url = url;
        }

        public override string ToString()
        {
            return _url;
        }
    }

    public class HttpHeader
    {
        public HttpHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    /// <summary>
    /// A request's headers; ContentType applies to the body.
    /// </summary>
    public class HttpHeaders : IEnumerable<HttpHeader>
    {
        private readonly List<HttpHeader> _headers = new List<HttpHeader>();

        public string ContentType { get; set; }

        public void AddHeader(HttpHeader header)
        {
            _headers.Add(header);
        }

        public void SetHeaderValue(string name, string value)
        {
            _headers.RemoveAll(header => header.Name == name);
            _headers.Add(new HttpHeader(name, value));
        }

        public IEnumerator<HttpHeader> GetEnumerator()
        {
            return _headers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class HttpClientRequest
    {
        public HttpClientRequest()
        {
            Header = new HttpHeaders();
        }

        public UrlParser Url { get; set; }
        public HttpHeaders Header { get; private set; }
        public RequestType RequestType { get; set; }
        public string ContentString { get; set; }
    }

    public class HttpClientResponse
    {
        public int Code { get; internal set; }
        public string ContentString { get; internal set; }
        public IEnumerable<HttpHeader> Header { get; internal set; }
    }

    /// <summary>
    /// Thrown when no response came; Response is then null.
    /// </summary>
    public class HttpException : Exception
    {
        public HttpException(string message, HttpClientResponse response, Exception inner) : base(message, inner)
        {
            Response = response;
        }

        public HttpClientResponse Response { get; private set; }
    }

    /// <summary>
    /// Sends one request per Dispatch and returns the response whatever its status code.
    /// </summary>
    public class HttpClient : IDisposable
    {
        public HttpClient()
        {
            KeepAlive = true;
        }

        public string UserName { get; set; }
        public string Password { get; set; }
        public bool KeepAlive { get; set; }
        public string UserAgent { get; set; }

        public HttpClientResponse Dispatch(HttpClientRequest request)
        {
            try
            {
                HttpClientResponse response = new HttpClientResponse();
                response.Code = Send(request.Url, request.RequestType == RequestType.Post, request.Header, request.ContentString, false,
                    out string content, out List<KeyValuePair<string, string>> headers);
                response.ContentString = content;
                response.Header = headers.Select(header => new HttpHeader(header.Key, header.Value)).ToList();
                return response;
            }
            catch (HttpRequestException e)
            {
                throw new HttpException(e.Message, null, e);
            }
        }

        /// <summary>
        /// Does the exchange for both Dispatch forms; throws HttpRequestException when no response
        /// came.
        /// </summary>
        internal int Send(UrlParser url, bool post, HttpHeaders header, string body, bool anyCertificate,
            out string content, out List<KeyValuePair<string, string>> responseHeaders)
        {
            HttpClientHandler handler = new HttpClientHandler();
            handler.UseCookies = false;
            if (anyCertificate)
            {
                handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => true;
            }

            using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient(handler))
            using (HttpRequestMessage request = new HttpRequestMessage(post ? HttpMethod.Post : HttpMethod.Get, url.ToString()))
            {
                request.Headers.ConnectionClose = !KeepAlive;
                if (UserName != null && Password != null)
                {
                    request.Headers.TryAddWithoutValidation("Authorization",
                        "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + Password)));
                }
                if (UserAgent != null)
                {
                    request.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
                }
                if (body != null)
                {
                    request.Content = new StringContent(body, Encoding.UTF8);
                    if (header.ContentType != null)
                    {
                        request.Content.Headers.Remove("Content-Type");
                        request.Content.Headers.TryAddWithoutValidation("Content-Type", header.ContentType);
                    }
                }
                foreach (HttpHeader item in header)
                {
                    request.Headers.Remove(item.Name);
                    if (!request.Headers.TryAddWithoutValidation(item.Name, item.Value) && request.Content != null)
                    {
                        request.Content.Headers.Remove(item.Name);
                        request.Content.Headers.TryAddWithoutValidation(item.Name, item.Value);
                    }
                }

                using (HttpResponseMessage response = client.Send(request))
                {
                    content = response.Content.ReadAsStringAsync().Result;
                    responseHeaders = response.Headers.Concat(response.Content.Headers)
                        .Select(item => new KeyValuePair<string, string>(item.Key, string.Join(", ", item.Value)))
                        .ToList();
                    return (int)response.StatusCode;
                }
            }
        }

        public void Dispose()
        {
        }
    }

    public class HttpServerRequest
    {
        /// <summary>
        /// The query text, without '?'.
        /// </summary>
        public string QueryString { get; internal set; }
    }

    public class OnHttpRequestArgs : EventArgs
    {
        public HttpServerRequest Request { get; internal set; }
    }

    public delegate void OnHttpRequestHandler(object sender, OnHttpRequestArgs e);

    /// <summary>
    /// Listens on Port; each request raises OnHttpRequest and is then answered.
    /// </summary>
    public class HttpServer
    {
        private HttpListener _listener;

        public int Port { get; set; }

        public event OnHttpRequestHandler OnHttpRequest;

        public void Open()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://+:" + Port + "/");
            listener.Start();
            _listener = listener;
            Thread thread = new Thread(() => Listen(listener));
            thread.IsBackground = true;
            thread.Start();
        }

        private void Listen(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                OnHttpRequestArgs args = new OnHttpRequestArgs();
                args.Request = new HttpServerRequest();
                args.Request.QueryString = context.Request.Url.Query.TrimStart('?');
                if (null != OnHttpRequest)
                {
                    OnHttpRequest(this, args);
                }
                // The handler gets no response object here, unlike the library, whose request args
                // carry a Response for the reply, so every request is answered with an empty body
                // and the listener's default status.
                context.Response.Close();
            }
        }

        public void Close()
        {
            if (null != _listener)
            {
                _listener.Close();
                _listener = null;
            }
        }
    }
}
