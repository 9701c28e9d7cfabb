/*
 * Pairs a file length and last-write value with a Sha256 string.
 */
namespace Toolbox.Core;

public sealed record FileStamp(long Length, long LastWriteUtc, string Sha256);
