// Stand-in for the Crestron SIMPL# SDK (the controller's library, the host): only the members
// that src/ uses from Crestron.SimplSharp.Net.Https, doing real HTTPS through System.Net.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Crestron.SimplSharp.Net.Http;

namespace Crestron.SimplSharp.Net.Https
{
    /// <summary>
    /// Imitates the library's HTTPS client on top of the HTTP one. Dispatch reuses the inherited
    /// Send, which accepts any certificate when either verification flag is false. It wraps the
    /// response headers as HttpsHeader and a failed send as an HttpsException whose Response is
    /// null.
    /// </summary>
    public enum RequestType
    {
        Get,
        Post
    }

    public class HttpsHeader : HttpHeader
    {
        public HttpsHeader(string name, string value) : base(name, value)
        {
        }
    }

    public class HttpsClientRequest
    {
        public HttpsClientRequest()
        {
            Header = new HttpHeaders();
        }

        public UrlParser Url { get; set; }
        public HttpHeaders Header { get; private set; }
        public RequestType RequestType { get; set; }
        public string ContentString { get; set; }
    }

    public class HttpsClientResponse
    {
        public int Code { get; internal set; }
        public string ContentString { get; internal set; }
        public IEnumerable<HttpsHeader> Header { get; internal set; }
    }

    /// <summary>
    /// Thrown when no response came; Response is then null.
    /// </summary>
    public class HttpsException : Exception
    {
        public HttpsException(string message, HttpsClientResponse response, Exception inner) : base(message, inner)
        {
            Response = response;
        }

        public HttpsClientResponse Response { get; private set; }
    }

    /// <summary>
    /// As HttpClient over TLS; with HostVerification or PeerVerification false any certificate is
    /// accepted.
    /// </summary>
    public class HttpsClient : Crestron.SimplSharp.Net.Http.HttpClient
    {
        public HttpsClient()
        {
            HostVerification = true;
            PeerVerification = true;
        }

        public bool HostVerification { get; set; }
        public bool PeerVerification { get; set; }

        public HttpsClientResponse Dispatch(HttpsClientRequest request)
        {
            try
            {
                HttpsClientResponse response = new HttpsClientResponse();
                response.Code = Send(request.Url, request.RequestType == RequestType.Post, request.Header, request.ContentString,
                    !HostVerification || !PeerVerification, out string content, out List<KeyValuePair<string, string>> headers);
                response.ContentString = content;
                response.Header = headers.Select(header => new HttpsHeader(header.Key, header.Value)).ToList();
                return response;
            }
            catch (HttpRequestException e)
            {
                throw new HttpsException(e.Message, null, e);
            }
        }
    }
}
