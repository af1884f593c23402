/*
 * Thrown by the debug manager when a printer name contains a space.
 */
using System;

namespace Janus.Debug
{
    [Serializable]
    public class PrinterNameException: System.ApplicationException
    {
        public PrinterNameException ()
        {}

        public PrinterNameException (string message) : base( message ) 
        {}
    }
}
