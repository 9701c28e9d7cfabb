/*
 * Finds explicitly marked action items in line-based text and reads an optional owner and due date
 * from each one. Each item keeps its trimmed source line as evidence, which HasSupportedEvidence
 * looks for in a source text; Clean separately normalizes line endings and spacing.
 */
using System.Globalization;
using System.Text.RegularExpressions;
namespace Toolbox.Core;
/// <summary>Extracts action items without treating every imperative sentence as a commitment.</summary>
public static partial class TextTools
{
	public static IReadOnlyList<ActionItem> ExtractActions(string text)
	{
		var results = new List<ActionItem>();
		// Lines are trimmed, so a trailing carriage return from CRLF input never reaches the
		// patterns or the evidence.
		foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			var action = ExplicitAction().Match(line);
			if (!action.Success)
				continue;
			var actionText = action.Groups["action"].Value.Trim();
			if (actionText.Length == 0)
				continue;
			// An owner is one or two letter-led words after "owner=", and must be followed by
			// "due=" (spaces allowed around "="), a ";" or ",", or the end of the text; otherwise the
			// item has no owner.
			var owner = ExplicitOwner().Match(actionText) is { Success: true } owned ? owned.Groups["owner"].Value : null;
			var dueMatch = ExplicitDate().Match(actionText);
			// A date must match the pattern and also be a real calendar date: a well-formed but
			// impossible value such as month 13 matches ExplicitDate yet fails parsing, so due
			// stays null.
			var due = dueMatch.Success && DateOnly.TryParseExact(dueMatch.Groups["date"].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate)
				? parsedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
				: null;
			results.Add(new ActionItem(actionText, line, owner, due));
		}
		return results;
	}
	/// <summary>
	/// An item taken by ExtractActions from the same source passes, because its evidence is a
	/// trimmed substring of that text; blank evidence never passes.
	/// </summary>
	public static bool HasSupportedEvidence(string source, ActionItem item) => !string.IsNullOrWhiteSpace(item.Evidence) && source.Contains(item.Evidence, StringComparison.Ordinal);
	public static string Clean(string text) => string.Join('\n', text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n').Select(line => HorizontalWhitespace().Replace(line.Trim(), " ")));
	[GeneratedRegex(@"^(?:(?:[-*]\s*)?\[\s\]|(?:[-*]\s*)?(?:todo|action(?: item)?)\s*:)\s*(?<action>.+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
	private static partial Regex ExplicitAction();
	[GeneratedRegex(@"(?:^|\s)owner\s*=\s*(?<owner>\p{L}[\p{L}\p{M}'-]*(?: \p{L}[\p{L}\p{M}'-]*)?)(?=\s+due\s*=|\s*[;,]|\s*$)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
	private static partial Regex ExplicitOwner();
	[GeneratedRegex(@"(?:^|\s)due\s*=\s*(?<date>\d{4}-\d{2}-\d{2})(?=\s|$)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
	private static partial Regex ExplicitDate();
	/// <summary>
	/// Matches whitespace other than CR and LF, so Clean collapses "a \t b" to "a b" without
	/// joining lines.
	/// </summary>
	[GeneratedRegex(@"[^\S\r\n]+")]
	private static partial Regex HorizontalWhitespace();
}
