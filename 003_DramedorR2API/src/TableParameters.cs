/*
 * Collects the distinct ":name" parameters in SQL text, in order of first appearance.
 */
using System.Text.RegularExpressions;

namespace Dramedor.R2API;

internal static class TableParameters
{
    /// <summary>
    /// The lookbehind skips names after a double colon, so "x::int" yields no parameter.
    /// </summary>
    private static readonly Regex ParameterPattern = new(
        @"(?<!:):(?<name>[A-Za-z_][A-Za-z0-9_]*)",
        RegexOptions.Compiled);

    public static List<string> FromSql(string sql)
    {
        var names = new List<string>();
        foreach (Match match in ParameterPattern.Matches(sql))
        {
            var name = match.Groups["name"].Value;
            // The comparison ignores case, so "Id" after "ID" is dropped and the first spelling
            // wins.
            if (!names.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                names.Add(name);
            }
        }
        return names;
    }
}
