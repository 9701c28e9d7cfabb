/*
 * Immutable value record pairing a Start–End span with LevelChange and ToneChange amounts.
 */
namespace Toolbox.Core;

public sealed record AudioDifference(double Start, double End, double LevelChange, double ToneChange);
