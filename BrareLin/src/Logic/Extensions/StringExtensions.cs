/*
 * Parses typed numbers that use either dot or comma decimals and various grouping marks into
 * doubles under invariant culture. TryToNumber normalizes the text before parsing, and ToNumber
 * wraps it and throws FormatException when parsing fails.
 */
using System;
using System.Globalization;
using System.Text;

namespace BrareLin.Logic.Extensions
{
    public static class StringExtensions
    {
        public static double ToNumber(this string input)
        {
            if (TryToNumber(input, out var value))
            {
                return value;
            }

            throw new FormatException("'" + input + "' is not a valid number.");
        }

        public static bool TryToNumber(this string input, out double value)
        {
            value = 0.0;
            // Null, empty or blank text fails, with value left at 0.
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            return double.TryParse(Normalize(input), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static string Normalize(string input)
        {
            var step1 = new StringBuilder(input.Length);
            foreach (var c in input)
            {
                // Spaces, non-breaking spaces, apostrophes and underscores count as digit grouping
                // and are dropped.
                if (char.IsWhiteSpace(c) || c == '\u00A0' || c == '\'' || c == '_')
                {
                    continue;
                }
                step1.Append(c);
            }
            var s = step1.ToString();

            int lastDot = s.LastIndexOf('.');
            int lastComma = s.LastIndexOf(',');
            int dotCount = Count(s, '.');
            int commaCount = Count(s, ',');

            int decIndex;
            // When both marks are present the rightmost one is the decimal point, so "1.234,56"
            // gets decIndex 5 and becomes "1234.56".
            if (lastDot >= 0 && lastComma >= 0)
            {
                decIndex = Math.Max(lastDot, lastComma);
            }
            else if (lastDot >= 0)
            {
                // A single mark is read as decimal and repeated marks as grouping, so "1.234.567"
                // becomes "1234567" while "1.234" stays 1.234.
                decIndex = dotCount == 1 ? lastDot : -1;
            }
            else if (lastComma >= 0)
            {
                decIndex = commaCount == 1 ? lastComma : -1;
            }
            else
            {
                decIndex = -1;
            }

            var step2 = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                var c = s[i];
                // Every separator except the chosen one is removed, and the chosen one is
                // rewritten as '.' for invariant parsing.
                if (c == '.' || c == ',')
                {
                    if (i == decIndex)
                    {
                        step2.Append('.');
                    }
                }
                else
                {
                    step2.Append(c);
                }
            }

            return step2.ToString();
        }

        private static int Count(string s, char target)
        {
            int n = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == target) n++;
            }
            return n;
        }
    }
}
