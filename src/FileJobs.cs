/*
 * Plans, performs, records and reverses same-volume file moves, keeping one JSON receipt per batch
 * under the root folder. Preview checks each proposed move, marks it Ready or Blocked with a
 * reason, and records a content stamp of the source. Apply queues the Ready rows, saves the
 * receipt, then moves each file, saving the receipt before and after each move so an interruption
 * leaves a Moving or Queued row on disk. Undo replays rows backwards, and Recover scans saved
 * receipts to settle rows left mid-operation by checking which paths exist.
 */
using System.Security.Cryptography;

namespace Toolbox.Core;

/// <summary>
/// State is a plain string that moves through Blocked, Ready, Queued, Moving/Undoing,
/// Applied/Undone, Failed/Undo blocked, Skipped or Review required; Temporary is set only for
/// case-only renames.
/// </summary>
public sealed record MoveRow(string Source, string Destination, string? Temporary, FileStamp? Stamp, string State, string? Detail = null);
public sealed record FileReceipt(string Id, DateTimeOffset Created, IReadOnlyList<MoveRow> Rows);

public sealed class FileJobs
{
    /// <summary>
    /// Windows and macOS paths are compared case-insensitively, others ordinally; used for volume
    /// roots and case-only rename detection.
    /// </summary>
    private static readonly StringComparison PathComparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    private readonly string root;

    /// <summary>
    /// The receipt folder is created up front so Save and Recover can assume it exists.
    /// </summary>
    public FileJobs(string root) { this.root = root; Directory.CreateDirectory(root); }
    public IReadOnlyList<MoveRow> Preview(IEnumerable<MoveProposal> proposals)
    {
        List<MoveRow> rows = [];
        // Duplicate detection follows the same case rule as PathComparison, so on Windows
        // "C:\A.txt" and "C:\a.txt" count as one source.
        HashSet<string> sources = new(OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        HashSet<string> destinations = new(sources.Comparer);
        foreach (MoveProposal proposal in proposals)
        {
            // Each row starts Blocked and becomes Ready only if every check below passes; any
            // reportable exception keeps it Blocked with the message as Detail.
            MoveRow row = new(proposal.Source, proposal.Destination, null, null, "Blocked");
            try
            {
                if (proposal.Issue is not null) { throw new IOException(proposal.Issue); }
                string source = CheckedPath(proposal.Source), destination = CheckedPath(proposal.Destination);
                row = row with { Source = source, Destination = destination };
                // Ordinal comparison, so a rename that only changes letter case still passes this
                // check.
                if (source == destination) { throw new IOException("The final path equals the current path."); }
                if (!string.Equals(VolumeRoot(source), VolumeRoot(destination), PathComparison)) { throw new IOException("The destination must be on the same volume."); }
                if (!sources.Add(source)) { throw new IOException("Source is already in this batch."); }
                if (!destinations.Add(destination)) { throw new IOException("Destination is already in this batch."); }
                // Example on Windows: "C:\d\File.txt" to "C:\d\file.txt" compares equal ignoring
                // case, File.Exists finds the existing file under the new spelling, and
                // ExistsExact sees only the old spelling, so the move is treated as a case-only
                // rename.
                bool caseOnlyRename = string.Equals(source, destination, PathComparison) && File.Exists(destination) && ExistsExact(source) && !ExistsExact(destination);
                if (!caseOnlyRename) { RequireVacant(destination); }
                // A case-only rename goes through a uniquely named file in the same directory,
                // since the destination already resolves to the source itself.
                string? temporary = caseOnlyRename ? Path.Combine(Path.GetDirectoryName(source)!, $".toolbox-{Guid.NewGuid():N}.tmp") : null;
                // The stamp taken here is what Mutate later demands, so an edit to the file
                // between Preview and Apply blocks the move.
                row = row with { Temporary = temporary, Stamp = Stamp(source), State = "Ready" };
            }
            catch (Exception error) when (CanReport(error)) { row = row with { Detail = error.Message }; }
            rows.Add(row);
        }
        return rows;
    }
    public FileReceipt Apply(IReadOnlyList<MoveRow> selected, CancellationToken cancellationToken = default)
    {
        // Only Ready rows are queued; all other rows are kept in the receipt unchanged so it
        // records the whole selection.
        MoveRow[] rows = [.. selected.Select(row => row.State == "Ready" ? row with { State = "Queued" } : row)];
        // The receipt holds the same array that Mutate writes into, so each Save persists the
        // latest row states; saving before any move lets Recover find Queued rows after a crash.
        FileReceipt receipt = new(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, rows); Save(receipt);
        for (int index = 0; index < rows.Length; index++)
        {
            MoveRow row = rows[index];
            if (row.State != "Queued") { continue; }
            // Cancellation is checked only between files, never during a move already started.
            if (cancellationToken.IsCancellationRequested) { rows[index] = row with { State = "Skipped", Detail = "Canceled before file operation." }; Save(receipt); continue; }
            Mutate(receipt, rows, index, false);
        }
        return receipt;
    }
    public FileReceipt Undo(string id)
    {
        // The rows are copied into a fresh array bound to the receipt so Mutate's in-place updates
        // are saved with it.
        FileReceipt receipt = Read(id); MoveRow[] rows = [.. receipt.Rows]; receipt = receipt with { Rows = rows };
        // Rows are walked last to first, reversing the order Apply used.
        for (int index = rows.Length - 1; index >= 0; index--)
        {
            string state = rows[index].State;
            // Undo blocked rows are retried, so Undo can be called again after the blocking
            // condition clears.
            if (state == "Applied" || state == "Undo blocked") { Mutate(receipt, rows, index, true); }
        }
        return receipt;
    }
    public IReadOnlyList<FileReceipt> Recover()
    {
        List<FileReceipt> receipts = [];
        foreach (string path in Directory.EnumerateFiles(root, "*.json"))
        {
            FileReceipt receipt = Read(Path.GetFileNameWithoutExtension(path)); MoveRow[] rows = [.. receipt.Rows]; bool changed = false;
            for (int index = 0; index < rows.Length; index++)
            {
                MoveRow row = rows[index]; string state = row.State;
                // Queued rows never touched the disk and become Skipped; Moving and Undoing rows
                // may be half done, so Reconcile inspects the paths to decide.
                if (state is "Moving" or "Undoing" or "Queued") { rows[index] = row.State == "Queued" ? row with { State = "Skipped", Detail = "Interrupted before file operation." } : Reconcile(row, row.State == "Undoing", "Interrupted file operation."); changed = true; }
            }
            receipt = receipt with { Rows = rows };
            if (changed) { Save(receipt); }
            receipts.Add(receipt);
        }
        // Newest receipts come first.
        return [.. receipts.OrderByDescending(item => item.Created)];
    }
    /// <summary>
    /// For undo, source and destination swap, so the same checks and the same row stamp apply in
    /// both directions.
    /// </summary>
    private void Mutate(FileReceipt receipt, MoveRow[] rows, int index, bool undo)
    {
        MoveRow row = rows[index]; string source = undo ? row.Destination : row.Source, destination = undo ? row.Source : row.Destination; bool started = false;
        try
        {
            source = CheckedPath(source); destination = CheckedPath(destination);
            if (!string.Equals(VolumeRoot(source), VolumeRoot(destination), PathComparison)) { throw new IOException("The destination must be on the same volume."); }
            // The current file must match the preview stamp (size, write time and SHA-256); for
            // undo this is the file now at the destination.
            if (Stamp(source) != row.Stamp) { throw new IOException("The file changed after preview."); }
            // The path is checked again after its directories are created, since the reparse check
            // skips components that did not yet exist; a case-only rename needs only its temporary
            // name vacant.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!); CheckedPath(destination); RequireVacant(row.Temporary ?? destination);
            // The in-progress state is saved before touching the file so Recover can tell an
            // interrupted move from one never started.
            rows[index] = row with { State = undo ? "Undoing" : "Moving", Detail = null }; Save(receipt);
            started = true;
            if (row.Temporary is { } temporary) { File.Move(source, temporary); File.Move(temporary, destination); }
            else { File.Move(source, destination); }
            rows[index] = row with { State = undo ? "Undone" : "Applied", Detail = null };
        }
        catch (Exception error) when (CanReport(error))
        {
            // Before started, nothing has moved and the row is simply Failed or Undo blocked;
            // after it, a move may be partly done, so Reconcile looks at the disk.
            rows[index] = started ? Reconcile(row, undo, error.Message) : row with { State = undo ? "Undo blocked" : "Failed", Detail = error.Message };
        }
        // Saved on every path, success or failure, so the receipt matches the last outcome.
        Save(receipt);
    }
    /// <summary>
    /// Decides a row's state from the files on disk: finished, not started, or Review required when
    /// neither pattern fits or a check throws.
    /// </summary>
    private static MoveRow Reconcile(MoveRow row, bool undo, string detail)
    {
        string source = undo ? row.Destination : row.Source, destination = undo ? row.Source : row.Destination;
        try
        {
            CheckedPath(source); CheckedPath(destination);
            if (row.Temporary is { } unsafeTemporary)
            {
                CheckedPath(unsafeTemporary);
                // A file left under the temporary name is moved back to the row's source only when
                // its stamp matches and neither real name exists in any case.
                if (ExistsExact(unsafeTemporary) && Stamp(unsafeTemporary) == row.Stamp && !ExistsExact(source) && !ExistsExact(destination) && !File.Exists(source) && !File.Exists(destination)) { File.Move(unsafeTemporary, source); }
            }
            // Destination present with the expected stamp and source gone means the move
            // completed.
            if (ExistsExact(destination) && !ExistsExact(source) && Stamp(destination) == row.Stamp) { return row with { State = undo ? "Undone" : "Applied", Detail = detail }; }
            // Source still present with the expected stamp and destination absent means the move
            // never happened.
            if (ExistsExact(source) && !ExistsExact(destination) && Stamp(source) == row.Stamp) { return row with { State = undo ? "Undo blocked" : "Failed", Detail = detail }; }
        }
        catch (Exception error) when (CanReport(error)) { detail += " Recovery check: " + error.Message; }
        // Any other combination, such as both names present or a stamp mismatch, needs a person to
        // look.
        return row with { State = "Review required", Detail = detail };
    }
    private static bool ExistsExact(string path)
    {
        string? parent = Path.GetDirectoryName(path);
        // Compares names ordinally against the directory listing, so it tells "File.txt" from
        // "file.txt" even where File.Exists cannot.
        return parent is not null && Directory.Exists(parent) && Directory.EnumerateFileSystemEntries(parent).Any(entry => string.Equals(Path.GetFileName(entry), Path.GetFileName(path), StringComparison.Ordinal));
    }
    /// <summary>
    /// Rejects a file or a directory of that name.
    /// </summary>
    private static void RequireVacant(string path) { if (File.Exists(path) || Directory.Exists(path)) { throw new IOException("The destination already exists."); } }
    /// <summary>
    /// Returns a normalized absolute path or throws IOException; callers rely on the throw to block
    /// a row.
    /// </summary>
    private static string CheckedPath(string value)
    {
        if (!Path.IsPathFullyQualified(value)) { throw new IOException("A fully qualified local path is required."); }
        string result = Path.GetFullPath(value);
        if (OperatingSystem.IsMacOS()) { result = CanonicalMacSystemPath(result); }
        // Windows paths must look like "C:\..." with no UNC prefix and no further colon after the
        // drive.
        if (OperatingSystem.IsWindows() && (result.StartsWith(@"\\", StringComparison.Ordinal) || result.Length < 3 || result[1] != ':' || result[2] != '\\' || result.AsSpan(2).Contains(':'))) { throw new IOException("Only local drive paths are supported."); }
        if (OperatingSystem.IsWindows() && new DriveInfo(Path.GetPathRoot(result)!).DriveType is not DriveType.Removable and not DriveType.Fixed) { throw new IOException("Only local fixed or removable drives are supported."); }
        // Walks the path and each parent up to the root, rejecting reserved Windows names and any
        // existing component that is a reparse point; components that do not exist yet are
        // skipped.
        for (string? remaining = result; remaining is not null; remaining = Path.GetDirectoryName(remaining))
        {
            string name = Path.GetFileName(remaining); if (OperatingSystem.IsWindows() && name.Length > 0 && (name.EndsWith('.') || name.EndsWith(' ') || IsWindowsDevice(name))) { throw new IOException("Reserved Windows paths are unsupported."); }
            try { if ((File.GetAttributes(remaining) & FileAttributes.ReparsePoint) != 0) { throw new IOException("Symbolic links and reparse points are unsupported."); } }
            catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        }
        return result;
    }
    /// <summary>
    /// Example: "/tmp/x" becomes "/private/tmp/x" only when /tmp is a link to /private/tmp; "/tmpx"
    /// is left alone because the prefix must end at a slash.
    /// </summary>
    private static string CanonicalMacSystemPath(string path)
    {
        foreach (string link in new[] { "/var", "/tmp", "/etc" })
        {
            if (!path.Equals(link, StringComparison.Ordinal) && !path.StartsWith(link + "/", StringComparison.Ordinal)) { continue; }
            if (new DirectoryInfo(link).ResolveLinkTarget(false)?.FullName != "/private" + link) { continue; }
            return "/private" + path;
        }
        return path;
    }
    private static string VolumeRoot(string path)
    {
        if (OperatingSystem.IsWindows()) { return Path.GetPathRoot(path)!; }
        // "/" always matches, and the longest matching mount name wins, so "/Volumes/USB/a" maps
        // to "/Volumes/USB" rather than "/".
        DriveInfo? drive = DriveInfo.GetDrives().Where(drive => drive.Name == "/" || path.Equals(Path.TrimEndingDirectorySeparator(drive.Name), PathComparison) ||
            path.StartsWith(Path.TrimEndingDirectorySeparator(drive.Name) + Path.DirectorySeparatorChar, PathComparison)).OrderByDescending(drive => drive.Name.Length).FirstOrDefault();
        if (drive is null) { throw new IOException("The file volume could not be determined."); }
        if (drive.DriveType == DriveType.Network) { throw new IOException("Network file volumes are unsupported."); }
        return drive.Name;
    }
    private static bool IsWindowsDevice(string name)
    {
        // Only the part before the first dot counts, so "nul.txt" matches NUL and "COM1.log"
        // matches COM1; COM and LPT also accept the superscript digits in the list.
        string[] components = name.Split('.'); string stem = components[0].ToUpperInvariant();
        return stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" || (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && "123456789¹²³".Contains(stem[3]));
    }
    /// <summary>
    /// Opening the file throws if it is missing, which the callers report through CanReport.
    /// </summary>
    private static FileStamp Stamp(string file)
    {
        using FileStream stream = new(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        string hash = Convert.ToHexString(SHA256.HashData(stream)); long size = stream.Length;
        return new(size, File.GetLastWriteTimeUtc(file).Ticks, hash);
    }
    /// <summary>
    /// Only these exception types are turned into row details; any other exception propagates to
    /// the caller.
    /// </summary>
    private static bool CanReport(Exception error) => error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException;
    private FileReceipt Read(string id)
    {
        // The id becomes a file name under root, so only the 32-digit GUID form that Apply
        // generates is accepted.
        if (!Guid.TryParseExact(id, "N", out _)) { throw new ArgumentException("Invalid receipt ID.", nameof(id)); }
        return LocalJson.Read<FileReceipt>(Path.Combine(root, id + ".json")) ?? throw new IOException("Receipt is empty.");
    }
    private void Save(FileReceipt receipt) => LocalJson.Write(Path.Combine(root, receipt.Id + ".json"), receipt, true);
}
