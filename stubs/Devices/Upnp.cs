// Stand-in for a UPnP device (a device, not rebuilt): answers each M-SEARCH datagram on
// 127.0.0.1:1900 whose ST is ssdp:all, upnp:rootdevice or its device type with "HTTP/1.1 200 OK"
// and the LOCATION of its description, which it serves at http://127.0.0.1:HTTPPORT/description.xml.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Devices
{
    public class Upnp
    {
        private const string DeviceType = "urn:schemas-upnp-org:device:MediaRenderer:1";

        private const string Description =
            "<?xml version=\"1.0\"?>\r\n" +
            "<root xmlns=\"urn:schemas-upnp-org:device-1-0\">\r\n" +
            "  <specVersion><major>1</major><minor>0</minor></specVersion>\r\n" +
            "  <device>\r\n" +
            "    <deviceType>" + DeviceType + "</deviceType>\r\n" +
            "    <friendlyName>Stand-in renderer</friendlyName>\r\n" +
            "    <manufacturer>Stand-in maker</manufacturer>\r\n" +
            "    <manufacturerURL>http://127.0.0.1/</manufacturerURL>\r\n" +
            "    <modelDescription>UPnP device stand-in</modelDescription>\r\n" +
            "    <modelName>StandIn</modelName>\r\n" +
            "    <modelNumber>1.0</modelNumber>\r\n" +
            "    <serialNumber>0001</serialNumber>\r\n" +
            "    <UDN>uuid:00000000-0000-0000-0000-000000000001</UDN>\r\n" +
            "  </device>\r\n" +
            "</root>\r\n";

        private readonly int _httpPort;
        private readonly UdpClient _ssdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1900));
        private readonly HttpListener _http = new HttpListener();

        public Upnp(int httpPort)
        {
            _httpPort = httpPort;
            _http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
        }

        public void Start()
        {
            _http.Start();
            Console.WriteLine("upnp: M-SEARCH on 127.0.0.1:1900, description on http://127.0.0.1:" + _httpPort + "/description.xml");
            Run(AnswerSearches);
            Run(ServeDescription);
        }

        public void Stop()
        {
            _ssdp.Close();
            _http.Close();
        }

        private static void Run(ThreadStart work)
        {
            Thread thread = new Thread(work);
            thread.IsBackground = true;
            thread.Start();
        }

        private void AnswerSearches()
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    string search = Encoding.ASCII.GetString(_ssdp.Receive(ref from));
                    string target = search.Split("\r\n").Where(line => line.StartsWith("ST:", StringComparison.OrdinalIgnoreCase))
                        .Select(line => line.Substring(3).Trim()).FirstOrDefault();
                    if (search.StartsWith("M-SEARCH") && (target == "ssdp:all" || target == "upnp:rootdevice" || target == DeviceType))
                    {
                        Console.WriteLine("upnp: M-SEARCH from " + from);
                        // The answer carries only CACHE-CONTROL and LOCATION, while the UPnP
                        // device architecture also requires EXT, SERVER, ST and USN in a search
                        // response.
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\n" +
                            "LOCATION: http://127.0.0.1:" + _httpPort + "/description.xml\r\n\r\n");
                        _ssdp.Send(answer, answer.Length, from);
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        private void ServeDescription()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = _http.GetContext();
                    Console.WriteLine("upnp: GET " + context.Request.Url.AbsolutePath);
                    if (context.Request.Url.AbsolutePath == "/description.xml")
                    {
                        byte[] body = Encoding.UTF8.GetBytes(Description);
                        context.Response.ContentType = "text/xml";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
            {
            }
        }
    }
}
