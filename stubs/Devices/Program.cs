// Stand-in devices, not the real hardware: `switcher PORT` is the matrix switcher on
// 127.0.0.1:PORT, `upnp HTTPPORT` a UPnP device. Runs until it is stopped (Ctrl+C).
using System;
using System.Threading;

namespace Devices
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length == 2 && args[0] == "switcher" && int.TryParse(args[1], out port))
            {
                new Switcher(port).Start();
            }
            else if (args.Length == 2 && args[0] == "upnp" && int.TryParse(args[1], out port))
            {
                new Upnp(port).Start();
            }
            else
            {
                Console.WriteLine("usage: switcher PORT | upnp HTTPPORT");
                return 1;
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
