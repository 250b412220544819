// A stand-in for RhinoCommon's Rhino.RhinoApp, written for this project: the members BrareLin
// calls, plus the host's part: running a command by its English name with RunScript and
// feeding the rest of the macro to its prompts, raising Idle and Escape, and shutting down.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using Rhino.Commands;

namespace Rhino
{
    /// <summary>The application: command line, main window and application events.</summary>
    public static class RhinoApp
    {
        private static Queue<CommandLineToken> s_input = new Queue<CommandLineToken>();
        private static bool s_echo;
        private static Form s_mainWindow;

        /// <summary>Raised when the application has nothing else to do (see <see cref="RaiseIdle"/>).</summary>
        public static event EventHandler Idle;

        /// <summary>Raised when the user presses Escape (see <see cref="RaiseEscapeKeyPressed"/>).</summary>
        public static event EventHandler EscapeKeyPressed;

        /// <summary>Writes a line to the command history (standard output).</summary>
        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>Writes a formatted line to the command history (standard output).</summary>
        public static void WriteLine(string format, object arg0)
        {
            Console.WriteLine(string.Format(format, arg0));
        }

        /// <summary>Writes a formatted line to the command history (standard output).</summary>
        public static void WriteLine(string format, object arg0, object arg1)
        {
            Console.WriteLine(string.Format(format, arg0, arg1));
        }

        /// <summary>Writes a formatted line to the command history (standard output).</summary>
        public static void WriteLine(string format, object arg0, object arg1, object arg2)
        {
            Console.WriteLine(string.Format(format, arg0, arg1, arg2));
        }

        /// <summary>
        /// The handle of the main window, an empty hidden form made on first use, so that forms and
        /// message boxes can name it as their owner.
        /// </summary>
        public static IntPtr MainWindowHandle()
        {
            if (s_mainWindow == null || s_mainWindow.IsDisposed)
                s_mainWindow = new Form { Text = "Rhino", ShowInTaskbar = false };
            return s_mainWindow.Handle;
        }

        /// <summary>Lets waiting window messages run (as Rhino's Wait keeps the message pump alive).</summary>
        public static void Wait()
        {
            Application.DoEvents();
        }

        /// <summary>Host: raises <see cref="Idle"/> once, as the host's message loop does when it has nothing to do.</summary>
        public static void RaiseIdle()
        {
            Idle?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>Host: raises <see cref="EscapeKeyPressed"/>, as a press of the Escape key does.</summary>
        public static void RaiseEscapeKeyPressed()
        {
            EscapeKeyPressed?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Runs a macro: each command named (a leading '_', '-', '!' or apostrophe is dropped; '-'
        /// runs it scripted) reads its prompts' answers from the words that follow: numbers,
        /// points "x,y,z", option names and "Option=Value", object ids, strings (double quotes
        /// keep spaces) and "_Enter". Words a command leaves unread start the next command. A
        /// prompt with no word left answers Cancel. False when a command is not known or throws.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            Queue<CommandLineToken> savedInput = s_input;
            bool savedEcho = s_echo;
            s_input = new Queue<CommandLineToken>(Tokenize(script));
            s_echo = echo;
            try
            {
                while (s_input.Count > 0)
                {
                    CommandLineToken token = s_input.Dequeue();
                    if (!token.Quoted && (token.IsKeyword("Enter") || token.IsKeyword("Escape")))
                        continue;
                    string name = token.Text.TrimStart('_', '-', '!', '\'');
                    RunMode mode = token.Text.TrimStart('!', '\'').Replace("_", "").StartsWith("-", StringComparison.Ordinal)
                        ? RunMode.Scripted
                        : RunMode.Interactive;
                    Command command = Command.Find(name);
                    if (command == null)
                    {
                        WriteLine("Unknown command: " + name);
                        return false;
                    }
                    if (echo)
                        WriteLine("Command: " + token.Text);
                    RhinoDoc doc = RhinoDoc.ActiveDoc;
                    if (doc == null)
                    {
                        WriteLine("No active document.");
                        return false;
                    }
                    try
                    {
                        command.Execute(doc, mode);
                    }
                    catch (Exception ex)
                    {
                        // As in Rhino, an exception ends the command (and here the script) and
                        // is reported on the command line.
                        WriteLine("Command " + name + " failed: " + ex);
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                s_input = savedInput;
                s_echo = savedEcho;
            }
        }

        /// <summary>
        /// Types <paramref name="characters"/> ahead at the command line: the words are read by the
        /// next prompts (also prompts outside a RunScript, such as those a panel button opens).
        /// </summary>
        public static void SendKeystrokes(string characters, bool appendReturn)
        {
            foreach (CommandLineToken token in Tokenize(characters))
                s_input.Enqueue(token);
            if (appendReturn)
                s_input.Enqueue(new CommandLineToken("_Enter", false));
        }

        /// <summary>Host: closes the application: every loaded plug-in's OnShutdown, the panels, the active document.</summary>
        public static void Exit()
        {
            Rhino.PlugIns.PlugIn.ShutdownAll();
            Rhino.UI.Panels.CloseAll();
            RhinoDoc.CloseActive();
            if (s_mainWindow != null && !s_mainWindow.IsDisposed)
                s_mainWindow.Dispose();
            s_mainWindow = null;
        }

        // Takes the next typed word for a prompt; false when none is left.
        internal static bool TryReadInput(string prompt, out CommandLineToken token)
        {
            if (s_input.Count == 0)
            {
                token = default(CommandLineToken);
                if (s_echo)
                    WriteLine((prompt ?? "") + ": (no input, cancelled)");
                return false;
            }
            token = s_input.Dequeue();
            if (s_echo)
                WriteLine((prompt ?? "") + ": " + token.Text);
            return true;
        }

        private static List<CommandLineToken> Tokenize(string script)
        {
            var tokens = new List<CommandLineToken>();
            if (string.IsNullOrEmpty(script))
                return tokens;
            var current = new StringBuilder();
            bool inQuotes = false;
            bool quoted = false;
            foreach (char c in script)
            {
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                    quoted = true;
                    continue;
                }
                if (!inQuotes && char.IsWhiteSpace(c))
                {
                    if (current.Length > 0 || quoted)
                        tokens.Add(new CommandLineToken(current.ToString(), quoted));
                    current.Clear();
                    quoted = false;
                    continue;
                }
                current.Append(c);
            }
            if (current.Length > 0 || quoted)
                tokens.Add(new CommandLineToken(current.ToString(), quoted));
            return tokens;
        }
    }

    /// <summary>One word typed at the command line; a quoted word is always a plain string.</summary>
    internal struct CommandLineToken
    {
        internal CommandLineToken(string text, bool quoted)
        {
            Text = text;
            Quoted = quoted;
        }

        internal string Text { get; }

        internal bool Quoted { get; }

        // The word without the leading '_' that marks English names.
        internal string Name
        {
            get { return Quoted ? Text : Text.TrimStart('_'); }
        }

        internal bool IsKeyword(string keyword)
        {
            return !Quoted && string.Equals(Name, keyword, StringComparison.OrdinalIgnoreCase);
        }

        internal bool TryGetNumber(out double value)
        {
            return double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
