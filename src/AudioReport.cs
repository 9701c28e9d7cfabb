/*
 * Holds an analysis result and renders it as text: the summary, then each region's times on A's
 * timeline and on B's (shifted by OffsetSeconds), its level and brightness change, and its preview
 * location when previews exist. Numbers are formatted with the invariant culture so the output
 * does not vary by locale.
 */
using System.Globalization;
using System.Text;

namespace Toolbox.Core;

public sealed record AudioReport(
    string Summary,
    IReadOnlyList<AudioDifference> Differences,
    byte[] PreviewA,
    byte[]? PreviewB,
    IReadOnlyList<AudioPreview>? RegionPreviews = null,
    double OffsetSeconds = 0)
{
    public string ReportText()
    {
        StringBuilder report = new(Summary);
        for (int index = 0; index < Differences.Count; index++)
        {
            AudioDifference region = Differences[index];
            report.Append(CultureInfo.InvariantCulture, $"\n\nRegion {index + 1} · A {region.Start:F3}–{region.End:F3} s · B {region.Start + OffsetSeconds:F3}–{region.End + OffsetSeconds:F3} s");
            report.Append(CultureInfo.InvariantCulture, $"\nPeak window · B level {region.LevelChange:+0.0;-0.0;0.0} dB · brightness {region.ToneChange:+0.0;-0.0;0.0} dB");
            if (RegionPreviews is not null) report.Append('\n').Append(RegionPreviews[index].Location);
        }
        return report.Append('\n').ToString();
    }
}
