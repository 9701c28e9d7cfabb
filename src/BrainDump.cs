namespace Toolbox.Core;

/// <summary>
/// One action with the source line it was taken from, and its owner and due date when given.
/// </summary>
public sealed record ActionItem(string Text, string Evidence, string? Owner, string? Due);
/// <summary>
/// Wraps the action list returned for a dump request.
/// </summary>
public sealed record ActionResponse(ActionItem[] Actions);
/// <summary>
/// Index selects the item that Category applies to.
/// </summary>
public sealed record CategoryChoice(int Index, string Category);
