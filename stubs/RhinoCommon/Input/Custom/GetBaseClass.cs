// A stand-in for RhinoCommon's Rhino.Input.Custom.GetBaseClass, written for this project: only
// the members BrareLin calls. Nothing is interactive: a prompt reads its answer from the words
// RhinoApp.RunScript (or SendKeystrokes) put on the command line, and answers Cancel when none
// is left.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.Geometry;

namespace Rhino.Input.Custom
{
    /// <summary>Base class of the prompts: command prompt, options and the result.</summary>
    public abstract class GetBaseClass : IDisposable
    {
        private readonly List<CommandLineOption> m_options = new List<CommandLineOption>();
        private bool m_acceptNothing;
        private GetResult m_result = GetResult.NoResult;
        private CommandLineOption m_option;
        private string m_prompt = string.Empty;

        /// <summary>Sets the text shown at the prompt.</summary>
        public void SetCommandPrompt(string prompt)
        {
            m_prompt = prompt ?? string.Empty;
        }

        /// <summary>Offers an option; answers its index (the first is 1).</summary>
        public int AddOption(string englishOption)
        {
            return Add(new CommandLineOption(m_options.Count + 1, englishOption));
        }

        /// <summary>Offers an on/off option; choosing it flips the value, or "Name=State" sets it.</summary>
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
        {
            return Add(new CommandLineOption(m_options.Count + 1, englishName) { Toggle = toggleValue });
        }

        /// <summary>Offers a whole-number option; "Name=5", or "Name" followed by the number, sets it.</summary>
        public int AddOptionInteger(string englishName, ref OptionInteger intValue)
        {
            return Add(new CommandLineOption(m_options.Count + 1, englishName) { Integer = intValue });
        }

        /// <summary>Offers a number option; "Name=0.5", or "Name" followed by the number, sets it.</summary>
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue)
        {
            return Add(new CommandLineOption(m_options.Count + 1, englishName) { Double = numberValue });
        }

        /// <summary>Offers a number option with a prompt for its value.</summary>
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue, string prompt)
        {
            return AddOptionDouble(englishName, ref numberValue);
        }

        /// <summary>Removes all options.</summary>
        public void ClearCommandOptions()
        {
            m_options.Clear();
        }

        /// <summary>Whether Enter with no answer is accepted (the result is then Nothing).</summary>
        public void AcceptNothing(bool enable)
        {
            m_acceptNothing = enable;
        }

        /// <summary>The option chosen by the last Get, or null.</summary>
        public CommandLineOption Option()
        {
            return m_option;
        }

        /// <summary>The result of the last Get.</summary>
        public GetResult Result()
        {
            return m_result;
        }

        /// <summary>What the command should answer: Cancel, Nothing, or Success for any answer.</summary>
        public Result CommandResult()
        {
            switch (m_result)
            {
                case GetResult.NoResult:
                case GetResult.Cancel:
                    return Commands.Result.Cancel;
                case GetResult.Nothing:
                    return Commands.Result.Nothing;
                default:
                    return Commands.Result.Success;
            }
        }

        /// <summary>The point the last Get got.</summary>
        public Point3d Point()
        {
            return PointResult;
        }

        /// <summary>The string the last Get got.</summary>
        public string StringResult()
        {
            return StringValue;
        }

        /// <summary>Nothing to release.</summary>
        public void Dispose()
        {
        }

        internal Point3d PointResult { get; set; }

        internal string StringValue { get; set; }

        internal bool AcceptsNothing
        {
            get { return m_acceptNothing; }
        }

        // Sets the result without reading input.
        internal GetResult SetResult(GetResult result)
        {
            m_option = null;
            return m_result = result;
        }

        /// <summary>
        /// The prompt loop. Enter and Escape are handled here, then options; any other word goes to
        /// <paramref name="readValue"/>, which answers the result it makes of the word, NoResult to
        /// read on, or null when the word does not fit. <paramref name="onEnter"/> answers Enter
        /// (default: Nothing when accepted, otherwise Cancel).
        /// </summary>
        internal GetResult ReadInput(Func<CommandLineToken, GetResult?> readValue, Func<GetResult> onEnter)
        {
            m_option = null;
            while (true)
            {
                if (!RhinoApp.TryReadInput(m_prompt, out CommandLineToken token))
                    return m_result = GetResult.Cancel;
                if (token.IsKeyword("Enter"))
                {
                    if (onEnter != null)
                        return m_result = onEnter();
                    return m_result = m_acceptNothing ? GetResult.Nothing : GetResult.Cancel;
                }
                if (token.IsKeyword("Escape") || token.IsKeyword("Cancel"))
                    return m_result = GetResult.Cancel;

                GetResult? optionResult = ReadOption(token);
                if (optionResult == GetResult.NoResult)
                    continue;
                if (optionResult.HasValue)
                    return m_result = optionResult.Value;

                GetResult? valueResult = readValue?.Invoke(token);
                if (valueResult == GetResult.NoResult)
                    continue;
                if (valueResult.HasValue)
                    return m_result = valueResult.Value;
                RhinoApp.WriteLine("Unknown command option or value: " + token.Text);
            }
        }

        private int Add(CommandLineOption option)
        {
            m_options.Add(option);
            return option.Index;
        }

        // Option if the word names one (whole name, or a prefix that fits only one), Cancel when
        // its value is missing, NoResult when its value does not fit, null when it is no option.
        private GetResult? ReadOption(CommandLineToken token)
        {
            if (token.Quoted || m_options.Count == 0)
                return null;
            string word = token.Name;
            string value = null;
            int eq = word.IndexOf('=');
            if (eq >= 0)
            {
                value = word.Substring(eq + 1).TrimStart('_');
                word = word.Substring(0, eq);
            }
            CommandLineOption option = Match(m_options, o => o.EnglishName, word);
            if (option == null)
                return null;

            if (option.Toggle != null)
            {
                if (value == null)
                {
                    option.Toggle.CurrentValue = !option.Toggle.CurrentValue;
                }
                else
                {
                    var states = new[] { option.Toggle.OffValue, option.Toggle.OnValue };
                    string state = Match(states, s => s, value);
                    if (state == null)
                    {
                        RhinoApp.WriteLine(option.EnglishName + " must be " + states[0] + " or " + states[1] + ".");
                        return GetResult.NoResult;
                    }
                    option.Toggle.CurrentValue = state == states[1];
                }
            }
            else if (option.Integer != null || option.Double != null)
            {
                if (value == null)
                {
                    if (!RhinoApp.TryReadInput(option.EnglishName, out CommandLineToken next))
                        return GetResult.Cancel;
                    value = next.Text;
                }
                if (!SetNumber(option, value))
                    return GetResult.NoResult;
            }
            m_option = option;
            return GetResult.Option;
        }

        private static bool SetNumber(CommandLineOption option, string text)
        {
            if (option.Integer != null)
            {
                OptionInteger o = option.Integer;
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ||
                    n < o.LowerLimit || n > o.UpperLimit)
                {
                    RhinoApp.WriteLine(option.EnglishName + " must be a whole number from " + o.LowerLimit + " to " + o.UpperLimit + ".");
                    return false;
                }
                o.CurrentValue = n;
                return true;
            }
            OptionDouble d = option.Double;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ||
                x < d.LowerLimit || x > d.UpperLimit)
            {
                RhinoApp.WriteLine(option.EnglishName + " must be a number from " +
                    d.LowerLimit.ToString(CultureInfo.InvariantCulture) + " to " + d.UpperLimit.ToString(CultureInfo.InvariantCulture) + ".");
                return false;
            }
            d.CurrentValue = x;
            return true;
        }

        // The item whose name is the word (ignoring case), else the only one it begins.
        private static T Match<T>(IEnumerable<T> items, Func<T, string> nameOf, string word) where T : class
        {
            T exact = items.FirstOrDefault(i => string.Equals(nameOf(i), word, StringComparison.OrdinalIgnoreCase));
            if (exact != null || string.IsNullOrEmpty(word))
                return exact;
            var prefixed = items.Where(i => nameOf(i) != null && nameOf(i).StartsWith(word, StringComparison.OrdinalIgnoreCase)).ToList();
            return prefixed.Count == 1 ? prefixed[0] : null;
        }
    }
}
