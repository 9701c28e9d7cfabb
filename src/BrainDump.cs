namespace Toolbox.Core;

/// <summary>
/// Wraps the action list returned for a dump request.
/// </summary>
public sealed record ActionResponse(ActionItem[] Actions);
/// <summary>
/// Index selects the item that Category applies to.
/// </summary>
public sealed record CategoryChoice(int Index, string Category);
