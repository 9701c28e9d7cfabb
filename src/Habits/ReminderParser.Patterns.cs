/*
 * Source-generated regexes that read due dates and owners from reminder text, collapse horizontal
 * whitespace and split text into sentences.
 */
using System.Text.RegularExpressions;

namespace Toolbox.Core.Habits;

internal static partial class ReminderParser
{
    [GeneratedRegex(@"(?:^|\s)due\s*=\s*(?<date>\d{4}-\d{2}-\d{2})(?=\s|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DueDateRegex();

    /// <summary>
    /// Owner is one or two letter-led words and must end before "due=", a semicolon or comma, or
    /// the end.
    /// </summary>
    [GeneratedRegex(@"(?:^|\s)owner\s*=\s*(?<owner>\p{L}[\p{L}\p{M}'-]*(?: \p{L}[\p{L}\p{M}'-]*)?)(?=\s+due\s*=|\s*[;,]|\s*$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OwnerFieldRegex();

    /// <summary>
    /// Matches spaces and tabs but keeps line breaks.
    /// </summary>
    [GeneratedRegex(@"[^\S\r\n]+", RegexOptions.None)]
    private static partial Regex HorizontalWhitespaceRegex();

    /// <summary>
    /// Splits at line breaks, after ., ! or ?, or before a label such as "actual:".
    /// </summary>
    [GeneratedRegex(@"\r?\n+|(?<=[.!?])\s+|\s+(?=(?:question|observation|expected|actual|environment)\s*:)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SentenceSplitRegex();
}
