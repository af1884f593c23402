/*
 * Serves HTTP on a background thread, one request per connection. Serve accepts a connection and
 * wraps it in TLS when a certificate exists. It then parses the request with Read, records it, and
 * writes the reply built by the test's function with Content-Length and Connection: close added.
 * Dispose stops the listener; the blocked accept then throws and the thread ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Janus.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1, over TLS with a self-signed certificate when asked: answers each
    /// request with what the test's function gives (status line and headers, body), one request a
    /// connection, and keeps the requests it saw.
    /// </summary>
    internal class TestServer : IDisposable
    {
        public class Request
        {
            public string Method;
            public string Path;
            public string Body;
            /// <summary>
            /// Header names match without regard to case, so tests can look up a header however the
            /// client spelled it.
            /// </summary>
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Port 0 lets the system pick a free port, which Url reads back after Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Func<Request, (string Head, string Body)> _respond;
        private readonly X509Certificate2 _certificate;
        private readonly List<Request> _requests = new List<Request>();

        public TestServer(Func<Request, (string Head, string Body)> respond, bool tls = false)
        {
            _respond = respond;
            if (tls)
            {
                // Valid from a day before now to a day after, so the certificate is current while
                // the test runs.
                CertificateRequest request = new CertificateRequest("CN=127.0.0.1", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                _certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            }
            _listener.Start();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public string Url
        {
            get { return (_certificate == null ? "http" : "https") + "://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public List<Request> Requests
        {
            // Returns a copy under the lock, since Serve adds requests from its own thread.
            get { lock (_requests) return new List<Request>(_requests); }
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private void Serve()
        {
            while (true)
            {
                // IO and TLS handshake failures, such as a client closing early, drop only that
                // connection, and the loop waits for the next one.
                try
                {
                    // Disposing the client after the reply closes the connection, which matches
                    // the Connection: close header.
                    using (TcpClient client = _listener.AcceptTcpClient())
                    {
                        Stream stream = client.GetStream();
                        if (_certificate != null)
                        {
                            SslStream tls = new SslStream(stream);
                            tls.AuthenticateAsServer(_certificate);
                            stream = tls;
                        }
                        Request request = Read(stream);
                        lock (_requests) _requests.Add(request);
                        (string head, string body) = _respond(request);
                        // Content-Length counts UTF-8 bytes, not characters, so bodies with
                        // non-ASCII text keep the right length.
                        byte[] answer = Encoding.UTF8.GetBytes("HTTP/1.1 " + head + "\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) +
                            "\r\nConnection: close\r\n\r\n" + body);
                        stream.Write(answer, 0, answer.Length);
                        stream.Flush();
                    }
                }
                catch (Exception e) when (e is SocketException || e is InvalidOperationException)
                {
                    // Stopping the listener makes accept throw one of these, which ends the
                    // thread.
                    return;
                }
                catch (Exception e) when (e is IOException || e is System.Security.Authentication.AuthenticationException)
                {
                }
            }
        }

        private static Request Read(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            // Reads one byte at a time until the blank line that ends the head, so no body bytes
            // are consumed. Each byte becomes one char, which holds for ASCII heads. End of stream
            // first throws IOException, and Serve skips that connection.
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b == -1)
                {
                    throw new IOException("closed");
                }
                head.Append((char)b);
            }
            // Dropping empty entries removes the trailing blank lines. The first line gives the
            // method and the path.
            string[] lines = head.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
            Request request = new Request();
            request.Method = lines[0].Split(' ')[0];
            request.Path = lines[0].Split(' ')[1];
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                // The value is whatever follows the first colon, trimmed. A repeated header keeps
                // its last value.
                request.Headers[lines[i].Substring(0, colon)] = lines[i].Substring(colon + 1).Trim();
            }
            string length;
            // Without Content-Length the body is empty. The loop is needed because one Read may
            // return fewer bytes than requested.
            byte[] body = new byte[request.Headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0];
            for (int read = 0; read < body.Length;)
            {
                read += stream.Read(body, read, body.Length - read);
            }
            request.Body = Encoding.UTF8.GetString(body);
            return request;
        }
    }
}
