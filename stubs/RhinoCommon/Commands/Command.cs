// A stand-in for RhinoCommon's Rhino.Commands types, written for this project: only the members
// BrareLin calls, plus the command table the host uses to run a command by its English name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Commands
{
    /// <summary>What a command or a prompt reports when it ends.</summary>
    public enum Result
    {
        Success = 0,
        Cancel = 1,
        Nothing = 2,
        Failure = 3,
        UnknownCommand = 4
    }

    /// <summary>How a command was started: typed or picked, or from a script with a '-' prefix.</summary>
    public enum RunMode
    {
        Interactive = 0,
        Scripted = 1
    }

    /// <summary>
    /// Base class of a plug-in command. The host creates one instance of each command class in a
    /// plug-in's assembly (see <see cref="Rhino.PlugIns.PlugIn.RegisterCommands"/>) and runs it
    /// by its English name through <see cref="RhinoApp.RunScript(string, bool)"/>.
    /// </summary>
    public abstract class Command
    {
        private static readonly Dictionary<string, Command> s_commands =
            new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
        private static int s_running;
        private static readonly List<Guid> s_postSelected = new List<Guid>();

        /// <summary>The name typed at the command line.</summary>
        public abstract string EnglishName { get; }

        /// <summary>The plug-in whose assembly holds this command; set when it is registered.</summary>
        public Rhino.PlugIns.PlugIn PlugIn { get; internal set; }

        /// <summary>Does the command's work.</summary>
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>True while a command is running.</summary>
        public static bool InCommand()
        {
            return s_running > 0;
        }

        /// <summary>The English names of the registered commands.</summary>
        public static string[] GetCommandNames()
        {
            return s_commands.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        internal static void Register(Command command)
        {
            s_commands[command.EnglishName] = command;
        }

        internal static Command Find(string englishName)
        {
            s_commands.TryGetValue(englishName, out Command command);
            return command;
        }

        /// <summary>What the last command that ran reported.</summary>
        public static Result LastCommandResult { get; private set; }

        internal Result Execute(RhinoDoc doc, RunMode mode)
        {
            s_running++;
            try
            {
                return LastCommandResult = RunCommand(doc, mode);
            }
            finally
            {
                s_running--;
                // As in Rhino, objects picked at a prompt are unselected when the command ends.
                if (s_running == 0)
                {
                    foreach (Guid id in s_postSelected)
                        doc.Objects.Select(id, false);
                    s_postSelected.Clear();
                }
            }
        }

        // Notes objects picked at a prompt while a command runs.
        internal static void NotePostSelected(IEnumerable<Guid> ids)
        {
            if (s_running > 0)
                s_postSelected.AddRange(ids);
        }
    }
}
