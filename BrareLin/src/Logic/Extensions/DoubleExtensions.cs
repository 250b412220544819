/*
 * Angle and number formatting helpers; ToStr uses invariant culture, so 3.14159.ToStr() gives
 * "3.14" on any locale.
 */
using System.Globalization;

namespace BrareLin.Logic.Extensions
{
    public static class DoubleExtensions
    {
        public static double RadToDeg(this double input)
        {
            return (input * 180) / System.Math.PI;
        }

        public static string ToStr(this double input, int decimalCount = 2)
        {
            return input.ToString(string.Format("F{0}", decimalCount), CultureInfo.InvariantCulture);
        }
    }
}
