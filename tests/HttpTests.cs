/*
 * Exercises the HTTP and HTTPS clients, a queued HTTP message and the HTTP server. Each test
 * starts a TestServer whose function builds each reply and records what arrived, then checks both
 * what the client returned and what the server saw. The digest and cookie tests rely on one client
 * carrying state across calls. The server test needs StopListener to take effect before its second
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Janus.Comms;
using Janus.MessageHandler;
using Xunit;

namespace Janus.Tests
{
    public class HttpTests
    {
        /// <summary>
        /// Null user and password give a client without credentials. Only the digest test passes
        /// real ones.
        /// </summary>
        private static HTTPClient Client(string user = null, string password = null)
        {
            HTTPClient client = new HTTPClient();
            client.Initialise(user, password);
            return client;
        }

        /// <summary>
        /// Lowercase hex MD5 of the UTF-8 text, the form in which the digest values are compared.
        /// </summary>
        private static string Md5(string text)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        [Fact]
        public void GetRequestSendsHeadersAndReturnsBodyAndHeaders()
        {
            // The head is the status line followed by raw header lines joined with CRLF.
            // TestServer appends Content-Length and Connection itself.
            using (TestServer server = new TestServer(request => ("200 OK\r\nX-Reply: yes\r\nContent-Type: text/plain", "hello")))
            {
                Dictionary<string, string> responseHeaders;
                string body = Client().GetRequest(server.Url + "/page", new Dictionary<string, string> { { "X-Request", "1" } }, out responseHeaders);

                Assert.Equal("hello", body);
                Assert.Equal("yes", responseHeaders["X-Reply"]);
                Assert.Equal("text/plain", responseHeaders["Content-Type"]);
                Assert.Equal("/page", server.Requests[0].Path);
                Assert.Equal("1", server.Requests[0].Headers["X-Request"]);
            }
        }

        [Fact]
        public void GetRequestAnswersADigestChallenge()
        {
            // A request without a Digest Authorization header gets a 401 challenge. Only /secure
            // adds qop=auth, so both response formulas are exercised.
            Func<TestServer.Request, (string, string)> respond = request =>
            {
                string authorization;
                bool withQop = request.Path == "/secure";
                if (!request.Headers.TryGetValue("Authorization", out authorization) || !authorization.StartsWith("Digest "))
                {
                    return ("401 Unauthorized\r\nXWWW-Authenticate: Digest realm=\"switch\", nonce=\"n0nce==\"" + (withQop ? ", qop=\"auth\"" : ""), "");
                }
                // Takes the text after the 'Digest ' prefix and splits it into comma-separated
                // pairs. Each pair is split at its first equals sign only, so the nonce keeps its
                // trailing '==', and quotes are stripped from the values.
                Dictionary<string, string> fields = authorization.Substring(7).Split(',')
                    .Select(field => field.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1].Trim('"'));
                // HA1 hashes user:realm:password and HA2 hashes method:path. With qop the response
                // also takes nc, cnonce and auth; without it the response is HA1:nonce:HA2.
                string ha1 = Md5("user:switch:secret");
                string ha2 = Md5("GET:" + request.Path);
                string expected = withQop ? Md5(ha1 + ":n0nce==:" + fields["nc"] + ":" + fields["cnonce"] + ":auth:" + ha2) : Md5(ha1 + ":n0nce==:" + ha2);
                return fields["username"] == "user" && fields["response"] == expected ? ("200 OK", "welcome") : ("403 Forbidden", "");
            };
            using (TestServer server = new TestServer(respond))
            {
                Assert.Equal("welcome", Client("user", "secret").GetRequest(server.Url + "/secure", null));
                Assert.Equal("welcome", Client("user", "secret").GetRequest(server.Url + "/older", null));
                // Four requests in all: each fresh client is challenged once and then retries with
                // credentials.
                Assert.Equal(4, server.Requests.Count);
            }
        }

        [Fact]
        public void GetRequestSendsTheSessionCookieBack()
        {
            // Only /login sets session_id, while the other pages set lang=en.
            using (TestServer server = new TestServer(request => ("200 OK\r\nSet-Cookie: " + (request.Path == "/login" ? "session_id=abc123; Path=/" : "lang=en"), "ok")))
            {
                HTTPClient client = Client();
                Dictionary<string, string> headers = new Dictionary<string, string>();
                client.GetRequest(server.Url + "/login", headers);
                client.GetRequest(server.Url + "/status", headers);
                client.GetRequest(server.Url + "/status", headers);

                Assert.False(server.Requests[0].Headers.ContainsKey("Cookie"));
                // The third request still carries only session_id. The lang cookie set by /status
                // is not sent back.
                Assert.Equal("session_id=abc123", server.Requests[2].Headers["Cookie"]);
                // The caller's header dictionary stays empty, so the cookie must reach the request
                // some other way.
                Assert.Empty(headers);
            }
        }

        [Fact]
        public void PostRequestSendsBodyAndContentTypeAndGivesTheCodeOfAnEmptyAnswer()
        {
            using (TestServer server = new TestServer(request => ("201 Created", "")))
            {
                string answer = Client().PostRequest(server.Url + "/items", "name=one", new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } });

                // When the response body is empty, PostRequest returns the status code as text.
                Assert.Equal("201", answer);
                Assert.Equal("POST", server.Requests[0].Method);
                Assert.Equal("name=one", server.Requests[0].Body);
                Assert.Equal("application/x-www-form-urlencoded", server.Requests[0].Headers["Content-Type"]);
            }
        }

        [Fact]
        public void QueuedHttpMsgIsPostedAndItsAnswerReachesTheQueue()
        {
            // The reply ends with a newline because LineHandler only takes a reply once a full
            // line has arrived.
            using (TestServer server = new TestServer(request => ("200 OK", "posted " + request.Body + "\n")))
            {
                LineHandler handler = new LineHandler();
                // The HTTP client serves as the handler's link. The response body to the queued
                // message therefore ends up in OnHandleInput and so in Replies.
                handler.Initialize(Client());
                handler.OpenComms();

                HTTPMsg msg = new HTTPMsg();
                msg.Url = server.Url + "/command";
                msg.Method = HTTPMsg.POST;
                msg.Data = "power=on";
                handler.AddMessage(new MessageItem(msg));

                // The reply arrives asynchronously, so the test polls for up to five seconds.
                Assert.True(SpinWait.SpinUntil(() => handler.Replies.Count > 0, 5000));
                Assert.Equal("posted power=on", handler.Replies[0]);
            }
        }

        [Fact]
        public void HttpsClientGetsAndPostsOverTlsWithASelfSignedCertificate()
        {
            using (TestServer server = new TestServer(request => ("200 OK", request.Method + " " + request.Path + " " + request.Body), tls: true))
            {
                HTTPSClient client = new HTTPSClient();
                // The test expects both requests to succeed against the server's self-signed
                // certificate with this null argument.
                client.Initialise(null);

                // The server echoes method, path and body. The trailing space stands for the empty
                // GET body.
                Assert.Equal("GET /status ", client.GetRequest(server.Url + "/status", null));
                Assert.Equal("POST /set level=3", client.PostRequest(server.Url + "/set", "level=3"));
            }
        }

        /// <summary>
        /// Records each query string the server passes on. Add is locked because the server may
        /// call it from another thread.
        /// </summary>
        private class QueryHandler : IServerRequestHandler
        {
            public readonly List<string> Queries = new List<string>();

            public void HandleResponse(string response)
            {
                lock (Queries) Queries.Add(response);
            }
        }

        [Fact]
        public void HttpServerHandsTheQueryOnUntilItStops()
        {
            int port = Ports.Free();
            QueryHandler handler = new QueryHandler();
            HTTPServer server = new HTTPServer();
            server.Initialise(port, handler);

            // The handler receives only the query string, without the path or the question mark.
            Assert.NotNull(Client().GetRequest("http://127.0.0.1:" + port + "/event?input=3&state=on", null));
            Assert.Equal(new[] { "input=3&state=on" }, handler.Queries);

            server.StopListener();
            // Once the listener has stopped, GetRequest returns null instead of throwing, and the
            // handler records nothing more.
            Assert.Null(Client().GetRequest("http://127.0.0.1:" + port + "/event?input=4", null));
            Assert.Single(handler.Queries);
        }
    }
}
