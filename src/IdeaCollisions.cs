/*
 * Finds sentences in two passages that share vocabulary. Run splits the input at a marker line
 * into two lists of line-numbered sentences and reduces each sentence to a set of stemmed content
 * words. It then scores every cross-passage sentence pair by how many terms the two share. Strong
 * pairs become connections and single-term pairs become weak links. Bad input surfaces as
 * ArgumentException from Run or Split.
 */
using System.Text.RegularExpressions;

namespace Toolbox.Core;

public sealed record CollisionQuote(int Line, string Text);
public sealed record IdeaCollision(CollisionQuote First, CollisionQuote Second, IReadOnlyList<string> SharedTerms);
public sealed record CollisionReport(IReadOnlyList<IdeaCollision> Connections, IReadOnlyList<IdeaCollision> WeakLinks);

public static partial class IdeaCollisions
{
    public const string ModuleId = "idea-collisions", Marker = "--- SECOND TEXT ---", DemoFile = "idea-collisions-demo.txt";
    public const int InputLimit = 60_000;
    /// <summary>
    /// SupportThreshold is the minimum shared-term count for a connection, so pairs below it can
    /// only be weak links. ConnectionLimit caps both lists.
    /// </summary>
    const int SentenceLimit = 400, ConnectionLimit = 2, SupportThreshold = 2;
    /// <summary>
    /// Frequent words of four or more letters; shorter words never reach this filter because Words
    /// matches only runs of four letters or more.
    /// </summary>
    static readonly HashSet<string> Common = new(StringComparer.OrdinalIgnoreCase)
    { "the", "and", "that", "then", "with", "from", "this", "were", "have", "they", "said", "into", "there", "before", "after", "about", "which", "when", "would", "could", "their", "what", "where", "only", "some", "them", "been", "will", "because", "again", "most", "more", "also", "just", "than", "your", "very" };

    public static CollisionReport Run(string source)
    {
        if (source.Length > InputLimit) throw new ArgumentException($"Choose up to {InputLimit:N0} characters.");
        var (first, second) = Split(source);
        var firstTerms = first.Select(quote => (quote, terms: Terms(quote.Text))).ToArray();
        var secondTerms = second.Select(quote => (quote, terms: Terms(quote.Text))).ToArray();
        // Every first-passage sentence is paired with every second-passage sentence, and pairs
        // with no shared term are dropped. The rest rank by shared count descending, then by the
        // first quote's line, then the second's. Sentences on the same line tie and keep their
        // input order, since LINQ ordering is stable.
        var ranked = firstTerms.SelectMany(a => secondTerms, (a, b) => (a, b))
            .Select(pair => (pair.a, pair.b, shared: pair.a.terms.Where(pair.b.terms.Contains).Order(StringComparer.Ordinal).ToArray()))
            .Where(pair => pair.shared.Length != 0)
            .OrderByDescending(pair => pair.shared.Length).ThenBy(pair => pair.a.quote.Line).ThenBy(pair => pair.b.quote.Line)
            .Select(pair => new IdeaCollision(pair.a.quote, pair.b.quote, pair.shared)).ToArray();
        var connections = new List<IdeaCollision>();
        // Keys are prefixed by side, so the same sentence text in both passages is tracked
        // separately.
        var used = new HashSet<string>(StringComparer.Ordinal);
        // Greedy selection takes the highest-ranked strong pair and skips any later pair that
        // reuses either of its sentences. For example, ranked pairs (A,X) with 3 terms, (A,Y) with
        // 2 and (B,Y) with 2 yield (A,X) then (B,Y).
        foreach (var collision in ranked.Where(p => p.SharedTerms.Count >= SupportThreshold))
        {
            if (connections.Count == ConnectionLimit) break;
            if (used.Contains("1:" + collision.First.Text) || used.Contains("2:" + collision.Second.Text)) continue;
            connections.Add(collision);
            used.Add("1:" + collision.First.Text);
            used.Add("2:" + collision.Second.Text);
        }
        // Weak links are the first two pairs sharing exactly one term, in rank order, with no
        // reuse check.
        return new(connections, ranked.Where(p => p.SharedTerms.Count < SupportThreshold).Take(ConnectionLimit).ToArray());
    }

    /// <summary>
    /// Line numbers count every physical line, including the marker and blank lines. A sentence
    /// repeated verbatim within one passage is kept only at its first line. Clearing seen at the
    /// marker lets the second passage repeat text from the first.
    /// </summary>
    static (List<CollisionQuote>, List<CollisionQuote>) Split(string source)
    {
        var first = new List<CollisionQuote>();
        var second = new List<CollisionQuote>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var hasSecond = false;
        var line = 0;
        using var reader = new StringReader(source);
        while (reader.ReadLine() is { } physicalLine)
        {
            line++;
            // The marker must fill the whole line apart from surrounding whitespace, and a second
            // occurrence is rejected.
            if (physicalLine.Trim().Equals(Marker, StringComparison.Ordinal))
            {
                if (hasSecond) throw new ArgumentException("Keep exactly one second-text marker.");
                hasSecond = true;
                seen.Clear();
                continue;
            }
            // Several sentences on one physical line all get that line's number.
            foreach (var part in SentenceBreak().Split(physicalLine))
            {
                var cleaned = part.Trim();
                if (cleaned.Length == 0 || !seen.Add(cleaned)) continue;
                var target = hasSecond ? second : first;
                // Throws when a passage reaches its 401st distinct sentence.
                if (target.Count == SentenceLimit) throw new ArgumentException($"Keep each passage to {SentenceLimit} sentences or fewer.");
                target.Add(new(line, cleaned));
            }
        }
        if (!hasSecond) throw new ArgumentException($"Add {Marker} on its own line between the two passages.");
        if (first.Count == 0 || second.Count == 0) throw new ArgumentException("Add text on both sides of the second-text marker.");
        return (first, second);
    }

    static HashSet<string> Terms(string text) => Words().Matches(text).Select(word => word.Value.ToLowerInvariant()).Where(word => !Common.Contains(word)).Select(Stem).ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Strips at most one suffix. For example, 'running' (7 letters) becomes 'runn', 'walked' (6)
    /// becomes 'walk' and 'rings' becomes 'ring', while 'class' keeps its double s.
    /// </summary>
    static string Stem(string word) => word.Length > 6 && word.EndsWith("ing", StringComparison.Ordinal) ? word[..^3] : word.Length > 5 && word.EndsWith("ed", StringComparison.Ordinal) ? word[..^2] : word.Length > 4 && word.EndsWith('s') && !word.EndsWith("ss", StringComparison.Ordinal) ? word[..^1] : word;
    /// <summary>
    /// The lookbehind keeps closing punctuation with the preceding sentence and splits only where
    /// whitespace follows it.
    /// </summary>
    [GeneratedRegex(@"(?<=[.!?])\s+")] private static partial Regex SentenceBreak();
    /// <summary>
    /// Words are runs of four or more Unicode letters, so digits, apostrophes and hyphens break a
    /// word.
    /// </summary>
    [GeneratedRegex(@"\p{L}{4,}", RegexOptions.CultureInvariant)] private static partial Regex Words();
}
