/*
 * A suggested move from Source to Destination, with an optional Issue.
 */
namespace Toolbox.Core;

public sealed record MoveProposal(string Source, string Destination, string? Issue = null);
