/*
 * Runs one match against the input, reports success and hands the match back either way.
 */
using System.Text.RegularExpressions;

namespace OBNELIN.SPICE3.Mvvm.Extensions;

public static class RegexExt
{
	public static bool TryMatch(this Regex regex, string input, out Match match) => (match = regex.Match(input)).Success;
}
