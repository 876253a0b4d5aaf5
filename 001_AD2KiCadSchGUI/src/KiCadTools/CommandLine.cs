using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace KiCadTools
{
    internal static class CommandLine
    {
        internal static string JoinArguments(IEnumerable<string> arguments)
        {
            return string.Join(" ", arguments.Select(QuoteArgument).ToArray());
        }

        /// <summary>
        /// Builds one Windows command-line argument. Backslashes are doubled only when they precede
        /// a quote or the closing quote. Example: C:\a b\ becomes "C:\a b\\", and a"b becomes
        /// "a\"b".
        /// </summary>
        internal static string QuoteArgument(string value)
        {
            if (value == null) value = string.Empty;
            // An argument without whitespace or quotes is passed bare. An empty one becomes "" so
            // it is not dropped.
            if (value.Length > 0 && !Regex.IsMatch(value, "[\\s\"]")) return value;

            StringBuilder result = new StringBuilder();
            result.Append('"');
            int backslashes = 0;
            foreach (char character in value)
            {
                if (character == '\\')
                {
                    backslashes++;
                }
                else if (character == '"')
                {
                    // 2n+1 backslashes: n literal backslashes plus one escaping the quote.
                    result.Append('\\', backslashes * 2 + 1);
                    result.Append('"');
                    backslashes = 0;
                }
                else
                {
                    result.Append('\\', backslashes);
                    result.Append(character);
                    backslashes = 0;
                }
            }
            // Trailing backslashes are doubled so the closing quote is not escaped.
            result.Append('\\', backslashes * 2);
            result.Append('"');
            return result.ToString();
        }
    }
}
