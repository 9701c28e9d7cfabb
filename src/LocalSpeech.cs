using System.Diagnostics;

namespace Toolbox.Core;

/// <summary>Turns a spoken memo into a transcript with Debian's pocketsphinx, one line per utterance.</summary>
public static class LocalSpeech
{
	const int ModelRate = 16_000;

	public static async Task<LoopAudio> ReadMemoAsync(string path, CancellationToken token)
	{
		var memo = await Task.Run(() => LoopAudio.Read(path), token);
		if (memo.Measure(0, memo.Frames).Peak < 0.002)
			throw new InvalidDataException("The memo is silent.");
		return memo;
	}

	/// <summary>
	/// Recognises the memo at 16 kHz mono with the US English model in the folder model; each
	/// utterance pocketsphinx prints becomes one line, so each sentence is one VoiceNotes entry.
	/// </summary>
	public static async Task<string> TranscribeAsync(string model, string path)
	{
		var memo = (await ReadMemoAsync(path, CancellationToken.None)).Mono(ModelRate);
		var wav = Path.Combine(Path.GetTempPath(), $"toolbox-memo-{Guid.NewGuid():N}.wav");
		try
		{
			await File.WriteAllBytesAsync(wav, memo.Clip(0, memo.Frames, 1));
			var start = new ProcessStartInfo("pocketsphinx_continuous") { RedirectStandardOutput = true, RedirectStandardError = true };
			foreach (var argument in new[] { "-infile", wav, "-hmm", Path.Combine(model, "en-us"), "-lm", Path.Combine(model, "en-us.lm.bin"), "-dict", Path.Combine(model, "cmudict-en-us.dict") })
				start.ArgumentList.Add(argument);
			using var process = Process.Start(start)!;
			var output = process.StandardOutput.ReadToEndAsync();
			var errors = process.StandardError.ReadToEndAsync();
			await process.WaitForExitAsync();
			if (process.ExitCode != 0)
				throw new InvalidOperationException($"Speech recognition failed: {(await errors).Trim()}");
			return string.Join('\n', (await output).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
		}
		finally { File.Delete(wav); }
	}
}
