using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Toolbox.Core;

/// <summary>A Base64 payload and its Base64 RSA signature (PKCS#1 v1.5, SHA-256) over the raw payload bytes.</summary>
public sealed record SignedPackage(string Payload, string Signature)
{
	/// <summary>
	/// Returns the payload bytes once the Base64 strings are within their caps (64 KiB of payload
	/// text, 1 KiB of signature text) and the signature verifies with the PEM key.
	/// </summary>
	public byte[] VerifiedPayload(string publicKey, string malformed, string forged)
	{
		if (Payload is null || Signature is null || Payload.Length > 64 * 1024 || Signature.Length > 1024)
			throw new InvalidDataException(malformed);
		var payload = Convert.FromBase64String(Payload);
		var signature = Convert.FromBase64String(Signature);
		using var rsa = RSA.Create();
		rsa.ImportFromPem(publicKey);
		if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
			throw new InvalidDataException(forged);
		return payload;
	}
}
public sealed record ModuleManifest(string Id, string Name, string Version, string[] Capabilities);

/// <summary>Installed modules, each stored as root/{id}.toolboxmodule and verified again whenever it is read.</summary>
public sealed partial class ModuleCatalog(string root, string publisherKey)
{
	public static SignedPackage ReadPackage(string path) => LocalJson.Read<SignedPackage>(path) ?? throw new InvalidDataException("The module package is empty.");

	/// <summary>
	/// Checks run in the order UpdateVerifier uses: size limits, signature over the raw payload
	/// bytes, then the manifest's own rules. No JSON is parsed until the signature verifies.
	/// </summary>
	public ModuleManifest Verify(SignedPackage package)
	{
		var payload = package.VerifiedPayload(publisherKey, "The module package is malformed.", "The module package signature is invalid.");
		var manifest = JsonSerializer.Deserialize<ModuleManifest>(payload, LocalJson.Options);
		// The id becomes a file name, so it is limited to lowercase letters, digits and hyphens.
		if (manifest is null || manifest.Id is null || !ModuleId().IsMatch(manifest.Id) || string.IsNullOrWhiteSpace(manifest.Name)
			|| !System.Version.TryParse(manifest.Version, out _) || manifest.Capabilities is null)
			throw new InvalidDataException("The module manifest is invalid.");
		return manifest;
	}

	/// <summary>Installs only when every capability the manifest asks for was granted, and returns the verified manifest; a later version replaces an earlier one.</summary>
	public ModuleManifest Install(SignedPackage package, IReadOnlySet<string> granted)
	{
		var manifest = Verify(package);
		var missing = manifest.Capabilities.Where(capability => !granted.Contains(capability)).ToArray();
		if (missing.Length > 0)
			throw new InvalidOperationException($"{manifest.Name} needs these capabilities granted: {string.Join(", ", missing)}.");
		LocalJson.Write(PackagePath(manifest.Id), package);
		return manifest;
	}

	public ModuleManifest? Installed(string id)
	{
		var path = PackagePath(id);
		return File.Exists(path) ? Verify(ReadPackage(path)) : null;
	}

	public void Uninstall(string id)
	{
		var path = PackagePath(id);
		if (!File.Exists(path))
			throw new InvalidOperationException($"{id} is not installed.");
		File.Delete(path);
	}

	private string PackagePath(string id) => ModuleId().IsMatch(id) ? Path.Combine(root, id + ".toolboxmodule") : throw new ArgumentException("A module id holds only lowercase letters, digits and hyphens.");
	[GeneratedRegex(@"\A[a-z0-9-]+\z", RegexOptions.CultureInvariant)]
	private static partial Regex ModuleId();
}
