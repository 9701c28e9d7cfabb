/*
 * Checks signed update metadata against one channel's settings, then checks a downloaded installer
 * file against the accepted release. Verify turns the signed payload into a release and throws on
 * a platform, channel, size, hash, host or version mismatch; MatchesInstaller compares file length
 * and SHA-256.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Toolbox.Core;

public sealed record UpdateChannel(string Channel, string Feed, string VerificationKey, string[] ArtifactHosts, string[] PublisherCertificateHashes);
public sealed record UpdateRelease(string Version, string Channel, string Platform, string Installer, long Bytes, string Sha256, string Notes);

public sealed class UpdateVerifier(UpdateChannel channel)
{
	/// <summary>
	/// 500 MiB, that is 524,288,000 bytes.
	/// </summary>
	public const long MaximumInstallerBytes = 500L * 1024 * 1024;

	public static Uri SecureUri(string url)
	{
		// Any port other than 443 fails, as do credentials in the URL or a fragment.
		if (!Uri.TryCreate(url, UriKind.Absolute, out var value) || value.Scheme != Uri.UriSchemeHttps || !value.IsDefaultPort || value.UserInfo.Length > 0 || value.Fragment.Length > 0)
			throw new InvalidDataException("Updates require an HTTPS URL on the default port.");
		return value;
	}

	public UpdateRelease Verify(SignedPackage metadata, Version installed, Version? highestVerified)
	{
		// The signature is checked before the JSON is parsed, so unsigned content never reaches
		// deserialization.
		var payload = metadata.VerifiedPayload(channel.VerificationKey, "Update metadata is malformed.", "Update metadata signature is invalid.");
		var release = JsonSerializer.Deserialize<UpdateRelease>(payload, LocalJson.Options);
		// Version.TryParse needs at least major.minor, so a version of "2" is rejected here.
		if (release is null || release.Platform != "win-x64" || release.Channel != channel.Channel
			|| release.Bytes <= 0 || release.Bytes > MaximumInstallerBytes || !Version.TryParse(release.Version, out var offered)
			|| release.Sha256 is null || release.Sha256.Length != 64 || !release.Sha256.All(Uri.IsHexDigit))
			throw new InvalidDataException("Update metadata does not match this channel and platform.");
		var installerUrl = SecureUri(release.Installer);
		if (!channel.ArtifactHosts.Contains(installerUrl.IdnHost, StringComparer.OrdinalIgnoreCase))
			throw new InvalidDataException("Update installer host is not approved.");
		// With installed 1.2 and highestVerified 1.4, an offer of 1.3 is stale while 1.4 passes;
		// equal to highest is allowed, equal to installed is not.
		if (offered <= installed || highestVerified is not null && offered < highestVerified)
			throw new InvalidDataException("Update version is stale.");
		return release;
	}

	public static async Task<bool> MatchesInstaller(string path, UpdateRelease release, CancellationToken token)
	{
		await using var stream = File.OpenRead(path);
		// A length mismatch returns false without hashing the file.
		if (stream.Length != release.Bytes)
			return false;
		// ToHexString yields upper case, so the comparison ignores case to accept lower-case
		// metadata hashes.
		var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
		return hash.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);
	}
}
