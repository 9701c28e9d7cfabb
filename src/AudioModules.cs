/*
 * Runs two analyses on WAV loops, or on generated demo loops, and returns an AudioReport of text,
 * difference regions and preview clips. The detective path measures the whole loop and finds
 * attacks in 20 ms energy blocks. It estimates a pulse from the attack spacing and picks
 * arrangement tips from crest factor, attack rate and brightness. The comparison path aligns B to
 * A by correlating energy envelopes and level-matches them. It then scans half-second windows for
 * level or brightness changes and cuts paired previews around the strongest ones, with all times
 * given on A's timeline.
 */
using System.Globalization;

namespace Toolbox.Core;

public static class AudioModules
{
    public const string Detective = "sample-detective";
    public const string Compare = "mix-ab";
    /// <summary>
    /// Length in seconds of each comparison window, e.g. 12000 frames at 24000 Hz.
    /// </summary>
    const double Window = 0.5;

    public static AudioReport Run(string id, string[] paths)
    {
        // With no paths, the demo loops are used; a path count that does not suit the id falls
        // through to the exception.
        bool demo = paths.Length == 0;
        switch (id)
        {
            case Detective when demo || paths.Length == 1:
                return Describe(demo ? Demo(false) : LoopAudio.Read(paths[0]));
            case Compare when demo || paths.Length == 2:
                // In the demo, A is the plain loop and B is the variant with a lead-in, a quieter
                // passage and a louder, brighter passage.
                return CompareMix(demo ? Demo(false) : LoopAudio.Read(paths[0]), demo ? Demo(true) : LoopAudio.Read(paths[1]));
            default:
                throw new ArgumentException("Choose the required WAV files or load the demo.");
        }
    }

    static AudioReport Describe(LoopAudio audio)
    {
        var (rms, brightness, peak) = audio.Measure(0, audio.Frames);
        // A peak below 0.002 (about -54 dBFS) rejects the loop before anything is divided by its
        // level.
        if (peak < 0.002) throw new InvalidDataException("The loop is nearly silent. Choose an audible loop.");
        // Blocks last 20 ms (Rate / 50), e.g. 480 frames at 24000 Hz.
        int step = audio.Rate / 50;
        List<int> attacks = new();
        double previous = 0;
        for (int start = 0; start + step <= audio.Frames; start += step)
        {
            double energy = audio.Measure(start, step).Rms;
            // A block is an attack when it clears both an absolute floor and a quarter of the
            // loop's RMS, nearly doubles the previous block's energy, and comes at least 200 ms
            // after the last attack, so one hit is not counted twice.
            if (energy > Math.Max(0.006, rms * 0.25) && energy > previous * 1.9 &&
                (attacks.Count == 0 || start - attacks[^1] >= audio.Rate / 5))
                attacks.Add(start);
            previous = energy;
        }
        string pulse = "No reliable pulse estimate. Tap the beat in your DAW before arranging.";
        if (attacks.Count >= 5)
        {
            // Gaps between consecutive attacks in seconds, sorted so that the middle element is
            // the median (the upper one for an even count).
            double[] gaps = attacks.Zip(attacks.Skip(1), (first, second) => (double)(second - first) / audio.Rate).Order().ToArray();
            double middle = gaps[gaps.Length / 2];
            double bpm = 60 / middle;
            // The pulse is kept only inside 60–190 BPM and when at least 72% of gaps lie within 45
            // ms of the median; e.g. a 0.6 s median gives 60 / 0.6 = 100 BPM.
            if (bpm >= 60 && bpm <= 190 && gaps.Count(gap => Math.Abs(gap - middle) < 0.045) >= gaps.Length * 0.72)
                pulse = $"Recurring pulse around {bpm:F0} BPM. Check it against your session grid.";
        }
        // Crest factor in dB is peak over RMS, so 12 dB or more means the hits stand well above
        // the body of the loop.
        double crest = Db(peak / rms);
        string buildUp = crest >= 12
            ? "Use the gaps between its loud hits for a counter-melody. Bring the full loop in at bar 5."
            : "Low-pass the loop for four bars. Open the filter at bar 5 and use a short fill as the transition.";
        // A density above 1.25 attacks per second picks the gap-muting suggestion.
        string callResponse = attacks.Count / audio.Seconds > 1.25
            ? "Mute every second bar of the loop in the verse. Answer those gaps with a bass or vocal phrase."
            : "Keep the loop intact through the verse. Add a kick and short hat pattern for the hook.";
        string breakdown = brightness > 0.23
            ? "Resample a short passage, roll off the top, and use it as a bridge before restoring the original."
            : "Duplicate a short passage at the octave and automate a high-pass sweep into the last hook.";
        // Previews the first eight seconds, or the whole loop if it is shorter, at unity gain,
        // with no B clip and no regions.
        return new AudioReport(
            $"{audio.Seconds:F2} seconds · {audio.Channels} channel(s) · {audio.Rate:N0} Hz\n" +
            $"Peak {Db(peak):F1} dBFS · Crest factor {crest:F1} dB · {attacks.Count} strong attacks\n{pulse}\n\n" +
            $"Build-up\n{buildUp}\n\nCall and response\n{callResponse}\n\nBreakdown and return\n{breakdown}",
            Array.Empty<AudioDifference>(),
            audio.Clip(0, Math.Min(audio.Frames, audio.Rate * 8), 1),
            null);
    }

    static AudioReport CompareMix(LoopAudio a, LoopAudio b)
    {
        // Equal rates are required because all frame positions are turned into seconds with A's
        // rate.
        if (a.Rate != b.Rate) throw new ArgumentException("Export both bounces at the same sample rate to compare them.");
        if (Math.Min(a.Seconds, b.Seconds) < 2) throw new ArgumentException("Choose two WAV files at least two seconds long.");
        int step = a.Rate / 20;
        // A positive offset means B's material starts later, so B's first frames are skipped; a
        // negative offset skips A's start instead.
        int offset = Align(a, b, step);
        int startA = Math.Max(0, -offset);
        int startB = Math.Max(0, offset);
        int shared = Math.Min(a.Frames - startA, b.Frames - startB);
        var levelA = a.Measure(startA, shared);
        var levelB = b.Measure(startB, shared);
        if (Math.Max(levelA.Rms, levelB.Rms) < 0.001) throw new InvalidDataException("Both bounces are nearly silent.");
        bool matched = levelA.Rms > 0.001 && levelB.Rms > 0.001;
        // Gains only attenuate: the louder bounce is scaled down to the quieter one's RMS. If
        // either side is nearly silent, both gains stay at 1.
        double gainA = matched ? Math.Min(1, levelB.Rms / levelA.Rms) : 1;
        double gainB = matched ? Math.Min(1, levelA.Rms / levelB.Rms) : 1;
        int windowFrames = (int)(a.Rate * Window);
        List<AudioDifference> regions = new();
        // Steps in whole windows while more than half a window remains, so a short final window is
        // still measured but a tiny tail is not.
        for (int position = 0; position + windowFrames / 2 < shared; position += windowFrames)
        {
            int length = Math.Min(windowFrames, shared - position);
            var partA = a.Measure(startA + position, length);
            var partB = b.Measure(startB + position, length);
            if (Math.Max(partA.Rms, partB.Rms) < 0.004) continue;
            // Gives B over A in dB, floored at 0.0001, so a silent window reads as a large finite
            // change instead of failing.
            double level = Db(Math.Max(partB.Rms * gainB, 0.0001) / Math.Max(partA.Rms * gainA, 0.0001));
            double tone = Db(Math.Max(partB.Brightness, 0.0001) / Math.Max(partA.Brightness, 0.0001));
            // Windows with under 2 dB of level change and under 1.8 dB of brightness change are
            // ignored.
            if (Math.Abs(level) < 2 && Math.Abs(tone) < 1.8) continue;
            AudioDifference region = new((double)(startA + position) / a.Rate, (double)(startA + position + length) / a.Rate, level, tone);
            // Exact equality works because consecutive windows compute End and Start from the same
            // frame number. The merged region spans both windows but keeps the stronger window's
            // changes.
            if (regions.Count > 0 && regions[^1].End == region.Start)
            {
                AudioDifference last = regions[^1];
                regions[^1] = (Strength(region) > Strength(last) ? region : last) with { Start = last.Start, End = region.End };
            }
            else
            {
                regions.Add(region);
            }
        }
        // Up to five regions, strongest first, each with a preview cut at its start.
        AudioDifference[] strongest = regions.OrderByDescending(Strength).Take(5).ToArray();
        AudioPreview[] previews = strongest.Select(region => PreviewAt((int)Math.Round(region.Start * a.Rate))).ToArray();
        // With no regions, the clips fall back to the start of the overlap.
        AudioPreview first = previews.FirstOrDefault() ?? PreviewAt(startA);
        string summary = string.Create(CultureInfo.InvariantCulture,
            $"B offset {offset * 1000d / a.Rate:+0;-0;0} ms · B RMS {Db(Math.Max(levelB.Rms, 0.0001) / Math.Max(levelA.Rms, 0.0001)):+0.0;-0.0;0.0} dB relative to A\nOverlap {(double)shared / a.Rate:F2} s · A {a.Seconds:F2} s / B {b.Seconds:F2} s");
        return new AudioReport(
            summary + (strongest.Length == 0
                ? "\nNo strong level or brightness changes in the overlap.\n" + first.Location
                : "\nLevel-matched clips begin just before the selected change when possible."),
            strongest, first.ClipA, first.ClipB, previews, (double)offset / a.Rate);

        // Cuts up to two seconds of both bounces starting a quarter second before focus, clamped
        // to the overlap. B is read offset frames later, and each side uses its matching gain.
        AudioPreview PreviewAt(int focus)
        {
            int start = Math.Max(startA, focus - a.Rate / 4);
            int length = Math.Min(2 * a.Rate, startA + shared - start);
            return new AudioPreview((double)start / a.Rate, (double)(start + offset) / a.Rate, (double)length / a.Rate,
                a.Clip(start, length, gainA), b.Clip(start + offset, length, gainB));
        }
    }

    /// <summary>
    /// Ranks a region by its combined absolute level and brightness change in dB.
    /// </summary>
    static double Strength(AudioDifference region) => Math.Abs(region.LevelChange) + Math.Abs(region.ToneChange);

    /// <summary>
    /// Finds B's shift relative to A in frames by correlating first differences of the two RMS
    /// envelopes, so onsets drive the match rather than overall loudness.
    /// </summary>
    static int Align(LoopAudio a, LoopAudio b, int step)
    {
        // Uses at most 1200 blocks and searches at most ±30 blocks, limited to a fifth of the
        // block count for short files.
        int count = Math.Min(Math.Min(a.Frames, b.Frames) / step, 1200);
        int range = Math.Min(30, count / 5);
        double[] envelopeA = Enumerable.Range(0, count).Select(i => a.Measure(i * step, step).Rms).ToArray();
        double[] envelopeB = Enumerable.Range(0, count).Select(i => b.Measure(i * step, step).Rms).ToArray();
        double best = double.NegativeInfinity;
        int bestLag = 0;
        for (int lag = -range; lag <= range; lag++)
        {
            double cross = 0, powerA = 0, powerB = 0;
            // Starting at range + 1 and stopping before count - range keeps i + lag - 1 and i +
            // lag inside both envelopes for every lag.
            for (int i = range + 1; i < count - range; i++)
            {
                double deltaA = envelopeA[i] - envelopeA[i - 1];
                double deltaB = envelopeB[i + lag] - envelopeB[i + lag - 1];
                cross += deltaA * deltaB;
                powerA += deltaA * deltaA;
                powerB += deltaB * deltaB;
            }
            // Normalised correlation minus a small penalty per block of lag, so near ties favour
            // smaller shifts.
            double score = cross / Math.Sqrt(Math.Max(powerA * powerB, 1e-12)) - Math.Abs(lag) * 0.002;
            if (score > best)
            {
                best = score;
                bestLag = lag;
            }
        }
        // A best score under 0.2 counts as no alignment; otherwise lag is scaled to frames, e.g.
        // lag 4 with step 1200 returns 4800.
        return best >= 0.2 ? bestLag * step : 0;
    }

    /// <summary>
    /// Converts an amplitude ratio to decibels, clamped at 1e-6 so the result never drops below
    /// -120 dB.
    /// </summary>
    static double Db(double value) => 20 * Math.Log10(Math.Max(value, 1e-6));

    /// <summary>
    /// Synthesises 19.2 s of mono audio at 24000 Hz with a kick and bass on every 0.6 s beat. The
    /// alternate adds 0.2 s of leading silence, drops beats 5–7 to 0.45 gain, and adds a 1900 Hz
    /// tone at 1.28 gain on beats 16–23.
    /// </summary>
    static LoopAudio Demo(bool alternate)
    {
        int lead = alternate ? 4800 : 0;
        float[] samples = new float[460800 + lead];
        for (int i = lead; i < samples.Length; i++)
        {
            // Time counts from the end of the lead-in, so both versions share one beat grid,
            // shifted by the lead.
            double time = (i - lead) / 24000d;
            int beat = (int)(time / 0.6);
            double phase = time % 0.6;
            // The bass frequency switches every four beats.
            double note = beat % 8 < 4 ? 130.81 : 110;
            double kick = 0.37 * Math.Sin(2 * Math.PI * (49 * phase + 3 * (1 - Math.Exp(-20 * phase)))) * Math.Exp(-24 * phase);
            double bass = 0.11 * Math.Sin(2 * Math.PI * note * phase) * Math.Exp(-8 * phase);
            double bell = alternate && beat >= 16 && beat < 24 ? 0.17 * Math.Sin(2 * Math.PI * 1900 * phase) * Math.Exp(-9 * phase) : 0;
            double gain = alternate && beat >= 5 && beat < 8 ? 0.45 : alternate && beat >= 16 && beat < 24 ? 1.28 : 1;
            samples[i] = (float)((kick + bass + bell) * gain);
        }
        return new LoopAudio(24000, 1, samples);
    }
}
