/*
 * Tests FileJobs from preview through apply, undo and recovery, using real files in a temporary
 * folder and receipts in its receipts subfolder. Each test gets a fresh folder, which Dispose
 * deletes. The helper named File creates a source file, which is why System.IO.File is written out
 * in full wherever the library class is meant.
 */
using Toolbox.Core;

namespace Toolbox.Tests;

public sealed class FileJobsTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("toolbox-files-").FullName;
    readonly FileJobs jobs;

    public FileJobsTests() => jobs = new FileJobs(Path.Combine(folder, "receipts"));

    public void Dispose() => Directory.Delete(folder, true);

    string File(string name, string text = "content")
    {
        string path = Path.Combine(folder, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void MovesWithAReceiptAndUndoes()
    {
        string source = File("a.txt"), destination = Path.Combine(folder, "sorted", "b.txt");
        // Preview only judges the move, and the file stays in place until Apply.
        IReadOnlyList<MoveRow> rows = jobs.Preview([new MoveProposal(source, destination)]);
        Assert.Equal("Ready", Assert.Single(rows).State);
        FileReceipt receipt = jobs.Apply(rows);
        Assert.Equal("Applied", Assert.Single(receipt.Rows).State);
        Assert.True(System.IO.File.Exists(destination) && !System.IO.File.Exists(source));
        Assert.Equal("Undone", Assert.Single(jobs.Undo(receipt.Id).Rows).State);
        Assert.Equal("content", System.IO.File.ReadAllText(source));
        // After the undo the receipt is still stored, and Recover returns it with the Undone state
        // unchanged.
        Assert.Equal("Undone", Assert.Single(Assert.Single(jobs.Recover()).Rows).State);
    }

    [Fact]
    public void PreviewBlocksDuplicatesOccupiedAndRelativePaths()
    {
        string first = File("1.txt"), second = File("2.txt"), taken = File("taken.txt"), target = Path.Combine(folder, "same.txt");
        // The first proposal claims same.txt, so the second is blocked as a batch duplicate. The
        // third targets an existing file, and the fourth has a relative source.
        IReadOnlyList<MoveRow> rows = jobs.Preview([new(first, target), new(second, target), new(File("3.txt"), taken), new("relative.txt", target)]);
        Assert.Equal(["Ready", "Blocked", "Blocked", "Blocked"], rows.Select(row => row.State));
        Assert.Equal(["Destination is already in this batch.", "The destination already exists.", "A fully qualified local path is required."], rows.Skip(1).Select(row => row.Detail));
        // A proposal given a third argument comes back Blocked even though its destination is
        // free.
        Assert.Equal("Blocked", Assert.Single(jobs.Preview([new(first, Path.Combine(folder, "x.txt"), "Name clash.")])).State);
        // /dev/shm is a mount of its own on Linux, so a move there would be a copy and delete.
        if (OperatingSystem.IsLinux()) { Assert.Equal("The destination must be on the same volume.", Assert.Single(jobs.Preview([new(first, "/dev/shm/toolbox-moved.txt")])).Detail); }
    }

    [Fact]
    public void ApplyRefusesAFileChangedAfterPreview()
    {
        string source = File("draft.txt");
        IReadOnlyList<MoveRow> rows = jobs.Preview([new(source, Path.Combine(folder, "final.txt"))]);
        // Rewriting the source after preview makes Apply fail that row and leave the file where it
        // was.
        File("draft.txt", "edited since preview");
        MoveRow row = Assert.Single(jobs.Apply(rows).Rows);
        Assert.Equal(("Failed", "The file changed after preview."), (row.State, row.Detail));
        Assert.True(System.IO.File.Exists(source));
    }

    [Fact]
    public void RecoverSettlesQueuedAndInterruptedRows()
    {
        string moved = File("moved.txt"), waiting = File("waiting.txt");
        string movedTo = Path.Combine(folder, "moved-to.txt");
        IReadOnlyList<MoveRow> rows = jobs.Preview([new(moved, movedTo), new(waiting, Path.Combine(folder, "waiting-to.txt"))]);
        // As if the program stopped during the first move, before it reached the second.
        System.IO.File.Move(moved, movedTo);
        string id = Guid.NewGuid().ToString("N");
        LocalJson.Write(Path.Combine(folder, "receipts", id + ".json"), new FileReceipt(id, DateTimeOffset.UtcNow, [rows[0] with { State = "Moving" }, rows[1] with { State = "Queued" }]));
        FileReceipt recovered = Assert.Single(jobs.Recover());
        // The Moving row, whose file already sits at its destination, is settled as Applied. The
        // Queued row becomes Skipped.
        Assert.Equal(["Applied", "Skipped"], recovered.Rows.Select(row => row.State));
        // A second Recover gives the same states, so the settled receipt was saved and recovery
        // can be repeated.
        Assert.Equal(["Applied", "Skipped"], Assert.Single(jobs.Recover()).Rows.Select(row => row.State));
        // Receipt ids that contain path separators are refused before any file is touched.
        Assert.Throws<ArgumentException>(() => jobs.Undo("../escape"));
    }
}
