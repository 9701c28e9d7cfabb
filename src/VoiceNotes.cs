/*
 * Turns a transcript into a Markdown draft: Entries splits it into trimmed sentences or label-led
 * pieces, and Journal or BugReport sorts each piece into sections by its leading word. Starts and
 * RemoveLead share one rule for what counts as a leading label, and Bullets fills empty sections
 * with a placeholder.
 */
using System.Text.RegularExpressions;
namespace Toolbox.Core;
/// <summary>Converts a Margin Notes or Bug Interview memo into a Markdown draft.</summary>
public static partial class VoiceNotes
{
	public const string MarginId = "margin-notes";
	public const string BugId = "bug-interview";
	public const int MaximumTranscriptLength = 32_000;
	/// <summary>
	/// The journal is dated with today's local date; any other module id throws.
	/// </summary>
	public static string Draft(string module, string transcript) => module switch
	{
		MarginId => Journal(transcript, DateOnly.FromDateTime(DateTime.Now)),
		BugId => BugReport(transcript),
		_ => throw new ArgumentException("Choose a voice memo module.")
	};
	public static string Journal(string transcript, DateOnly date)
	{
		var entries = Entries(transcript);
		var observations = new List<string>();
		var questions = new List<string>();
		foreach (var entry in entries)
		{
			if (Starts(entry, "question"))
				questions.Add(RemoveLead(entry, "question"));
			else if (entry.EndsWith('?') || Starts(entry, "I wonder"))
				questions.Add(entry);
			else
				observations.Add(RemoveLead(entry, "observation", "note", "reflection"));
		}
		return $"# Reading journal · {date:yyyy-MM-dd}\n\n" +
			$"## Observations\n{Bullets(observations)}\n\n## Questions\n{Bullets(questions)}\n";
	}
	public static string BugReport(string transcript)
	{
		var entries = Entries(transcript);
		var steps = new List<string>();
		var actual = new List<string>();
		var expected = new List<string>();
		var additional = new List<string>();
		string? environment = null;
		foreach (var entry in entries)
		{
			// The first matching branch wins, so "Then it should save" is a step, not an
			// expectation; later environment entries overwrite earlier ones.
			if (Starts(entry, "first", "then", "next", "finally", "step", "steps"))
				steps.Add(RemoveLead(entry, "steps", "step", "first", "then", "next", "finally"));
			else if (Starts(entry, "actual", "instead", "observed", "what happened"))
				actual.Add(RemoveLead(entry, "actual", "instead", "observed", "what happened"));
			else if (Starts(entry, "expected", "expectation", "should"))
				expected.Add(RemoveLead(entry, "expected", "expectation", "should"));
			else if (Starts(entry, "environment", "version", "app version", "operating system", "OS"))
				environment = RemoveLead(entry, "environment", "version", "app version", "operating system", "OS");
			else
				additional.Add(entry);
		}
		// Asks about the first missing part in the order steps, observed, expected, environment;
		// only a complete report gets the repeatability question.
		var clarification = steps.Count == 0
			? "What exact actions reproduce the problem?"
			: actual.Count == 0
				? "What do you see immediately after the last step?"
				: expected.Count == 0
					? "What should happen after the last step?"
					: environment is null
						? "Which app version and operating system did you use?"
						: "Does it happen every time with the same steps?";
		var stepText = steps.Count > 0
			? string.Join('\n', steps.Select((step, index) => $"{index + 1}. {step}"))
			: "Add the actions in the order you took them.";
		return $"# Bug report\n\n## Reproduction steps\n{stepText}\n\n" +
			$"## Expected\n{Bullets(expected)}\n\n## Observed\n{Bullets(actual)}\n\n" +
			$"## Environment\n{environment ?? "To confirm."}\n\n## Additional notes\n{Bullets(additional)}\n\n" +
			$"## Follow-up\n{clarification}\n";
	}
	private static IReadOnlyList<string> Entries(string transcript)
	{
		if (string.IsNullOrWhiteSpace(transcript))
			throw new ArgumentException("Transcribe a memo or paste text first.");
		if (transcript.Length > MaximumTranscriptLength)
			throw new ArgumentException($"Choose up to {MaximumTranscriptLength:N0} characters.");
		// Example: "Saw a bridge question: who built it" splits into "Saw a bridge" and "question:
		// who built it".
		return Separators().Split(transcript.Trim()).Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();
	}
	[GeneratedRegex(@"\r?\n+|(?<=[.!?])\s+|\s+(?=(?:question|observation|expected|actual|environment)\s*:)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
	private static partial Regex Separators();
	/// <summary>
	/// A label only counts at a word boundary: "question:" and "Then," match, but "questionable"
	/// does not match "question".
	/// </summary>
	private static bool Starts(string text, params string[] choices) => choices.Any(label =>
		text.StartsWith(label, StringComparison.OrdinalIgnoreCase) &&
		(text.Length == label.Length || char.IsWhiteSpace(text[label.Length]) || text[label.Length] == ':' || text[label.Length] == ',' || text[label.Length] == '.'));
	private static string RemoveLead(string text, params string[] labels)
	{
		var label = labels.FirstOrDefault(item => Starts(text, item));
		if (label is null)
			return text;
		// Strips the label and any following spaces, colons, commas, periods and hyphens; "Steps:
		// open file" gives "open file", while a bare "Expected." stays whole because nothing would
		// remain.
		var value = text[label.Length..].TrimStart(' ', ':', ',', '.', '-');
		return value.Length == 0 ? text : value;
	}
	private static string Bullets(IReadOnlyCollection<string> items) => items.Count == 0
		? "To add."
		: string.Join('\n', items.Select(item => $"- {item}"));
}
