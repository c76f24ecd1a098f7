/*
 * Scans iRacing session info YAML one line at a time instead of fully parsing it, and collects the
 * SessionType of each SessionNum list item. Two pieces of state drive the scan: whether the
 * current top-level key is SessionInfo, and which session number the current list item opened
 * with. Every top-level line resets both, so values from one section cannot leak into another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SessionTimer.Core;

public static partial class SessionInfoParser
{
    /// <summary>
    /// Matches an indented "Key: value" line with a letters-only key and trims whitespace around
    /// the value.
    /// </summary>
    [GeneratedRegex(@"^(?<indent>\s*)(?<key>[A-Za-z]+):\s*(?<value>.*?)\s*$")]
    private static partial Regex KeyValueLine();

    /// <summary>
    /// Matches a list item that opens with SessionNum and allows a negative number.
    /// </summary>
    [GeneratedRegex(@"^\s*-\s*SessionNum:\s*(?<num>-?\d+)\s*$")]
    private static partial Regex SessionStartLine();

    /// <summary>
    /// Extracts the <c>SessionInfo.Sessions[].SessionType</c> values of an iRacing session info
    /// YAML document, keyed by <c>SessionNum</c>. Line separators may be <c>\n</c> or
    /// <c>\r\n</c>.
    /// Returns an empty dictionary when the document is empty or has no <c>SessionInfo</c> section.
    /// </summary>
    public static IReadOnlyDictionary<int, string> ParseSessionTypes(string yaml)
    {
        var result = new Dictionary<int, string>();
        if (string.IsNullOrEmpty(yaml)) return result;

        bool inSessionInfo = false;
        int? currentNum = null;

        // Splitting on '\n' and then trimming '\r' handles both line-ending styles.
        foreach (var raw in yaml.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0) continue;

            // A line that starts with neither whitespace nor '-' is a new top-level key.
            bool topLevel = !char.IsWhiteSpace(line[0]) && line[0] != '-';
            if (topLevel)
            {
                inSessionInfo = line.StartsWith("SessionInfo:", StringComparison.Ordinal);
                currentNum = null;
                continue;
            }
            if (!inSessionInfo) continue;

            var sessionStart = SessionStartLine().Match(line);
            if (sessionStart.Success)
            {
                currentNum = int.Parse(sessionStart.Groups["num"].Value, CultureInfo.InvariantCulture);
                continue;
            }

            // Keys that appear before the first SessionNum item are ignored.
            if (currentNum is null) continue;
            var kv = KeyValueLine().Match(line);
            // A SessionType line at any indentation under the current item counts; for example, "
            // SessionType: Race" after "- SessionNum: 2" stores 2 as "Race", and a repeated number
            // overwrites the earlier value.
            if (kv.Success && kv.Groups["key"].Value == "SessionType")
            {
                result[currentNum.Value] = Unquote(kv.Groups["value"].Value);
            }
        }
        return result;
    }

    private static string Unquote(string value)
    {
        // Strips only a matching pair of quotes, so 'Race' becomes Race, while a value opening
        // with a double quote and closing with a single quote is left as is.
        if (value.Length >= 2 &&
            (value[0] == '"' || value[0] == '\'') &&
            value[^1] == value[0])
        {
            return value[1..^1];
        }
        return value;
    }
}
