/*
 * Compares a recalled account with a source note, given together as one text split by a marker
 * line, and judges each recall sentence as grounded, contradicted or uncertain. Run validates the
 * size, Split breaks each side into deduplicated sentences, and Terms reduces every sentence to
 * keys for stemmed content words and normalized numbers. Each recall sentence is paired with the
 * note sentence sharing the most keys. Differing numbers or a mismatch in negation make a
 * contradiction, and otherwise the share of recall keys found decides grounding. Note sentences
 * never paired come back as missing, and MemoryCheckSmoke installs the module, runs its demo
 * through Run and uninstalls it again.
 */
using System.Text.RegularExpressions;

namespace Toolbox.Core;

/// <summary>One sentence and the 1-based input line it comes from.</summary>
public sealed record MemoryQuote(int Line, string Text);

/// <summary>One comparison between a recall detail and the source note.</summary>
/// <param name="Verdict">Grounded, contradicted, or uncertain judgment.</param>
/// <param name="Recall">Detail from the memory.</param>
/// <param name="Evidence">Source excerpt when one sentence had enough overlap.</param>
/// <param name="Unmatched">Meaningful details not represented by the source sentence.</param>
/// <param name="Reason">Explanation for the verdict.</param>
public sealed record MemoryJudgment(string Verdict, MemoryQuote Recall, MemoryQuote? Evidence, IReadOnlyList<string> Unmatched, string Reason);

/// <summary>Ordered findings plus source lines no memory sentence touched.</summary>
/// <param name="Judgments">One judgment per recall sentence in source order.</param>
/// <param name="Missing">Uncovered source lines in source order.</param>
public sealed record MemoryReport(IReadOnlyList<MemoryJudgment> Judgments, IReadOnlyList<MemoryQuote> Missing);

/// <summary>Deterministic exact-detail comparison for memory versus source notes.</summary>
public static partial class MemoryCheck
{
    public const string ModuleId = "memory-check";
    public const string Marker = "--- SOURCE NOTE ---";
    public const string DemoFile = "memory-check-demo.txt";
    public const string Grounded = "grounded";
    public const string Contradicted = "contradicted";
    public const string Uncertain = "uncertain";
    public const int InputLimit = 60000;

    /// <summary>
    /// These cap the sentences on each side, set the fewest shared keys needed to pair two
    /// sentences, and set the fraction of recall keys the paired note sentence must hold to count
    /// as grounded.
    /// </summary>
    const int SentenceLimit = 400;
    const int MatchThreshold = 2;
    const double GroundedCoverage = 0.75;

    /// <summary>
    /// Words in this set are dropped from matching regardless of case; words shorter than four
    /// letters are dropped anyway, so only longer words need listing.
    /// </summary>
    static readonly HashSet<string> Common = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "that", "then", "with", "from", "this", "were", "have", "they", "said", "into", "there", "before", "after", "about", "which", "when", "would", "could", "their", "what", "where", "only", "some", "them", "been", "will", "because", "again", "most", "more", "also", "just", "than", "your", "very", "think", "maybe", "probably", "remember", "believe", "guess", "pretty", "sure", "unsure", "perhaps",
    };

    /// <summary>
    /// Number words map to digit keys so that "three" and "3" both become the key "#3".
    /// </summary>
    static readonly Dictionary<string, string> NumberWords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["one"] = "1", ["two"] = "2", ["three"] = "3", ["four"] = "4", ["five"] = "5", ["six"] = "6",
        ["seven"] = "7", ["eight"] = "8", ["nine"] = "9", ["ten"] = "10", ["eleven"] = "11", ["twelve"] = "12",
    };

    public static MemoryReport Run(string source)
    {
        if (source.Length > InputLimit)
            throw new ArgumentException($"Choose up to {InputLimit:N0} characters.");
        var (memory, notes) = Split(source);
        // Each note sentence is reduced to terms once and reused for every recall sentence.
        var targets = notes.Select(quote => Terms(quote.Text)).ToArray();
        var matched = new HashSet<int>();
        var judgments = new List<MemoryJudgment>();
        foreach (var recall in memory)
        {
            var terms = Terms(recall.Text);
            var best = -1;
            var score = 0;
            // The strict greater-than keeps the earliest note sentence among ties, and because
            // score starts at zero a sentence sharing nothing leaves best at -1.
            for (var index = 0; index < notes.Count; index++)
            {
                var shared = terms.Keys.Count(targets[index].ContainsKey);
                if (shared <= score)
                    continue;
                best = index;
                score = shared;
            }
            // A recall sentence sharing only one key with its closest note sentence is judged
            // uncertain with no evidence, and all of its terms are listed as unmatched.
            if (best < 0 || score < MatchThreshold)
            {
                judgments.Add(new MemoryJudgment(
                    Uncertain, recall, null, terms.Values.ToArray(),
                    "The source note has no sentence that shares enough wording to judge this detail."));
                continue;
            }
            // Only paired note sentences count as covered, so an uncertain judgment that has no
            // evidence does not stop a note sentence being reported missing.
            matched.Add(best);
            var evidence = notes[best];
            var target = targets[best];
            var unmatched = terms.Where(term => !target.ContainsKey(term.Key)).Select(term => term.Value).ToArray();
            var memoryNumbers = Numbers(terms);
            var sourceNumbers = Numbers(target);
            // A contradiction needs a number on each side that the other lacks; recall "3 boxes"
            // against note "5 boxes" gives "The source gives 5 where the recall says 3". A recall
            // that only adds a number falls through to the later checks.
            if (memoryNumbers.Except(sourceNumbers).Any() && sourceNumbers.Except(memoryNumbers).Any())
            {
                judgments.Add(new MemoryJudgment(
                    Contradicted, recall, evidence, unmatched,
                    $"The source gives {string.Join(", ", sourceNumbers.Except(memoryNumbers).Select(number => target[number]))} "
                    + $"where the recall says {string.Join(", ", memoryNumbers.Except(sourceNumbers).Select(number => terms[number]))}."));
            }
            else if (Negated(recall.Text) != Negated(evidence.Text))
            {
                judgments.Add(new MemoryJudgment(Contradicted, recall, evidence, unmatched, "One sentence negates what the other states."));
            }
            else if (score / (double)terms.Count >= GroundedCoverage)
            {
                judgments.Add(new MemoryJudgment(Grounded, recall, evidence, unmatched, "The source sentence contains this detail."));
            }
            else
            {
                judgments.Add(new MemoryJudgment(
                    Uncertain, recall, evidence, unmatched,
                    "The closest source sentence supports only part of this detail."));
            }
        }
        var missing = notes.Where((_, index) => !matched.Contains(index)).ToArray();
        return new MemoryReport(judgments, missing);
    }

    /// <summary>
    /// Line numbers count every input line, the marker included, and all sentences on one line
    /// share that line's number. Clearing the seen set at the marker lets the same sentence appear
    /// once on each side, while repeats within a side are dropped and keep their first line.
    /// </summary>
    static (List<MemoryQuote> Memory, List<MemoryQuote> Notes) Split(string source)
    {
        var memory = new List<MemoryQuote>();
        var notes = new List<MemoryQuote>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var marked = false;
        var line = 0;
        using var reader = new StringReader(source);
        while (reader.ReadLine() is { } raw)
        {
            line++;
            if (raw.Trim().Equals(Marker, StringComparison.Ordinal))
            {
                if (marked)
                    throw new ArgumentException("Keep exactly one source-note marker.");
                marked = true;
                seen.Clear();
                continue;
            }
            // Text is split after a period, exclamation or question mark that is followed by
            // whitespace.
            foreach (var piece in SentenceBreak().Split(raw))
            {
                var text = piece.Trim();
                if (text.Length == 0 || !seen.Add(text))
                    continue;
                var list = marked ? notes : memory;
                // The check runs before adding, so the exception fires at the sentence after the
                // limit is reached.
                if (list.Count == SentenceLimit)
                    throw new ArgumentException($"Keep each side to {SentenceLimit} sentences or fewer.");
                list.Add(new MemoryQuote(line, text));
            }
        }
        if (!marked)
            throw new ArgumentException("Add --- SOURCE NOTE --- on its own line between your recall and the source note.");
        if (memory.Count == 0 || notes.Count == 0)
            throw new ArgumentException("Add your recall above the marker and the source note below it.");
        return (memory, notes);
    }

    [GeneratedRegex(@"(?<=[.!?])\s+")]
    private static partial Regex SentenceBreak();

    [GeneratedRegex(@"\d[\d,]*(?:\.\d+)?|\p{L}+", RegexOptions.CultureInvariant)]
    private static partial Regex Words();

    /// <summary>
    /// Each key maps to the first spelling seen. Digits become "#" plus the digits with commas
    /// removed, so "1,200" and "1200" share "#1200" while decimals keep their point. Number words
    /// are checked before the length filter, so "six" and "ten" still count. Other words are
    /// lowercased and stemmed.
    /// </summary>
    static Dictionary<string, string> Terms(string text)
    {
        var terms = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Match match in Words().Matches(text))
        {
            var value = match.Value;
            string key;
            if (char.IsAsciiDigit(value[0]))
                key = "#" + value.Replace(",", "", StringComparison.Ordinal);
            else if (NumberWords.TryGetValue(value, out var number))
                key = "#" + number;
            else
            {
                if (value.Length < 4 || Common.Contains(value))
                    continue;
                key = Stem(value.ToLowerInvariant());
            }
            terms.TryAdd(key, value);
        }
        return terms;
    }

    /// <summary>
    /// Number keys are exactly those that carry the "#" prefix.
    /// </summary>
    static HashSet<string> Numbers(Dictionary<string, string> terms)
    {
        return terms.Keys.Where(key => key.StartsWith('#')).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Contractions are caught with both the straight and the curly apostrophe.
    /// </summary>
    [GeneratedRegex(@"\b(?:not|never|no|none|without)\b|n't\b|n’t\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Negation();

    static bool Negated(string text) => Negation().IsMatch(text);

    /// <summary>
    /// Only the first rule that fits applies, and the length guards leave short words whole:
    /// "walking" becomes "walk", "wanted" becomes "want", "boxes" becomes "box", "notes" becomes
    /// "note" and "class" stays "class".
    /// </summary>
    static string Stem(string word)
    {
        if (word.Length > 6 && word.EndsWith("ing", StringComparison.Ordinal)) return word[..^3];
        if (word.Length > 5 && word.EndsWith("ed", StringComparison.Ordinal)) return word[..^2];
        if (word.Length > 5 && word.EndsWith("es", StringComparison.Ordinal) && !word.EndsWith("ses", StringComparison.Ordinal)) return word[..^2];
        if (word.Length > 4 && word.EndsWith('s') && !word.EndsWith("ss", StringComparison.Ordinal)) return word[..^1];
        return word;
    }
}

/// <summary>
/// Runs an install, use and uninstall cycle of the memory-check package against a live catalog.
/// </summary>
public static class MemoryCheckSmoke
{
    /// <summary>
    /// The text-cleaner module is installed first if it is absent, and memory-check must start
    /// uninstalled or the test throws.
    /// </summary>
    public static void Verify(ModuleCatalog catalog, string starterRoot)
    {
        // Earlier starter modules are prerequisites; this isolates Memory Check's own lifecycle.
        var baseModule = ModuleCatalog.ReadPackage(Path.Combine(starterRoot, "text-cleaner.toolboxmodule"));
        var baseManifest = catalog.Verify(baseModule);
        if (catalog.Installed("text-cleaner") is null)
            catalog.Install(baseModule, baseManifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        var baseVersion = catalog.Installed("text-cleaner")?.Version;
        if (catalog.Installed(MemoryCheck.ModuleId) is not null)
            throw new InvalidOperationException("The Memory Check smoke test requires it to start uninstalled.");
        var package = ModuleCatalog.ReadPackage(Path.Combine(starterRoot, MemoryCheck.ModuleId + ".toolboxmodule"));
        var manifest = catalog.Verify(package);
        catalog.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        if (catalog.Installed(MemoryCheck.ModuleId)?.Version != manifest.Version)
            throw new InvalidOperationException("Memory Check did not install.");
        var demo = File.ReadAllText(Path.Combine(starterRoot, MemoryCheck.DemoFile));
        // Taking index 1 relies on the demo holding the marker, and everything after the marker is
        // the note text that evidence is checked against.
        var note = demo.Split(MemoryCheck.Marker)[1];
        var report = MemoryCheck.Run(demo);
        if (!report.Judgments.Select(item => item.Verdict)
                .SequenceEqual([MemoryCheck.Grounded, MemoryCheck.Contradicted, MemoryCheck.Uncertain])
            || report.Judgments.Any(item => item.Evidence is null || !note.Contains(item.Evidence.Text, StringComparison.Ordinal))
            || report.Missing.Select(item => item.Line).SingleOrDefault() != 8)
            throw new InvalidDataException("Memory Check returned a judgment without an exact source excerpt.");
        // After removal the test confirms that memory-check is gone and that the text-cleaner
        // version is unchanged.
        catalog.Uninstall(MemoryCheck.ModuleId);
        if (catalog.Installed(MemoryCheck.ModuleId) is not null
            || catalog.Installed("text-cleaner")?.Version != baseVersion)
            throw new InvalidOperationException("Memory Check removal changed another module or left itself installed.");
    }
}
