using System.Diagnostics;
using System.Text;

namespace IxteVia;

/// <summary>Members that newer .NET has and .NET Framework 4.8 (and Polyfill) lacks, for the calls written against them.</summary>
internal static class NetFramework
{
    /// <summary>Every occurrence of <paramref name="oldValue"/>, found with <paramref name="comparison"/>, replaced.</summary>
    public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparison)
    {
        var result = new StringBuilder();
        int from = 0;
        for (int at; (at = text.IndexOf(oldValue, from, comparison)) >= 0; from = at + oldValue.Length)
            result.Append(text, from, at - from).Append(newValue);
        return result.Append(text, from, text.Length - from).ToString();
    }

    extension(ProcessStartInfo start)
    {
        /// <summary>
        /// The encoding a child's standard input is written in. net48 has no such setting: it writes every child's
        /// input in <see cref="Console.InputEncoding"/>, which under Mono follows the locale and is often ASCII, so
        /// that is what this sets, for every child started after it.
        /// </summary>
        public Encoding StandardInputEncoding
        {
            get => Console.InputEncoding;
            set => Console.InputEncoding = value;
        }
    }
}
