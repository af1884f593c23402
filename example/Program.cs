/*
 * Wires every AVSwitchCS delegate to print its name and arguments, then turns each non-blank line
 * of standard input into a call of one of the driver's own public methods, found by reflection.
 * Arguments are split at spaces and converted with the invariant culture, and a text last
 * parameter takes the rest of the line. Unescape and Escape keep typed commands and printed calls
 * on one line each. Failures are printed, and the loop goes on.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Crestron.SimplSharp;
using Drasafen.H2X;

namespace Example
{
    /// <summary>
    /// The host's part, as a control system's module does it: creates one AVSwitchCS, prints every
    /// delegate call on one line, and runs the commands typed on standard input, one a line: a
    /// public method's name and its arguments, separated by spaces.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            AVSwitchCS avSwitch = new AVSwitchCS();
            avSwitch.ConnectionStatusDelegate = str => Print("ConnectionStatusDelegate", str);
            avSwitch.ConnectionStateDelegate = value => Print("ConnectionStateDelegate", value);
            avSwitch.AudioOutputToInputDelegate = (output, input) => Print("AudioOutputToInputDelegate", output, input);
            avSwitch.VideoOutputToInputDelegate = (output, input) => Print("VideoOutputToInputDelegate", output, input);
            avSwitch.CECPowerHDMIDelegate = (output, power) => Print("CECPowerHDMIDelegate", output, power);
            avSwitch.CECPowerHDBTDelegate = (output, power) => Print("CECPowerHDBTDelegate", output, power);
            avSwitch.VolumeDelegate = (output, value) => Print("VolumeDelegate", output, value);
            avSwitch.MuteSFDIFDelegate = (output, value) => Print("MuteSFDIFDelegate", output, value);
            avSwitch.MuteAudioDelegate = (output, value) => Print("MuteAudioDelegate", output, value);
            avSwitch.VolumeFixDelegate = (output, value) => Print("VolumeFixDelegate", output, value);
            avSwitch.MuteMAudioDelegate = (output, value) => Print("MuteMAudioDelegate", output, value);
            avSwitch.EQDelegate = (output, value) => Print("EQDelegate", output, value);
            avSwitch.TheSerialTXDelegate = str => Print("TheSerialTXDelegate", str);
            avSwitch.SerialRoutingOutputDelegate = (port, str) => Print("SerialRoutingOutputDelegate", port, str);
            avSwitch.SerialRoutingInputDelegate = (port, str) => Print("SerialRoutingInputDelegate", port, str);

            string line;
            // Runs until end of input, where ReadLine gives null, so a piped file of commands runs
            // through and the program then exits.
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    Run(avSwitch, line.Trim());
                }
            }
        }

        private static void Print(string name, params object[] values)
        {
            // Each value goes through ToString and Escape, so CR LF in a reply prints as \r\n on
            // the same line.
            Console.WriteLine(name + " " + string.Join(" ", values.Select(value => Escape(value.ToString()))));
        }

        private static void Run(AVSwitchCS avSwitch, string line)
        {
            string name = line.Split(' ')[0];
            string rest = line.Substring(name.Length);
            // DeclaredOnly leaves out inherited methods such as ToString, and IsSpecialName leaves
            // out property and event accessors. Names match case-sensitively, and for an
            // overloaded name only the first one GetMethods returns is used.
            MethodInfo method = typeof(AVSwitchCS).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .FirstOrDefault(m => m.Name == name && !m.IsSpecialName);
            if (method == null)
            {
                Console.WriteLine("Unknown method: " + name);
                return;
            }

            ParameterInfo[] parameters = method.GetParameters();
            object[] arguments = new object[parameters.Length];
            try
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    Type type = parameters[i].ParameterType;
                    bool text = type == typeof(string) || type == typeof(SimplSharpString);
                    rest = rest.TrimStart(' ');
                    // A string or SimplSharpString last parameter takes all that is left, spaces
                    // included, and any other parameter takes one word. The added space lets
                    // IndexOf end the final word, and an empty rest gives 0, so a missing argument
                    // becomes an empty word: a number then fails with FormatException, and text
                    // becomes empty. Example: "Name a b\r\n" for a method with one text parameter
                    // passes "a b" plus CR LF.
                    int end = text && i == parameters.Length - 1 ? rest.Length : (rest + " ").IndexOf(' ');
                    string word = rest.Substring(0, end);
                    rest = rest.Substring(end);
                    if (type == typeof(SimplSharpString))
                    {
                        arguments[i] = (SimplSharpString)Unescape(word);
                    }
                    else
                    {
                        // Convert.ChangeType parses with the invariant culture, so a value out of
                        // range, such as -1 for an unsigned parameter, raises OverflowException.
                        arguments[i] = text ? Unescape(word) : Convert.ChangeType(word, type, CultureInfo.InvariantCulture);
                    }
                }
                if (rest.Trim().Length > 0)
                {
                    throw new FormatException("too many arguments");
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                Console.WriteLine("Bad arguments for " + method + ": " + e.Message);
                return;
            }

            try
            {
                method.Invoke(avSwitch, arguments);
            }
            catch (TargetInvocationException e)
            {
                // Invoke wraps whatever the method throws, so the inner message is printed and
                // reading goes on.
                Console.WriteLine(name + " failed: " + e.InnerException.Message);
            }
        }

        /// <summary>
        /// Reads \r, \n and \uXXXX as those characters.
        /// </summary>
        private static string Unescape(string text)
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\' && i + 1 < text.Length && (text[i + 1] == 'r' || text[i + 1] == 'n'))
                {
                    result.Append(text[++i] == 'r' ? '\r' : '\n');
                }
                else if (text[i] == '\\' && i + 5 < text.Length && text[i + 1] == 'u')
                {
                    result.Append((char)int.Parse(text.Substring(i + 2, 4), NumberStyles.AllowHexSpecifier));
                    i += 5;
                }
                else
                {
                    result.Append(text[i]);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Shows control characters the way Unescape reads them, so each call prints on one line.
        /// </summary>
        private static string Escape(string text)
        {
            StringBuilder result = new StringBuilder();
            foreach (char c in text)
            {
                if (c == '\r' || c == '\n')
                {
                    result.Append(c == '\r' ? "\\r" : "\\n");
                }
                else if (c < ' ' || c > '~')
                {
                    result.Append("\\u" + ((int)c).ToString("X4"));
                }
                else
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }
    }
}
