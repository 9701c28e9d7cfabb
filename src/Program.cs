/*
 * Runs the toolbox command line: each command is a case chosen by the first argument, with a guard
 * on the argument count. The publisher key from the starter folder and the module catalog under
 * the data folder are built first and shared by the cases. The local functions below share the
 * data path and the usage text. Any case whose guard fails falls to the usage text with exit code
 * 2. The four caught exception families print only their message and give exit code 1, and success
 * gives 0.
 */
using System.Globalization;
using Toolbox.Core;

const string DefaultModel = "/usr/share/pocketsphinx/model/en-us";
const string Usage = """
    Usage: toolbox COMMAND
      install PACKAGE [CAPABILITY...]
      uninstall MODULE
      run sample-detective [WAV] | mix-ab [WAV WAV]
      run idea-collisions FILE | memory-check FILE | text-cleaner FILE | brain-dump FILE
      run margin-notes FILE [MODEL] | bug-interview FILE [MODEL]
      move SOURCE DESTINATION [SOURCE DESTINATION]...
      undo RECEIPT
      recover
      update CHANNEL METADATA INSTALLED [INSTALLER]
      smoke [MODEL]
    """;
// LocalApplicationData is created if it is absent. On Linux .NET resolves it from XDG_DATA_HOME
// when that is set, which is how ProgramTests gives each run its own data folder.
string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Toolbox");
// The starter folder next to the executable holds publisher.pem and the demo files and packages
// that the smoke checks use.
string starter = Path.Combine(AppContext.BaseDirectory, "starter");
// Move receipts live here, so move, undo and recover all read and write the same FileJobs store.
string receipts = Path.Combine(data, "receipts");

try
{
    // The key is read before the switch and inside the try, so a missing key file surfaces as an
    // IOException with exit code 1, even for a command that would otherwise only print the usage.
    string publisherKey = File.ReadAllText(Path.Combine(starter, "publisher.pem"));
    ModuleCatalog catalog = new(Path.Combine(data, "modules"), publisherKey);
    switch (args.FirstOrDefault())
    {
        // Every argument after the package path is a granted capability, compared ordinally and so
        // case-sensitively. With only the path given, the set is empty, and a package that asks
        // for any capability is refused.
        case "install" when args.Length >= 2:
            SignedPackage package = ModuleCatalog.ReadPackage(args[1]);
            ModuleManifest manifest = catalog.Install(package, args[2..].ToHashSet(StringComparer.Ordinal));
            Console.WriteLine($"Installed {manifest.Name} {manifest.Version} · capabilities: {string.Join(", ", manifest.Capabilities)}");
            return 0;
        // The guard needs exactly one module id, so "uninstall a b" falls through to the usage
        // text with code 2 instead of throwing.
        case "uninstall" when args.Length == 2:
            catalog.Uninstall(args[1]);
            Console.WriteLine($"Uninstalled {args[1]}.");
            return 0;
        case "run" when args.Length >= 2:
            // Installed verifies the stored package's signature again before a module runs. A
            // missing file gives null and this message, and a package altered on disk throws
            // InvalidDataException.
            if (catalog.Installed(args[1]) is null) throw new InvalidOperationException($"Install {args[1]} first.");
            await RunModule(args[1], args[2..]);
            return 0;
        // The arguments come in source/destination pairs, so their count must be odd. For example,
        // "move a b c d" has length 5 and gives 5 / 2 = 2 proposals: (args[1], args[2]) and
        // (args[3], args[4]).
        case "move" when args.Length >= 3 && args.Length % 2 == 1:
            FileJobs jobs = new(receipts);
            // Paths are resolved against the current folder, as FileJobs takes fully qualified ones.
            MoveProposal[] proposals = [.. Enumerable.Range(0, args.Length / 2).Select(index => new MoveProposal(Path.GetFullPath(args[index * 2 + 1]), Path.GetFullPath(args[index * 2 + 2])))];
            // Preview and Apply run back to back, so blocked rows are reported in the receipt
            // instead of being confirmed.
            PrintReceipt(jobs.Apply(jobs.Preview(proposals)), false);
            return 0;
        case "undo" when args.Length == 2:
            PrintReceipt(new FileJobs(receipts).Undo(args[1]), false);
            return 0;
        case "recover" when args.Length == 1:
            // Only recover prints the receipt time, because it may settle receipts left by earlier
            // runs.
            foreach (FileReceipt receipt in new FileJobs(receipts).Recover()) PrintReceipt(receipt, true);
            return 0;
        case "update" when args.Length is 4 or 5:
            await Update(args[1], args[2], args[3], args.Length == 5 ? args[4] : null);
            return 0;
        case "smoke" when args.Length <= 2:
            // The smoke checks install into an empty temporary catalog, so the user's real modules
            // are neither used nor changed. The folder is removed recursively in the finally block
            // even when a check throws.
            string temporary = Directory.CreateTempSubdirectory("toolbox-smoke-").FullName;
            try
            {
                ModuleCatalog empty = new(temporary, publisherKey);
                AudioModulesSmoke.Verify(empty, starter);
                IdeaCollisionsSmoke.Verify(empty, starter);
                MemoryCheckSmoke.Verify(empty, starter);
                // An optional second argument replaces the default speech model folder for the
                // voice check.
                await VoiceSmoke.VerifyAsync(empty, starter, args.Length == 2 ? args[1] : DefaultModel);
            }
            finally { Directory.Delete(temporary, true); }
            Console.WriteLine("Smoke checks passed.");
            return 0;
        // This case is reached both by unknown commands and by known ones whose argument count
        // fails the guard.
        default:
            Console.Error.WriteLine(Usage);
            return 2;
    }
}
catch (Exception error) when (error is ArgumentException or InvalidDataException or InvalidOperationException or IOException)
{
    // Only these exception types become a message with code 1. Any other exception propagates out
    // of the entry point.
    Console.Error.WriteLine(error.Message);
    return 1;
}

// Picks the module by id. Each text module needs exactly one file, and a wrong count reaches the
// default branch, which throws an ArgumentException and so exits with 1, not 2. The audio case
// passes any number of files on and leaves their checking to AudioModules.Run.
async Task RunModule(string id, string[] files)
{
    switch (id)
    {
        case AudioModules.Detective or AudioModules.Compare:
            AudioReport report = AudioModules.Run(id, files);
            Console.Write(report.ReportText());
            // Previews are written into the current folder under fixed names, so each run
            // overwrites the previous one.
            SavePreview("PreviewA.wav", report.PreviewA);
            if (report.PreviewB is not null) SavePreview("PreviewB.wav", report.PreviewB);
            // A null RegionPreviews counts as zero regions. The file names number the regions from
            // 1, so the first pair is Region1-ClipA.wav and Region1-ClipB.wav.
            for (int index = 0; index < (report.RegionPreviews?.Count ?? 0); index++)
            {
                SavePreview($"Region{index + 1}-ClipA.wav", report.RegionPreviews![index].ClipA);
                SavePreview($"Region{index + 1}-ClipB.wav", report.RegionPreviews[index].ClipB);
            }
            break;
        case IdeaCollisions.ModuleId when files.Length == 1:
            CollisionReport collisions = IdeaCollisions.Run(File.ReadAllText(files[0]));
            // Both lists are printed in the same three-line layout, each under its own heading.
            foreach ((string title, IReadOnlyList<IdeaCollision> links) in new[] { ("Connections", collisions.Connections), ("Weak links", collisions.WeakLinks) })
            {
                Console.WriteLine(title);
                foreach (IdeaCollision link in links)
                    Console.WriteLine($"- {Quote(link.First.Line, link.First.Text)}\n  {Quote(link.Second.Line, link.Second.Text)}\n  shared: {string.Join(", ", link.SharedTerms)}");
            }
            break;
        case MemoryCheck.ModuleId when files.Length == 1:
            MemoryReport memory = MemoryCheck.Run(File.ReadAllText(files[0]));
            foreach (MemoryJudgment judgment in memory.Judgments)
            {
                Console.WriteLine($"{judgment.Verdict}: {Quote(judgment.Recall.Line, judgment.Recall.Text)}");
                if (judgment.Evidence is not null) Console.WriteLine($"  source {Quote(judgment.Evidence.Line, judgment.Evidence.Text)}");
                Console.WriteLine($"  {judgment.Reason}");
                if (judgment.Unmatched.Count > 0) Console.WriteLine($"  unmatched: {string.Join(", ", judgment.Unmatched)}");
            }
            Console.WriteLine("Missing from the recall");
            foreach (MemoryQuote quote in memory.Missing) Console.WriteLine($"- {Quote(quote.Line, quote.Text)}");
            break;
        case "text-cleaner" when files.Length == 1:
            Console.WriteLine(TextTools.Clean(File.ReadAllText(files[0])));
            break;
        case "brain-dump" when files.Length == 1:
            foreach (ActionItem item in TextTools.ExtractActions(File.ReadAllText(files[0])))
                Console.WriteLine($"- {item.Text}{(item.Owner is null ? "" : $" · owner: {item.Owner}")}{(item.Due is null ? "" : $" · due: {item.Due}")}");
            break;
        case VoiceNotes.MarginId or VoiceNotes.BugId when files.Length is 1 or 2:
            // Only a .wav extension, in any case, is transcribed, and the optional second file is
            // then the model folder. Any other file is read as a ready transcript, and a second
            // file given with it is ignored.
            string transcript = Path.GetExtension(files[0]).Equals(".wav", StringComparison.OrdinalIgnoreCase)
                ? await LocalSpeech.TranscribeAsync(files.Length == 2 ? files[1] : DefaultModel, files[0])
                : File.ReadAllText(files[0]);
            Console.Write(VoiceNotes.Draft(id, transcript));
            break;
        default:
            throw new ArgumentException($"Check the files given to {id}.\n{Usage}");
    }
}

// The channel file and the signed metadata are read first. The highest version verified so far is
// loaded next, and then UpdateVerifier decides whether the offer is accepted.
async Task Update(string channelPath, string metadataPath, string installed, string? installer)
{
    UpdateChannel channel = LocalJson.Read<UpdateChannel>(channelPath) ?? throw new InvalidDataException("The update channel is empty.");
    SignedPackage metadata = LocalJson.Read<SignedPackage>(metadataPath) ?? throw new InvalidDataException("The update metadata is empty.");
    if (!Version.TryParse(installed, out Version? current)) throw new ArgumentException("Give the installed version as numbers, such as 1.2.0.");
    // The highest version verified before is kept so that a later, older offer is refused.
    string highestPath = Path.Combine(data, "highest-verified-update.json");
    // The stored value is a JSON string such as "2.1.0". When the file is absent there is no
    // floor, and only the installed version limits staleness.
    Version? highest = File.Exists(highestPath) ? Version.Parse(LocalJson.Read<string>(highestPath)!) : null;
    UpdateRelease release = new UpdateVerifier(channel).Verify(metadata, current, highest);
    // The record only moves upward. For example, with 2.1.0 stored, a verified 2.1.0 leaves the
    // file as it is, while a verified 2.2.0 replaces it.
    if (highest is null || Version.Parse(release.Version) > highest) LocalJson.Write(highestPath, release.Version);
    Console.WriteLine($"Verified update {release.Version}\n{release.Notes}");
    if (installer is not null)
        Console.WriteLine(await UpdateVerifier.MatchesInstaller(installer, release, CancellationToken.None) ? "The installer matches the signed release." : "The installer does not match the signed release.");
}

void SavePreview(string name, byte[] wav)
{
    File.WriteAllBytes(name, wav);
    Console.WriteLine($"Wrote {name}");
}

void PrintReceipt(FileReceipt receipt, bool withTime)
{
    // Local time is formatted with the invariant culture, so the timestamp layout does not depend
    // on the user's locale.
    Console.WriteLine(withTime ? $"Receipt {receipt.Id} · {receipt.Created.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}" : $"Receipt {receipt.Id}");
    foreach (MoveRow row in receipt.Rows)
        Console.WriteLine($"- {row.Source} -> {row.Destination} · {row.State}{(row.Detail is null ? "" : $" · {row.Detail}")}");
}

static string Quote(int line, string text) => $"line {line}: \"{text}\"";
