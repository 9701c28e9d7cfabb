/*
 * xUnit tests for the Toolbox.Core text helpers: finding idea links across a marker, judging
 * recalled details against a source, pulling action items from notes, cleaning text, drafting
 * voice-note documents, and reading and transcribing WAV memos. Most tests build their input
 * inline. The audio tests write temporary WAV files and delete them in finally. Transcription
 * needs a starter WAV copied beside the test binaries and a pocketsphinx model at a fixed system
 * path.
 */
using Toolbox.Core;

namespace Toolbox.Tests;

public sealed class TextModuleTests
{
    [Fact]
    public void IdeaCollisionsLinksSentencesAcrossTheMarker()
    {
        string source = "Gardens need patient watering every evening.\nCities hum with traffic.\n"
            + IdeaCollisions.Marker + "\nPatient teachers keep watering small habits.\nTraffic lights blink.";
        CollisionReport report = IdeaCollisions.Run(source);
        IdeaCollision link = Assert.Single(report.Connections);
        Assert.Equal((1, 4), (link.First.Line, link.Second.Line));
        // The expected term is "water" although the text says "watering", so terms are compared in
        // a reduced form. The traffic pair shares one term and is expected only as a weak link.
        Assert.Equal(["patient", "water"], link.SharedTerms);
        Assert.Equal(["traffic"], Assert.Single(report.WeakLinks).SharedTerms);
    }

    [Fact]
    public void IdeaCollisionsAndMemoryCheckRefuseAMissingOrRepeatedMarker()
    {
        // Both tools must name their marker in the error text. Input is refused when the marker
        // repeats or nothing follows it.
        Assert.Contains(IdeaCollisions.Marker, Assert.Throws<ArgumentException>(() => IdeaCollisions.Run("One passage only.")).Message);
        Assert.Contains(MemoryCheck.Marker, Assert.Throws<ArgumentException>(() => MemoryCheck.Run("One passage only.")).Message);
        Assert.Throws<ArgumentException>(() => MemoryCheck.Run($"a\n{MemoryCheck.Marker}\nb\n{MemoryCheck.Marker}\nc"));
        Assert.Throws<ArgumentException>(() => IdeaCollisions.Run($"Only text.\n{IdeaCollisions.Marker}\n"));
    }

    [Fact]
    public void MemoryCheckJudgesEachRecalledDetail()
    {
        // The expected verdicts, evidence line and missing line all depend on this exact line
        // layout, so moving any line changes them.
        string source = "The meeting started at nine in the library.\nThe speaker did not bring slides.\nPizza arrived for everyone afterwards.\n"
            + MemoryCheck.Marker + "\nThe meeting started at 9 in the library.\nThe speaker brought slides about river barges.\nCoffee was served.";
        MemoryReport report = MemoryCheck.Run(source);
        Assert.Equal([MemoryCheck.Grounded, MemoryCheck.Contradicted, MemoryCheck.Uncertain], report.Judgments.Select(item => item.Verdict));
        Assert.Equal(6, report.Judgments[1].Evidence!.Line);
        Assert.Null(report.Judgments[2].Evidence);
        Assert.Equal(7, Assert.Single(report.Missing).Line);
        // The number word "twelve" must conflict with the digits 14, and the reason must quote the
        // recalled value.
        var numbers = MemoryCheck.Run("We counted twelve boats.\n" + MemoryCheck.Marker + "\nWe counted 14 boats.");
        Assert.Equal(MemoryCheck.Contradicted, numbers.Judgments[0].Verdict);
        Assert.Contains("14", numbers.Judgments[0].Reason);
    }

    [Fact]
    public void BrainDumpExtractsActionsWithOwnerAndDue()
    {
        string text = "Notes from Monday\n- [ ] Send the budget owner=Ana Lima due=2025-03-14\nTODO: book the room due=2024-02-30\nCall the vendor someday";
        IReadOnlyList<ActionItem> actions = TextTools.ExtractActions(text);
        Assert.Equal(2, actions.Count);
        Assert.Equal(("Ana Lima", "2025-03-14"), (actions[0].Owner, actions[0].Due));
        Assert.Equal((null, null), (actions[1].Owner, actions[1].Due));
        // Spaces around "=" are accepted for due.
        Assert.Equal(("Bo", "2025-04-01"), TextTools.ExtractActions("TODO: call owner=Bo due = 2025-04-01").Select(item => (item.Owner, item.Due)).Single());
        Assert.True(TextTools.HasSupportedEvidence(text, actions[1]));
        // Evidence must match the source text. A reworded line or blank evidence is not supported.
        Assert.False(TextTools.HasSupportedEvidence(text, actions[1] with { Evidence = "TODO: book a room" }));
        Assert.False(TextTools.HasSupportedEvidence(text, actions[1] with { Evidence = " " }));
    }

    [Fact]
    public void TextCleanerNormalisesLineEndsAndSpaces()
    {
        // CRLF and a lone CR each become one newline, so "\r\r" yields an empty line. Runs of
        // spaces and tabs collapse to one space and the ends are trimmed.
        Assert.Equal("a b\nc\n\nd", TextTools.Clean("  a \t b\r\nc\r\rd  "));
    }

    [Fact]
    public void VoiceNotesDraftsJournalAndBugReport()
    {
        // Cue words route lines into sections and are stripped: "Observation:", "first", "then",
        // "instead", "expected" and "version".
        string journal = VoiceNotes.Draft(VoiceNotes.MarginId, "Observation: the bridge is a promise.\nI wonder who built it");
        Assert.Contains("## Observations\n- the bridge is a promise.\n\n## Questions\n- I wonder who built it\n", journal);
        string report = VoiceNotes.Draft(VoiceNotes.BugId, "first open settings\nthen press save\ninstead it closes\nexpected it saves\nversion 2.1 on Linux");
        Assert.Contains("## Reproduction steps\n1. open settings\n2. press save\n", report);
        Assert.Contains("## Observed\n- it closes\n", report);
        Assert.Contains("## Expected\n- it saves\n", report);
        Assert.Contains("## Environment\n2.1 on Linux\n", report);
        Assert.EndsWith("## Follow-up\nDoes it happen every time with the same steps?\n", report);
        // Without step cues, the draft asks for the exact actions instead.
        Assert.Contains("What exact actions", VoiceNotes.Draft(VoiceNotes.BugId, "it crashed"));
        Assert.Throws<ArgumentException>(() => VoiceNotes.Draft(VoiceNotes.BugId, " "));
        Assert.Throws<ArgumentException>(() => VoiceNotes.Draft("other", "text"));
    }

    [Fact]
    public async Task TranscribesAMemoRecordedAtAnotherRate()
    {
        string path = Path.Combine(Path.GetTempPath(), $"toolbox-memo-test-{Guid.NewGuid():N}.wav");
        try
        {
            // The memo is resampled to 22050 Hz mono before being written back, so transcription
            // has to cope with a rate other than the source file's.
            LoopAudio memo = (await LocalSpeech.ReadMemoAsync(Path.Combine(AppContext.BaseDirectory, "starter", "margin-notes-demo.wav"), CancellationToken.None)).Mono(22050);
            File.WriteAllBytes(path, memo.Clip(0, memo.Frames, 1));
            string transcript = await LocalSpeech.TranscribeAsync("/usr/share/pocketsphinx/model/en-us", path);
            Assert.Contains("bridge", transcript.Split('\n')[0]);
            Assert.StartsWith("i wonder", transcript.Split('\n')[1]);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task VoiceMemosRefuseIncompleteAndSilentAudio()
    {
        string path = Path.Combine(Path.GetTempPath(), $"toolbox-memo-test-{Guid.NewGuid():N}.wav");
        try
        {
            // One second of zero samples at 16000 Hz must be refused as silent.
            File.WriteAllBytes(path, new LoopAudio(16000, 1, new float[16000]).Clip(0, 16000, 1));
            Assert.Contains("silent", (await Assert.ThrowsAsync<InvalidDataException>(() => LocalSpeech.ReadMemoAsync(path, CancellationToken.None))).Message);
            // Cutting 200 bytes truncates the data. The "incomplete" error is expected even with a
            // nonexistent model path, so the file is checked before the model is used.
            File.WriteAllBytes(path, File.ReadAllBytes(path)[..^200]);
            Assert.Contains("incomplete", (await Assert.ThrowsAsync<InvalidDataException>(() => LocalSpeech.TranscribeAsync("/none", path))).Message);
        }
        finally { File.Delete(path); }
    }
}
