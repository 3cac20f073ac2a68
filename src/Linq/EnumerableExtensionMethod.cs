/*
 * Converts string sequences into number lists, skipping null, empty and whitespace-only entries
 * before parsing.
 */
using System.Collections.Generic;
using System.Linq;

namespace KeyStroke.Core.Linq
{
    public static class EnumerableExtensionMethod
    {
        public static List<long> ToLong(this IEnumerable<string> strings)
        {
            // Any remaining token that is not a valid long makes long.Parse throw.
            return strings.Where(s => !string.IsNullOrWhiteSpace(s)).Select(long.Parse).ToList();
        }

        public static List<double> ToDouble(this IEnumerable<string> strings)
        {
            return strings.Where(s => !string.IsNullOrWhiteSpace(s)).Select(double.Parse).ToList();
        }
    }
}
