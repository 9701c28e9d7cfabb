/*
 * Saved rename settings: a pattern, a value and a replacement.
 */
namespace Toolbox.Core;

public sealed record SavedRecipe(bool RenameFirst, string Pattern, string Value, string Replacement);
