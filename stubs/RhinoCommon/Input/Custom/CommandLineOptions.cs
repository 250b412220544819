// A stand-in for RhinoCommon's command-line option types (Rhino.Input.Custom), written for this
// project: only the members BrareLin calls.
namespace Rhino.Input.Custom
{
    /// <summary>An option offered at a prompt.</summary>
    public class CommandLineOption
    {
        internal CommandLineOption(int index, string englishName)
        {
            Index = index;
            EnglishName = englishName;
        }

        /// <summary>The index AddOption answered for this option (the first is 1).</summary>
        public int Index { get; }

        /// <summary>The option's name.</summary>
        public string EnglishName { get; }

        internal OptionToggle Toggle { get; set; }

        internal OptionInteger Integer { get; set; }

        internal OptionDouble Double { get; set; }
    }

    /// <summary>An on/off option value.</summary>
    public class OptionToggle
    {
        /// <summary>A toggle starting at <paramref name="initialValue"/> whose states are named <paramref name="offValue"/> and <paramref name="onValue"/>.</summary>
        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            OffValue = offValue;
            OnValue = onValue;
        }

        /// <summary>The current state.</summary>
        public bool CurrentValue { get; set; }

        internal string OffValue { get; }

        internal string OnValue { get; }
    }

    /// <summary>A whole-number option value with limits.</summary>
    public class OptionInteger
    {
        /// <summary>A value starting at <paramref name="initialValue"/>, to be kept within the limits.</summary>
        public OptionInteger(int initialValue, int lowerLimit, int upperLimit)
        {
            CurrentValue = initialValue;
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
        }

        /// <summary>The current value.</summary>
        public int CurrentValue { get; set; }

        internal int LowerLimit { get; }

        internal int UpperLimit { get; }
    }

    /// <summary>A number option value with limits.</summary>
    public class OptionDouble
    {
        /// <summary>A value starting at <paramref name="initialValue"/>, to be kept within the limits.</summary>
        public OptionDouble(double initialValue, double lowerLimit, double upperLimit)
        {
            CurrentValue = initialValue;
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
        }

        /// <summary>The current value.</summary>
        public double CurrentValue { get; set; }

        internal double LowerLimit { get; }

        internal double UpperLimit { get; }
    }
}
