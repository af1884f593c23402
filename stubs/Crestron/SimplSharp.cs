// Stand-in for the Crestron SIMPL# SDK (the controller's library, the host): only the members
// that src/ uses from Crestron.SimplSharp, doing the real work through .NET.
global using System.Xml.Linq;

using System;
using System.Threading;

namespace Crestron.SimplSharp
{
    /// <summary>
    /// Text handed between the control system and a module.
    /// </summary>
    public class SimplSharpString
    {
        private readonly string _text;

        public SimplSharpString(string text)
        {
            _text = text;
        }

        public static implicit operator SimplSharpString(string text)
        {
            return new SimplSharpString(text);
        }

        public override string ToString()
        {
            return _text;
        }
    }

    /// <summary>
    /// The controller's console: standard output here.
    /// </summary>
    public static class CrestronConsole
    {
        public static void PrintLine(string text)
        {
            Console.WriteLine(text);
        }

        public static void Print(string text)
        {
            Console.Write(text);
        }

        /// <summary>
        /// There is no control system to ask, so the reply stays empty.
        /// </summary>
        public static void SendControlSystemCommand(string command, ref string response)
        {
        }
    }

    public static class CrestronEnvironment
    {
        public static int TickCount
        {
            get { return Environment.TickCount; }
        }
    }

    public delegate void CTimerCallbackFunction(object userSpecific);

    /// <summary>
    /// Fires once after dueTime ms, or after dueTime and then every repeatPeriod ms; Dispose stops it.
    /// </summary>
    public class CTimer : IDisposable
    {
        private readonly System.Threading.Timer _timer;

        public CTimer(CTimerCallbackFunction callback, long dueTime) :
            this(callback, null, dueTime, Timeout.Infinite)
        {
        }

        public CTimer(CTimerCallbackFunction callback, object userSpecific, long dueTime, long repeatPeriod)
        {
            _timer = new System.Threading.Timer(state => callback(state), userSpecific, dueTime, repeatPeriod);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}

namespace Crestron.SimplSharp.CrestronIO
{
}

namespace Crestron.SimplSharp.CrestronXmlLinq
{
}

namespace Crestron.SimplSharp.Cryptography
{
    public class MD5
    {
        private readonly System.Security.Cryptography.MD5 _md5 = System.Security.Cryptography.MD5.Create();

        public static MD5 Create()
        {
            return new MD5();
        }

        public byte[] ComputeHash(byte[] buffer)
        {
            return _md5.ComputeHash(buffer);
        }
    }
}
