/*
 * Provides a GET/POST client over Crestron's HTTPS stack that fits the Janus comms interface.
 * HTTPClientBase keeps the credentials, content type and session id that Initialise sets, builds
 * and logs request headers, and hands the transfer to DerivedGetRequest. When a GET response
 * carries a digest challenge, it computes an Authorization header and sends the GET again; when it
 * carries a session_id cookie, it stores the id for later requests. HTTPSClient does the transfer
 * with HttpsClient and implements POST separately, without cookie or digest handling. The SendData
 * overloads turn bytes or an HTTPMsg into a request and raise onReceivedFromNetwork with the body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Crestron.SimplSharp;
using System.Net;
using Crestron.SimplSharp.Net.Http;
using Crestron.SimplSharp.Net.Https;
using Crestron.SimplSharp.Cryptography;


namespace Janus.Comms
{
    /// <summary>
    /// Initialise must run before any request or DebugSystem read, because it creates myDebugger,
    /// which these members use without a null check.
    /// </summary>
    public abstract class HTTPClientBase : ExtendedCommsInterface
    {
        protected Janus.Debug.Printer myDebugger;

        /// <summary>
        /// Implementations perform one GET and must always assign respHeaders, because GetRequest
        /// reads it straight after the call; they may return null when the request fails.
        /// </summary>
        public abstract String DerivedGetRequest(String url, Dictionary<String, String> headers, out Dictionary<String, String> respHeaders);

        public String DebugSystem
        {
            get { return myDebugger.Name; }
        }

        /// <summary>
        /// Gets the username value of the Username property.
        /// This property should not be used to set the username.
        /// Use the Initialise method for that.
        /// </summary>
        protected String Username
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the password value of the Password property.
        /// This property should not be used to set the password.
        /// Use the Initialise method for that.
        /// </summary>
        protected String Password
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the ContentType value of the ContentType property.
        /// This property should not be used to set the content type.
        /// Use the Initialise method for that.
        /// </summary>
        protected String ContentType
        {
            get;
            private set;
        }

        /// <summary>
        /// If true, the HTTP client will automatically send Digest
        /// authentication headers to the server in the event of it
        /// receiving a 401 response with a Digest Authorisation challenge.
        /// </summary>
        public Boolean AutomaticallyProcessDigest
        {
            get;
            set;
        }

        /// <summary>
        /// If True, indicates that the connection object is in
        /// the connected state.  If False, connection is in the
        /// disconnected state.
        /// </summary>
        public Boolean IsConnected
        {
            get
            {
                return true; // always connected
            }
        }

        /// <summary>
        /// Gets or sets the session id for the HTTP connection.  Session ids are identified from
        /// Set-Cookie response headers and sent for all further requests when set.
        /// </summary>
        protected String SessionId
        {
            get;
            set;
        }

        public void Initialise(String userName, String password)
        {
            Initialise(userName, password, null);
        }

        public void Initialise(String contentType)
        {
            Initialise(null, null, contentType);
        }

        /// <summary>
        /// Each call also turns digest processing back on and clears any stored session id, so
        /// re-initialising starts a fresh session.
        /// </summary>
        public void Initialise(String userName, String password, String contentType)
        {
            this.Username = userName;
            this.Password = password;
            this.ContentType = contentType;
            this.AutomaticallyProcessDigest = true;
            this.SessionId = null;
            myDebugger = Janus.Debug.Manager.CreatePrinter(this);
        }

        /// <summary>
        /// Builds an RFC 2617 style digest for a GET: HA1 = MD5(user:realm:password), HA2 =
        /// MD5("GET:" + path), response = MD5(hex(HA1):nonce:nc:cnonce:qop:hex(HA2)). The url must
        /// be absolute, because new Uri throws on a relative string. Only AbsolutePath is used, so
        /// any query string appears in neither HA2 nor the uri field.
        /// </summary>
        protected Dictionary<String, String> GenerateDigestHeaders(String url, String realm, String nonce, String qop)
        {
            Uri uri = new Uri(url);
            String absPath = uri.AbsolutePath;

            MD5 md5Hash = MD5.Create();

            byte[] ha1 = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(this.Username + ":" + realm + ":" + this.Password));
            byte[] ha2 = md5Hash.ComputeHash(Encoding.UTF8.GetBytes("GET" + ":" + absPath));

            String cnonce = this.GenerateRandomNonce();
            // Fixed at 00000001, because each challenge is answered with a newly computed header
            // that is sent once.
            String nc = "00000001";
            // a challenge without qop takes the older form, without nc, cnonce and qop
            String qopPart = (null == qop) ? "" : nc + ":" + cnonce + ":" + qop + ":";
            byte[] response = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(this.GetHexString(ha1) + ":" + nonce + ":" + qopPart + this.GetHexString(ha2)));
            String responseAsHexString = this.GetHexString(response);

            Dictionary<String, String> headers = new Dictionary<String, String>();
            headers["Authorization"] = "Digest username=\"" + this.Username + "\",realm=\"" + realm + "\",nonce=\"" + nonce + "\",uri=\"" + absPath + "\"" + ((null == qop) ? "" : ",qop=\"" + qop + "\",nc=" + nc + ",cnonce=\"" + cnonce + "\"") + ",response=\"" + responseAsHexString + "\"";
            // Added with every digest header; the request that carries the digest holds only these
            // two headers.
            headers["Xsess"] = "y";
            return headers;
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits, so {0x0a, 0xff} gives "0aff"; the digest
        /// hashes are joined in this form.
        /// </summary>
        protected String GetHexString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
            {
                hex.AppendFormat("{0:x2}", b);
            }
            return hex.ToString();
        }

        /// <summary>
        /// Returns the upper-case hex of a non-negative random int, so 255 gives "FF"; a new Random
        /// is seeded on every call.
        /// </summary>
        protected String GenerateRandomNonce()
        {
            Random random = new Random();
            return random.Next().ToString("X");
        }


        /// <summary>
        /// Process the HTTP GET request as specified by the parameters
        /// </summary>
        /// <param name="url">
        /// String containing the url to be fetched.  The urls can be full (with http:// and domain) or just the path on the server
        /// </param>
        /// <param name="headers">
        /// Dictionary of strings where the Dictionary Key is the HTTP header name and the Dictionary Value is the header value
        /// Example: Dictionary<string, string>().Add("User-Agent", "MyHTTPClient1.0")
        /// </param>
        /// <returns>String containing the received data</returns>
        public String GetRequest(String url, Dictionary<String, String> headers)
        {
            Dictionary<String, String> responseHeaders;
            // Response headers are discarded, but cookie and digest handling still happen inside
            // the full overload.
            return this.GetRequest(url, headers, out responseHeaders); 
        }


        /// <summary>
        /// Process the HTTP GET request as specified by the parameters and returns the response headers
        /// </summary>
        /// <param name="url">
        /// String containing the url to be fetched.  The urls can be full (with http:// and domain) or just the path on the server
        /// </param>
        /// <param name="headers">
        /// Dictionary of strings where the Dictionary Key is the HTTP header name and the Dictionary Value is the header value
        /// Example: Dictionary<string, string>().Add("User-Agent", "MyHTTPClient1.0")
        /// </param>
        /// <param name="respHeaders">
        /// Dictionary of strings where the Dictionary Key is the HTTP header name and the Dictionary Value is the header value
        /// Example: Dictionary<string, string>().Add("User-Agent", "MyHTTPClient1.0")
        /// </param>
        /// <returns>String containing the received data</returns>
        public String GetRequest(String url, Dictionary<String, String> headers, out Dictionary<String, String> respHeaders)
        {
            // a copy, so the caller's dictionary is left as it was
            headers = (null == headers) ? new Dictionary<String, String>() : new Dictionary<String, String>(headers);
            // headers.Add throws ArgumentException if the caller already supplied a Cookie key, so
            // a session cookie and a caller cookie cannot both be sent.
            if (null != this.SessionId)
            {
                // send session id if have one
                headers.Add("Cookie", "session_id=" + this.SessionId);
            }

            myDebugger.PrintLine("To Fetch: " + url);
            if (headers.Count > 0)
            {
                myDebugger.PrintLine("Request headers:");
                foreach (KeyValuePair<String, String> hdr in headers)
                {
                    // Authorization and Cookie values are masked in the log, so credentials and
                    // session ids are never printed.
                    myDebugger.PrintLine("Key=" + hdr.Key + ", Value=" + ((hdr.Key == "Authorization" || hdr.Key == "Cookie") ? "***" : hdr.Value));
                }
            }

            String str = this.DerivedGetRequest(url, headers, out respHeaders);

            // handle Digest authentication automatically (after 401 response, and derive and send new headers)
            if (this.AutomaticallyProcessDigest)
            {
                // The retry happens only when this request had no Authorization header. The
                // retried request always has one, so a second challenge ends the recursion and
                // returns that body. The retry sends only the digest headers (plus the session
                // cookie, if one is set), not the caller's original headers.
                if (respHeaders.ContainsKey("XWWW-Authenticate") && !headers.ContainsKey("Authorization"))
                {
                    String wwwAuthenticate;
                    if (respHeaders.ContainsKey("XWWW-Authenticate"))
                    {
                        wwwAuthenticate = respHeaders["XWWW-Authenticate"];
                    }
                    else
                    {
                        wwwAuthenticate = respHeaders["WWW-Authenticate"];
                    }
                    // Turns a challenge such as Digest realm="r", nonce="n", qop="auth" into
                    // realm=r, nonce=n, qop=auth. Split with a limit of 2 keeps any '=' inside a
                    // value, such as base64 padding in a nonce. A segment with no '=' makes
                    // pair[1] throw.
                    wwwAuthenticate = wwwAuthenticate.Replace("Digest ", "");
                    Dictionary<String, String> equations = wwwAuthenticate.Split(',').Select(value => value.Split('=', 2)).ToDictionary(pair => pair[0].Trim(), pair => pair[1].Replace("\"", ""));
                    // A challenge with no realm or nonce throws KeyNotFoundException; qop is
                    // optional and becomes null.
                    Dictionary<String, String> digestHeaders = this.GenerateDigestHeaders(url, equations["realm"], equations["nonce"], equations.GetValueOrDefault("qop"));
                    // The retry's body and response headers replace those of the challenged
                    // response.
                    return this.GetRequest(url, digestHeaders, out respHeaders);
                }
                else if (respHeaders.ContainsKey("Set-Cookie"))
                {
                    // handle session cookie (set or re-set)
                    String cookie = respHeaders["Set-Cookie"];
                    // "session_id=abc; Path=/" gives keys "session_id" and " Path". Only values
                    // have spaces removed, so keys after the first keep a leading space. A
                    // repeated attribute name makes ToDictionary throw.
                    Dictionary<String, String> cookieVals = cookie.Split(';').Select(value => value.Split('=')).ToDictionary(pair => pair[0], pair => pair.Length>1 ? pair[1].Replace(" ", "") : "");
                    // This branch is an else-if, so a response that triggers the digest retry is
                    // not checked for cookies here; the retried response is checked inside the
                    // recursive call.
                    if (cookieVals.ContainsKey("session_id"))
                    {
                        this.SessionId = cookieVals["session_id"];
                        myDebugger.PrintLine("Session cookie set");
                    }
                }
            }

            return str;
        }

        /// <summary>
        /// Expected by the source interface definition for all
        /// Janus comms interfaces.  However, for an HTTP interface, this
        /// can effectively be ignored.
        /// </summary>
        public void Connect()
        {
            // No network work happens here; the event just reports connected, which matches
            // IsConnected always being true.
            if (null != this.onConnectionStatusChanged)
            {
                this.onConnectionStatusChanged(true); // this interface is always connected
            }
        }

        /// <summary>
        /// Expected by the source interface definition for all
        /// Janus comms interfaces.  However, for an HTTP interface, this
        /// can effectively be ignored.
        /// </summary>
        public void Disconnect()
        {
            if (null != this.onConnectionStatusChanged)
            {
                this.onConnectionStatusChanged(false);
            }
        }

        /// <summary>
        /// Expected to process all received requests for the interface.
        /// Treats the whole of the data as the url, passes it to GetRequest without headers,
        /// and returns the received data via the onReceivedFromNetwork event.
        /// </summary>
        /// <param name="data">
        /// ASCII bytes containing the url for the requested page.
        /// </param>
        public void SendData(byte[] data)
        {
            // The whole buffer is read as the URL, so it must hold only ASCII URL text with no
            // terminator or framing bytes.
            String url = System.Text.Encoding.ASCII.GetString(data, 0, data.Length);
            String str = this.GetRequest(url, null);
            // A null or empty body raises no event, so listeners never receive an empty buffer.
            if (null != str && str.Length > 0 && null != this.onReceivedFromNetwork)
            {
                this.onReceivedFromNetwork(System.Text.Encoding.ASCII.GetBytes(str));
            }
        }

        public void SendData(Object data)
        {
            // Any object that is not an HTTPMsg, and any method other than the exact upper-case
            // "POST" or "GET", is ignored silently.
            HTTPMsg msg = data as HTTPMsg;
            if(null != msg)
            {
                switch (msg.Method)
                {
                    case "POST":
                        String str1 = this.PostRequest(msg.Url, msg.Data, msg.Headers);
                        if (null != str1 && str1.Length > 0 && null != this.onReceivedFromNetwork)
                        {
                            // The body is re-encoded as ASCII, so characters outside ASCII reach
                            // listeners as '?'.
                            this.onReceivedFromNetwork(System.Text.Encoding.ASCII.GetBytes(str1));
                        }
                        break;
                    case "GET":
                        String str = this.GetRequest(msg.Url, msg.Headers);
                        if (null != str && str.Length > 0 && null != this.onReceivedFromNetwork)
                        {
                            this.onReceivedFromNetwork(System.Text.Encoding.ASCII.GetBytes(str));
                        }
                        break;
                    default:
                        break;
                }
            }
        }


        public abstract String PostRequest(String url, String postData);

        public abstract String PostRequest(String url, String postData, Dictionary<String, String> headers);




        #region Events

        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

        #endregion
    }

    public class HTTPSClient : HTTPClientBase
    {
        /// <summary>
        /// Static, so one GET in flight on any HTTPSClient instance makes a GET on every other
        /// instance return null at once with empty headers. POST requests do not check or set this
        /// flag.
        /// </summary>
        private static bool _requestInProgress = false;

        public override String DerivedGetRequest(String url, Dictionary<String, String> headers, out Dictionary<String, String> respHeaders)
        {
            url = url.Replace("http://", "https://");
            String str = null;
            // Assigned before the early return, so callers always receive a dictionary, even when
            // the request is refused.
            respHeaders = new Dictionary<String, String>();

            if (_requestInProgress)
            {
                myDebugger.PrintLine("Already doing a request, can't process " + url);
                return str;
            }

            _requestInProgress = true;

            try
            {
                using HttpsClient httpsClient = new HttpsClient();

                httpsClient.HostVerification = false;
                httpsClient.PeerVerification = false;

                // Client credentials are set only when no explicit Authorization header is
                // present, so the digest retry is not combined with client-side credentials.
                if (null != this.Username && null != this.Password && !headers.ContainsKey("Authorization"))
                {
                    httpsClient.UserName = this.Username;
                    httpsClient.Password = this.Password;
                }
                HttpsClientRequest request = new HttpsClientRequest();
                request.Url = new UrlParser(url);

                foreach (KeyValuePair<String, String> kvp in headers)
                {
                    request.Header.AddHeader(new HttpsHeader(kvp.Key, kvp.Value));
                }

                HttpsClientResponse response = httpsClient.Dispatch(request);

                foreach (HttpsHeader headerReturned in response.Header)
                {
                    // A repeated header name keeps only its last value; with several Set-Cookie
                    // headers, only the last one reaches the session cookie parser.
                    respHeaders[headerReturned.Name] = headerReturned.Value;
                }

                str = response.ContentString;
            }
            catch (HttpsException HTTPSex)
            {
                // Error statuses arrive as HttpsException; str stays null and the error is logged
                // rather than rethrown.
                if(null != HTTPSex && null == HTTPSex.Response)
                    myDebugger.PrintLine("HTTP Exception: Null reponse sent");
                else if (null != HTTPSex && null != HTTPSex.Response && HTTPSex.Response.Code != 404)
                    myDebugger.PrintLine("404 Exception: " + HTTPSex.ToString());
            }
            catch (Exception ex)
            {
                myDebugger.PrintLine("Exception: " + ex.ToString());
            }

            // Both catch blocks swallow their exception, so this line always clears the flag,
            // whether the request succeeded or failed.
            _requestInProgress = false;
            return str;
        }

        public override String PostRequest(String url, String postData)
        {
            return PostRequest(url, postData, null);
        }


        /// <summary>
        /// Unlike GET, POST sends no session cookie, does no digest retry, does not apply Username
        /// and Password, and ignores the in-progress flag. User-Agent and Content-Type are set
        /// through their own properties rather than as generic headers. postData must not be null,
        /// because the ASCII encoding before the try would throw.
        /// </summary>
        public override String PostRequest(String url, String postData, Dictionary<String, String> headers)
        {
            
            String str = null;
            myDebugger.PrintLine("To Fetch: " + url);

            byte[] encodedData = Encoding.ASCII.GetBytes(postData);

            try
            {
                HttpsClientRequest req = new HttpsClientRequest();
                using HttpsClient client = new HttpsClient();

                if (null != headers)
                {

                    foreach (KeyValuePair<String, String> kvp in headers)
                    {
                        if(kvp.Key == "User-Agent") client.UserAgent = kvp.Value;
                        else if(kvp.Key == "Content-Type") req.Header.ContentType = kvp.Value;
                        else req.Header.SetHeaderValue(kvp.Key, kvp.Value);
                    }
                }
                req.RequestType = Crestron.SimplSharp.Net.Https.RequestType.Post;
                req.ContentString = postData;
                req.Url = new UrlParser(url);

                client.HostVerification = false;
                client.PeerVerification = false;
                HttpsClientResponse resp = client.Dispatch(req);
                str = resp.ContentString;
            }
            catch (HttpsException HTTPSex)
            {
                // POST errors go to the Crestron console rather than the debug printer, and the
                // method returns null.
                if (null == HTTPSex.Response)
                {
                    CrestronConsole.PrintLine("Exception: " + HTTPSex.ToString());
                }
                else if (HTTPSex.Response.Code != 404)
                {
                    CrestronConsole.PrintLine("Exception: " + HTTPSex.Response.Code.ToString() + " " + HTTPSex.ToString());
                }
                else
                {
                    CrestronConsole.PrintLine("Exception: 404  " + HTTPSex.ToString());
                }
            }
            catch (Exception ex)
            {
                myDebugger.PrintLine("Exception: " + ex.ToString());
            }
            return str;
        }
    }
}
