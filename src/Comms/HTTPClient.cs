/*
 * Sends GET and POST requests with the Crestron HttpClient and returns the response body as text,
 * logging each step through myDebugger. Every call builds a fresh client and request and sorts the
 * caller's header entries into client settings or request headers. It then dispatches the request
 * synchronously and reads the body. No exception leaves these methods: HttpException and all other
 * exceptions are logged and the result stays null. Username and Password come from HTTPClientBase,
 * and only the GET path uses them.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net;
using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms
{
	public class HTTPClient : HTTPClientBase
	{
		/// <summary>
		/// Returns the body, or null when dispatch fails or yields no response. respHeaders is
		/// assigned before the try block, so the caller still gets an empty dictionary when the
		/// request throws.
		/// </summary>
		public override string DerivedGetRequest(string url, Dictionary<string, string> headers, out Dictionary<string, string> respHeaders)
		{
			myDebugger.PrintLine("DerivedGetRequest - Requesting URL: " + url);

			string dataResult = null;
			respHeaders = new Dictionary<string, string>();
			
			try
			{
				using HttpClient client = new HttpClient();
				

				// Credentials are applied only when both are set and the caller has not supplied
				// its own Authorization header. For example, Username "u", Password "p" and
				// headers {"Authorization": "Bearer x"} send only the header.
				if (Username != null && Password != null
					&& (headers == null || !headers.ContainsKey("Authorization")))
				{
					client.UserName = Username;
					client.Password = Password;
				}

				HttpClientRequest request = new HttpClientRequest();
				request.Url = new UrlParser(url);
				
				myDebugger.PrintLine("DerivedGetRequest - Parsed URL = " + request.Url);

				if (headers != null)
				{
					foreach (var entry in headers)
					{
						// "KeepAlive" is not sent on the wire; it switches the client setting. Any
						// value other than exactly "true", including "True", turns keep-alive off.
						if (entry.Key == "KeepAlive")
						{
							client.KeepAlive = (entry.Value == "true");
						}
						else
						{
							request.Header.AddHeader(new HttpHeader(entry.Key, entry.Value));
						}
					}
				}
				else
				{
					myDebugger.PrintLine("Headers are null");
				}

				HttpClientResponse response = client.Dispatch(request);

				if (response != null)
				{
					if (response.Header != null)
					{
						// The indexer assignment means a header name that repeats keeps its last
						// value instead of throwing a duplicate-key error.
						foreach (HttpHeader header in response.Header)
							respHeaders[header.Name] = header.Value;
					}
					else
					{
						myDebugger.PrintLine("Response has no headers");
					}
					dataResult = response.ContentString;
				}
			}
			catch (HttpException e)
			{
				if (e.Response == null)
					myDebugger.PrintLine("HTTP Exception: Null reponse sent");
				else
				{
					if (e.Response != null)
						myDebugger.PrintLine(e.Response.Code + " Exception: " + e.ToString());
				}
			}
			catch (Exception e)
			{
				myDebugger.PrintLine("Exception: " + e.ToString());
			}
			return dataResult;
		}
		
		public override string PostRequest( string url, string postData )
		{
			return PostRequest( url, postData, null );
		}
		
		/// <summary>
		/// Unlike the GET path, this applies no Username or Password, so callers needing
		/// authentication must pass it in headers.
		/// </summary>
		public override string PostRequest( string url, string postData, Dictionary<string, string> headers )
		{
			string dataResult = null;

			myDebugger.PrintLine( "To Fetch: " + url );
			
			byte[] pd = System.Text.Encoding.ASCII.GetBytes( postData );

			try
			{
				HttpClientRequest request = new HttpClientRequest();
				using HttpClient client = new HttpClient();
				
				myDebugger.PrintLine("PostRequest url=" + url);
				myDebugger.PrintLine("PostRequest postData=" + postData);

				if(null != headers)
				{
					foreach(var entry in headers)
					{
						// User-Agent and Content-Type go to their own properties. KeepAlive
						// follows the same "true"-only rule as in the GET path. Every other entry
						// uses SetHeaderValue, which replaces an earlier value of the same name.
						if (entry.Key == "User-Agent")
							client.UserAgent = entry.Value;
						else if(entry.Key == "Content-Type")
							request.Header.ContentType = entry.Value;
						else if (entry.Key == "KeepAlive")
							client.KeepAlive = (entry.Value == "true");
						else
							request.Header.SetHeaderValue(entry.Key, entry.Value);
					}
				}
				request.RequestType = RequestType.Post;
				request.ContentString = postData;

				request.Url = new UrlParser( url );

				HttpClientResponse res = client.Dispatch( request );

				myDebugger.PrintLine(res.ContentString);

                dataResult = res.ContentString;

				// An empty body is replaced by the status code as text, for example "204", so a
				// successful bodiless POST does not look like the null returned on failure.
				if (string.IsNullOrEmpty(dataResult))
				{
					dataResult = res.Code.ToString();
				}
			}
			catch (HttpException e)
			{
				if (e.Response == null)
				{
					myDebugger.PrintLine("HTTP Exception: Null reponse sent");
					myDebugger.PrintLine("Inner exception: " + (e.InnerException != null ? e.InnerException.ToString() : "null"));
				}
				else
				{
					if (e.Response != null)
					{
						myDebugger.PrintLine(e.Response.Code + " Exception: " + e.ToString());
						myDebugger.PrintLine("Inner exception: " + (e.InnerException != null ? e.InnerException.ToString() : "null"));
					}
				}
			}
			catch (Exception e)
			{
				myDebugger.PrintLine("Exception: " + e.ToString());
			}


            myDebugger.PrintLine("Got response: " + dataResult);
			return dataResult;
		}
	}
}
