/*
 * Runs an end-to-end check of both voice modules: installs them from starter packages, confirms
 * that truncated and silenced audio are rejected with the expected reasons, transcribes each demo
 * recording and checks the drafted sections, then uninstalls the modules one at a time. Failed
 * checks throw InvalidDataException.
 */
namespace Toolbox.Core;
/// <summary>Exercises the voice module flows with an installed model and catalogue state.</summary>
public static class VoiceSmoke
{
	public static async Task VerifyAsync(ModuleCatalog catalog, string starter, string model)
	{
		string[] modules = [VoiceNotes.MarginId, VoiceNotes.BugId];
		foreach (var id in modules)
		{
			var package = ModuleCatalog.ReadPackage(Path.Combine(starter, $"{id}.toolboxmodule"));
			var manifest = catalog.Verify(package);
			// Each module is granted exactly the capabilities its verified manifest declares.
			catalog.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
		}
		var demo = Path.Combine(starter, "margin-notes-demo.wav");
		var invalid = Path.Combine(Path.GetTempPath(), $"toolbox-invalid-{Guid.NewGuid():N}.wav");
		try
		{
			var original = File.ReadAllBytes(demo);
			// Dropping the last 200 bytes must be reported as incomplete.
			File.WriteAllBytes(invalid, original[..^200]);
			await ExpectRejectedAsync("incomplete");
			var silent = (byte[])original.Clone();
			var dataIndex = silent.AsSpan().IndexOf("data"u8);
			if (dataIndex < 0) throw new InvalidDataException("Voice fixture lacks a data chunk.");
			// Skips the first "data" tag and its four-byte size field, then zeroes every byte from
			// there to the end, which must be reported as silent.
			silent.AsSpan(dataIndex + 8).Clear();
			File.WriteAllBytes(invalid, silent);
			await ExpectRejectedAsync("silent");
		}
		finally { File.Delete(invalid); }
		var memo = await TranscribeDemoAsync(VoiceNotes.MarginId);
		var journal = VoiceNotes.Draft(VoiceNotes.MarginId, memo);
		// A "-" right after the Questions heading means at least one question bullet rather than
		// the "To add." placeholder.
		Check(journal.Contains("## Observations", StringComparison.Ordinal) && journal.Contains("## Questions\n-", StringComparison.Ordinal)
			&& journal.Contains("bridge", StringComparison.OrdinalIgnoreCase), $"Margin Notes journal: {journal}");
		catalog.Uninstall(VoiceNotes.MarginId);
		// Removing one module must leave the other installed.
		Check(catalog.Installed(VoiceNotes.MarginId) is null && catalog.Installed(VoiceNotes.BugId) is not null, "Margin Notes failed to uninstall independently.");
		var bug = await TranscribeDemoAsync(VoiceNotes.BugId);
		var report = VoiceNotes.Draft(VoiceNotes.BugId, bug);
		// The bug demo must yield two or more numbered steps, observed and expected bullets, and
		// no environment entry, so the follow-up asks for the version.
		Check(report.Contains("2. ", StringComparison.Ordinal) && report.Contains("## Observed\n-", StringComparison.Ordinal)
			&& report.Contains("## Expected\n-", StringComparison.Ordinal) && report.Contains("## Follow-up\nWhich app version and operating system did you use?\n", StringComparison.Ordinal), $"Bug Interview report: {report}");
		catalog.Uninstall(VoiceNotes.BugId);
		Check(modules.All(IsUninstalled), "Voice module removal failed.");

		async Task ExpectRejectedAsync(string reason)
		{
			try { await LocalSpeech.ReadMemoAsync(invalid, CancellationToken.None); }
			catch (InvalidDataException error) when (error.Message.Contains(reason, StringComparison.Ordinal)) { return; }
			throw new InvalidDataException($"The {reason} voice fixture was unexpectedly accepted.");
		}
		bool IsUninstalled(string id) => catalog.Installed(id) is null;
		Task<string> TranscribeDemoAsync(string id) => LocalSpeech.TranscribeAsync(model, Path.Combine(starter, $"{id}-demo.wav"));
	}
	private static void Check(bool passed, string message) { if (!passed) throw new InvalidDataException(message); }
}
