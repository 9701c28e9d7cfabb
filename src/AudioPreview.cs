/*
 * Record holding two byte clips, their start offsets and one shared duration.
 */
using System.Globalization;

namespace Toolbox.Core;

public sealed record AudioPreview(double StartA, double StartB, double Seconds, byte[] ClipA, byte[] ClipB)
{
    /// <summary>
    /// Invariant culture keeps a '.' decimal separator in every locale; F3 prints three decimals,
    /// so StartA 1.5 shows as 1.500.
    /// </summary>
    public string Location =>
        string.Create(CultureInfo.InvariantCulture, $"Clip starts at A {StartA:F3} s · B {StartB:F3} s.");
}
