/*
 * Checks the debug printer registry through the static Manager. The tests cover console commands
 * that switch printers on and off by name or all at once, a name that stays on while a printer of
 * it lives, malformed commands that are ignored, name validation, and output gated by both the
 * printer and the global switch. Manager's state is shared by every test, so each test switches
 * back off what it turned on. GC.KeepAlive holds printers until the assertions are done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Janus.Debug;
using Xunit;

namespace Janus.Tests
{
    public class DebugTests
    {
        [Fact]
        public void ConsoleCommandSwitchesPrintersByNameOrAll()
        {
            // A null second argument creates the printer from its name alone. A non-null id is
            // validated as well, as the space test further down shows.
            Printer named = Manager.CreatePrinter("Tests.Named", null);
            Printer other = Manager.CreatePrinter("Tests.Other", null);

            Manager.ConsoleCommand(new[] { "debug", "-name", "Tests.Named", "-on" });
            Assert.True(Manager.PrinterEnabled("Tests.Named"));
            Assert.False(Manager.PrinterEnabled("Tests.Other"));

            Manager.ConsoleCommand(new[] { "debug", "-name", "Tests.Named", "-off" });
            Assert.False(Manager.PrinterEnabled("Tests.Named"));

            // Switching all on is a lasting rule rather than a one-off sweep. Tests.Later, created
            // after the command, starts enabled.
            Manager.ConsoleCommand(new[] { "debug", "-all", "-on" });
            Assert.True(Manager.PrinterEnabled("Tests.Named") && Manager.PrinterEnabled("Tests.Other"));
            Printer later = Manager.CreatePrinter("Tests.Later", null);
            Assert.True(Manager.PrinterEnabled("Tests.Later"));

            Manager.ConsoleCommand(new[] { "debug", "-all", "-off" });
            Assert.False(Manager.PrinterEnabled("Tests.Named") || Manager.PrinterEnabled("Tests.Other"));
            // Holds all three printers until this point so that garbage collection cannot affect
            // their entries while the asserts run.
            GC.KeepAlive(new[] { named, other, later });
        }

        [Fact]
        public void PrinterNameStaysOnWhileAPrinterOfItLives()
        {
            // A printer built from an object takes its name from the object's type, so both
            // printers in this test share Owner's name.
            Printer live = Manager.CreatePrinter(new Owner());
            Manager.ConsoleCommand(new[] { "debug", "-name", live.Name, "-on" });

            // The second printer becomes unreachable once this call returns. Collecting and
            // finalizing it must not switch off a name that live still holds.
            CreateAndDropPrinter();
            GC.Collect();
            GC.WaitForPendingFinalizers();

            Assert.True(Manager.PrinterEnabled(live.Name));
            GC.KeepAlive(live);
        }

        private class Owner
        {
        }

        /// <summary>
        /// Without NoInlining the call could be inlined, the dropped printer could stay reachable
        /// in the test's frame, and the collection would prove nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CreateAndDropPrinter()
        {
            Manager.CreatePrinter(new Owner());
        }

        [Fact]
        public void UnknownConsoleCommandsChangeNothing()
        {
            Printer unchanged = Manager.CreatePrinter("Tests.Unchanged", null);
            Manager.ConsoleCommand(new[] { "debug", "-name", "Tests.Unchanged", "-on" });

            // Each command here is malformed: null input, no selector, a switch word that is
            // neither -on nor -off, an unknown selector, and a trailing extra word. None of them
            // may change Tests.Unchanged.
            Manager.ConsoleCommand(null);
            Manager.ConsoleCommand(new[] { "debug", "-off" });
            Manager.ConsoleCommand(new[] { "debug", "-all", "-maybe" });
            Manager.ConsoleCommand(new[] { "debug", "-name", "Tests.Unchanged", "-maybe" });
            Manager.ConsoleCommand(new[] { "debug", "-id", "Tests.Unchanged", "-off" });
            Manager.ConsoleCommand(new[] { "debug", "-all", "-off", "now" });

            Assert.True(Manager.PrinterEnabled("Tests.Unchanged"));
            // Switches the printer back off because Manager's state outlives this test.
            Manager.ConsoleCommand(new[] { "debug", "-name", "Tests.Unchanged", "-off" });
            GC.KeepAlive(unchanged);
        }

        [Fact]
        public void NameWithASpaceThrows()
        {
            Assert.Throws<PrinterNameException>(() => Manager.CreatePrinter("Tests.Bad Name", null));
            Assert.Throws<PrinterNameException>(() => Manager.CreatePrinter("Tests.Good", "an id"));
            // The type-derived name has the form Type.ToString gives, with backtick arity and
            // bracketed arguments for generics.
            Assert.Equal("System.Collections.Generic.List`1[System.Int32]", Manager.CreatePrinter(new List<int>()).Name);
        }

        [Fact]
        public void PrinterWritesOnlyWhileItAndTheGlobalSwitchAreOn()
        {
            Printer printer = Manager.CreatePrinter("Tests.Writer", null);
            StringWriter console = new StringWriter();
            TextWriter standardOutput = System.Console.Out;
            // Output is redirected to a StringWriter so it can be inspected. The finally block
            // restores the console and the global switch even if a print throws.
            System.Console.SetOut(console);
            try
            {
                printer.PrintLine("first");
                printer.Enable();
                printer.PrintLine("second {0}", 2);
                Manager.Enabled = false;
                printer.PrintLine("third");
            }
            finally
            {
                Manager.Enabled = true;
                Manager.DisablePrinter("Tests.Writer");
                System.Console.SetOut(standardOutput);
            }

            Assert.DoesNotContain("first", console.ToString());
            // Only the second line may appear, because the first came before Enable and the third
            // came after the global switch went off. The bracketed part is any integer, possibly
            // negative.
            Assert.Matches(@"^Tests\.Writer \(-?\d+\): second 2\r?\n$", console.ToString());
        }
    }
}
