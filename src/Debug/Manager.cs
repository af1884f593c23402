/*
 * Keeps a process-wide registry of named debug printers and whether each is enabled, with static
 * members that all go through one shared instance. CreatePrinter builds a name from a caller type
 * and an optional identifier, rejects names that contain a space, registers new names with the
 * current EnableDebugOnCreation value and counts the live printers per name. DestroyPrinter lowers
 * that count and unregisters the name when it reaches zero. EnablePrinter, DisablePrinter and
 * ConsoleCommand change the stored flags, and PrinterEnabled reads them. Every registry access
 * takes the shared Lock object, and the manager logs its own activity through a printer registered
 * under its own type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Janus.Debug
{

    public class Manager
    {
        /// <summary>
        /// Controls when creating a printer is announced: NEVER stays silent, ON_FIRST_INSTANCE
        /// logs only when a name is first registered, and EVERY_TIME logs on every creation.
        /// </summary>
        public enum DebugSubsystemMessages : int 
        {
            NEVER            = 0,
            ON_FIRST_INSTANCE= 1,
            EVERY_TIME       = 2
        }

        /// <summary>
        /// Maps each registered printer name to its enabled flag; PrinterEnabled reports this flag.
        /// </summary>
        private Dictionary<string, bool> _allPrinters;
        /// <summary>
        /// Counts the printers created per name, so a name stays registered until the last printer
        /// of that name is destroyed.
        /// </summary>
        private Dictionary<string, int> _livePrinters = new Dictionary<string, int> ();
        private Printer _debug;
        private DebugSubsystemMessages _debugSubsystemMessages = DebugSubsystemMessages.ON_FIRST_INSTANCE;
        private bool _enableDebugOnCreation = false;
        public static  DebugSubsystemMessages DebugSubMessages 
        {
            get { return Instance._debugSubsystemMessages; }
            set { Instance._debugSubsystemMessages = value; }
        }

        private bool _useHashCodeByDefault = false;
        public static  bool EnableDebugOnCreation 
        {
            get { return Instance._enableDebugOnCreation; }
            // The setters announce the change through the manager's own printer before storing it;
            // the new value only applies to names registered afterwards.
            set { Instance._debug.PrintLine("Setting EnableDebugOnCreation to - " + value); Instance._enableDebugOnCreation = value; }
        }

        /// <summary>
        /// When true, CreatePrinter(object) appends the caller's hash code in uppercase hex, so two
        /// instances of one type get separate names such as A.B[2F4A1C] instead of sharing A.B.
        /// </summary>
        public static  bool UseHashCodeByDefault 
        {
            get { return Instance._useHashCodeByDefault; }
            set { Instance._debug.PrintLine("Setting UseHashCodeByDefault to - " + value); Instance._useHashCodeByDefault = value; }
        }

        private object _lock;
        public object Lock
        {
        get { return _lock; }
        private set { _lock = value; }
        }

        private Manager()
        {
            _allPrinters = new Dictionary<string, bool> ();
            string name = GetType().FullName;
            _debug = new Printer (name);
            // The manager's own name is registered as disabled but is given no live count.
            _allPrinters.Add (name, false);
            Lock = new Object ();
        }

        /// <summary>
        /// The single instance, made with the class, so threads arriving first all see the same one.
        /// </summary>
        private static Manager Instance
        {
        get
        {
        if (_instance == null)
        {
            _instance = new Manager();
        }
        return _instance;
        }
        }

        /// <summary>
        /// Global switch exposed through Enabled; the registry methods here do not read it.
        /// </summary>
        private bool _enabled = true;
        public static bool Enabled
        {
        get { return Instance._enabled; }
        set { Instance._debug.PrintLine("Setting All Debug to - " + value); Instance._enabled = value; }
        }

        //
        // Public
        //
        public int AllPrintersCount()
        {
            // Counts every registered name, including the manager's own entry, so a fresh manager
            // reports 1.
            lock (Instance.Lock)
            {
                return _allPrinters.Count;
            }
        }

        public static int PrinterCount()
        {
            return Instance.AllPrintersCount ();
        }

        private static void ValidateName(string name)
        {
            // A name is valid only if splitting on a space yields a single part, so "A.B[1]"
            // passes while "A B" throws PrinterNameException.
            var parts = name.Split (' ');
            if (parts.Length != 1)
                throw new PrinterNameException ("The name: " + name + " is not valid as it contains space");
        }

        /// <summary>
        /// Named logger using the caller + hashcode
        /// </summary>
        public static Printer CreatePrinter(object caller)
        {
            if (UseHashCodeByDefault)
                return CreatePrinter (caller, caller.GetHashCode ().ToString ("X"));
            return CreatePrinter (caller, null);
        }

        /// <summary>
        /// Named logger using the caller + identifier
        /// </summary>
        public static Printer CreatePrinter(object caller, string identifier)
        {
            // ToString gives FullName, but for a generic type without the assembly names and their
            // spaces
            return CreatePrinter (caller.GetType ().ToString (), identifier);
        }

        /// <summary>
        /// Named logger using the callerName + identifier
        /// </summary>
        public static Printer CreatePrinter(string callerName, string identifier)
        {
            string nm;
            // For callerName "A.B" and identifier "1F" the name becomes "A.B[1F]"; a null
            // identifier leaves "A.B".
            if (identifier != null)
                nm = string.Format ("{0}[{1}]", callerName, identifier);
            else
                nm = callerName;

            ValidateName (nm);

            // The printer object is built before the lock is taken; only the registry updates
            // happen inside it.
            Printer t = new Printer (nm);

            lock (Instance.Lock)
            {
                // An existing name keeps its current enabled flag, so a second printer with the
                // same name inherits whatever was set for the first.
                if (!Instance._allPrinters.ContainsKey (nm))
                {
                    if (DebugSubMessages == DebugSubsystemMessages.ON_FIRST_INSTANCE)
                        Instance._debug.PrintLine ("Creating Logger - " + nm);
                    Instance._allPrinters.Add (nm, EnableDebugOnCreation);
                }
                // Absent names count as zero, so the first creation stores 1 and each later one
                // adds 1.
                Instance._livePrinters [nm] = Instance._livePrinters.GetValueOrDefault (nm) + 1;
            }

            // This announcement runs after the lock is released.
            if (DebugSubMessages == DebugSubsystemMessages.EVERY_TIME)
                Instance._debug.PrintLine ("Creating Logger - " + nm);

            return t;
        }

        /// <summary>
        /// Removes the printer's name from the management list once no printer of that name
        /// lives.
        /// </summary>
        /// <param name="printer">Printer.</param>
        public static void DestroyPrinter(Printer printer)
        {
            lock (Instance.Lock)
            {
                // Removing an unknown name is a no-op.
                int live = Instance._livePrinters.GetValueOrDefault (printer.Name) - 1;
                // Example: a name created twice has a count of 2; the first destroy leaves 1, and
                // the second removes the name from both dictionaries, which also drops its flag,
                // so a later re-creation starts again from EnableDebugOnCreation.
                if (live > 0)
                {
                    Instance._livePrinters [printer.Name] = live;
                }
                else
                {
                    Instance._livePrinters.Remove (printer.Name);
                    Instance._allPrinters.Remove (printer.Name);
                }
            }
        }

        /// <summary>
        /// Enables the printer.
        /// </summary>
        public static void EnablePrinter(string name)
        {
            lock (Instance.Lock)
            {
                // Unknown names are ignored, so enabling cannot register a new printer.
                if (Instance._allPrinters.ContainsKey (name))
                {
                    Instance._debug.PrintLine ("Enabling - " + name);
                    Instance._allPrinters [name] = true;
                }
            }
        }

        /// <summary>
        /// Disables the printer.
        /// </summary>
        public static void DisablePrinter(string name)
        {
            lock (Instance.Lock)
            {
                if (Instance._allPrinters.ContainsKey (name))
                {
                    Instance._debug.PrintLine ("Disabling - " + name);
                    Instance._allPrinters [name] = false;
                }
            }
        }

        /// <summary>
        /// Consoles the command.
        /// </summary>
        public static void ConsoleCommand(string[] command)
        {
            lock (Instance.Lock)
            {
                // command[0] is not examined; the accepted forms are [x, -all, -on|-off] and [x,
                // -name, printerName, -on|-off], and anything else does nothing.
                if (null != command) 
                {
                    if (command.Length == 3) 
                    {
                        if (command [1] == "-all") 
                        {

                            // The keys are copied first because EnablePrinter and DisablePrinter
                            // write to the dictionary during the loop; the nested locks work
                            // because a C# lock can be re-entered by the thread that holds it.
                            var names = Instance._allPrinters.Keys.ToArray ();
                            if( command [2] == "-on") 
                            {
                                foreach (var name in names)
                                    EnablePrinter (name);
                                // The -all form also changes the default for names registered
                                // later.
                                EnableDebugOnCreation = true;
                            }else if (command [2] == "-off") 
                            {
                                foreach (var name in names)
                                    DisablePrinter (name);
                                EnableDebugOnCreation = false;
                            }
                        }
                    } else if (command.Length == 4) 
                    {
                        if (command [1] == "-name") 
                        {
                            if (command [3] == "-on") 
                            {
                                // Enabling goes ahead only for a registered name that is currently
                                // disabled; the -off branch relies on DisablePrinter to ignore
                                // unknown names.
                                if (Instance._allPrinters.ContainsKey (command [2]) && !Instance._allPrinters [command [2]])
                                    EnablePrinter (command [2]);
                            } else if (command [3] == "-off")
                            {
                                DisablePrinter (command [2]);
                            }
                        }
                    }
                }
            }
        }

        public static bool PrinterEnabled(string name)
        {
            lock (Instance.Lock)
            {
                if (Instance._allPrinters.ContainsKey (name))
                {
                    return Instance._allPrinters [name];
                }
                // Unknown names report false.
                return false;
            }
        }

        public static Printer CreateSubSystem(string subsystem)
        {
            // Registers a printer under the bare subsystem string, with no identifier suffix.
            return CreatePrinter (subsystem, null);
        }

        /// <summary>
        /// Created during type initialisation, before Instance is first read.
        /// </summary>
        private static Manager _instance = new Manager();
    }
}
