/*
 * Writes named, filtered debug lines to the Crestron console. Text goes out only when both
 * Manager.Enabled and Manager.PrinterEnabled for this printer's name are true. PrintLine adds the
 * name and the current tick count as a prefix, while Print adds only the name.
 */
using System.Diagnostics;
using Crestron.SimplSharp;

namespace Janus.Debug
{
    public class Printer
    {
        string _name = null;
        public string Name
        {
            get { return _name; }
        }

        public Printer(string name)
        {
            _name = name;
        }

        /// <summary>
        /// The finalizer hands this instance back to Manager when it is garbage-collected, so that
        /// removal happens at a time the code does not control.
        /// </summary>
        ~Printer()
        {
            Manager.DestroyPrinter(this);
        }

        public void Enable()
        {
            Manager.EnablePrinter(_name);
        }

        public void PrintLine(string format, params object[] args)
        {
            PrintLine(string.Format(format, args));
        }

        public void PrintLine(string toPrint)
        {
            // The prefix and any format arguments are built before the enabled check, so their
            // cost is paid even when nothing is printed.
            string printString = _name + " (" + CrestronEnvironment.TickCount + "): " + toPrint;
            if (Manager.Enabled && Manager.PrinterEnabled(_name))
            {
                CrestronConsole.PrintLine(printString);
            }
        }

        public void Print(string toPrint)
        {
            string printString = _name + ": " + toPrint;
            if (Manager.Enabled && Manager.PrinterEnabled(_name))
            {
                CrestronConsole.Print(printString);
            }
        }
    }
}
