/*
 * Signs update offers and module manifests with a new 2048-bit RSA key for each test instance,
 * then checks that UpdateVerifier and ModuleCatalog accept only what that key signed and what
 * passes their own rules. A temporary folder holds the installers and packages, and Dispose
 * removes it together with the key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Toolbox.Core;

namespace Toolbox.Tests;

public sealed class SigningTests : IDisposable
{
    readonly RSA key = RSA.Create(2048);
    readonly string folder = Directory.CreateTempSubdirectory("toolbox-signing-").FullName;

    public void Dispose() { key.Dispose(); Directory.Delete(folder, true); }

    SignedPackage Sign(object payload)
    {
        // The payload is serialized with the same LocalJson options the readers use. The signature
        // covers exactly these bytes, and VerifiedPayload checks it before any JSON is parsed.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(payload, LocalJson.Options);
        return new(Convert.ToBase64String(bytes), Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
    }

    [Fact]
    public async Task UpdateVerifierAcceptsASignedReleaseAndMatchesItsInstaller()
    {
        byte[] installer = Encoding.UTF8.GetBytes("installer bytes");
        string path = Path.Combine(folder, "setup.exe");
        File.WriteAllBytes(path, installer);
        UpdateRelease offer = new("2.1.0", "stable", "win-x64", "https://downloads.example.org/setup.exe", installer.Length, Convert.ToHexString(SHA256.HashData(installer)), "Fixes.");
        UpdateVerifier verifier = new(new UpdateChannel("stable", "https://downloads.example.org/feed", key.ExportSubjectPublicKeyInfoPem(), ["downloads.example.org"], []));
        // Installed 2.0 with a highest of 2.1 still accepts the 2.1.0 offer, and the verified
        // release equals the signed offer field for field.
        UpdateRelease release = verifier.Verify(Sign(offer), new Version(2, 0), new Version(2, 1));
        Assert.Equal(offer, release);
        Assert.True(await UpdateVerifier.MatchesInstaller(path, release, CancellationToken.None));
        // Changing one byte keeps the length the same, so only the SHA-256 comparison can catch
        // the change.
        File.WriteAllBytes(path, Encoding.UTF8.GetBytes("installer byteZ"));
        Assert.False(await UpdateVerifier.MatchesInstaller(path, release, CancellationToken.None));
    }

    [Fact]
    public void UpdateVerifierRefusesForgedForeignAndStaleOffers()
    {
        UpdateRelease offer = new("2.1.0", "stable", "win-x64", "https://downloads.example.org/setup.exe", 10, new string('a', 64), "");
        UpdateVerifier verifier = new(new UpdateChannel("stable", "", key.ExportSubjectPublicKeyInfoPem(), ["downloads.example.org"], []));
        SignedPackage signed = Sign(offer);
        string Refusal(SignedPackage package, Version installed, Version? highest = null) => Assert.Throws<InvalidDataException>(() => verifier.Verify(package, installed, highest)).Message;
        // The signature of a different payload is swapped in, so verification fails on the
        // signature check.
        Assert.Contains("signature", Refusal(signed with { Signature = Sign(offer with { Notes = "x" }).Signature }, new Version(1, 0)));
        // Each offer is signed correctly, so these refusals come from the checks that run after
        // the signature: an unlisted host, plain HTTP, and the wrong channel.
        Assert.Contains("host", Refusal(Sign(offer with { Installer = "https://mirror.example.net/setup.exe" }), new Version(1, 0)));
        Assert.Contains("HTTPS", Refusal(Sign(offer with { Installer = "http://downloads.example.org/setup.exe" }), new Version(1, 0)));
        Assert.Contains("channel", Refusal(Sign(offer with { Channel = "beta" }), new Version(1, 0)));
        // An offer equal to the installed version is stale, and so is one below the highest
        // version already verified.
        Assert.Contains("stale", Refusal(signed, new Version(2, 1, 0)));
        Assert.Contains("stale", Refusal(signed, new Version(1, 0), new Version(2, 2)));
    }

    [Fact]
    public void ModuleCatalogInstallsVerifiedModulesAndUninstallsOne()
    {
        ModuleCatalog catalog = new(folder, key.ExportSubjectPublicKeyInfoPem());
        SignedPackage notes = Sign(new ModuleManifest("notes", "Notes", "1.0.0", ["read-files"]));
        string path = Path.Combine(folder, "notes.package");
        LocalJson.Write(path, notes);
        // The package goes through a file and ReadPackage, so the JSON round trip keeps the
        // signature valid.
        catalog.Install(ModuleCatalog.ReadPackage(path), new HashSet<string> { "read-files" });
        catalog.Install(Sign(new ModuleManifest("clock", "Clock", "1.0.0", [])), new HashSet<string>());
        // The same id maps to the same file, so installing 1.1.0 overwrites 1.0.0.
        catalog.Install(Sign(new ModuleManifest("clock", "Clock", "1.1.0", [])), new HashSet<string>());
        Assert.Equal("1.1.0", catalog.Installed("clock")?.Version);
        catalog.Uninstall("notes");
        Assert.Null(catalog.Installed("notes"));
        Assert.NotNull(catalog.Installed("clock"));
        // A second uninstall finds no file and throws.
        Assert.Throws<InvalidOperationException>(() => catalog.Uninstall("notes"));
    }

    [Fact]
    public void ModuleCatalogRefusesTamperedInvalidAndUngrantedPackages()
    {
        ModuleCatalog catalog = new(folder, key.ExportSubjectPublicKeyInfoPem());
        SignedPackage package = Sign(new ModuleManifest("speech", "Speech", "1.0.0", ["microphone", "speech-model"]));
        // The payload comes from another signed manifest, but the signature is still the original
        // one, so verification fails.
        SignedPackage tampered = package with { Payload = Sign(new ModuleManifest("speech", "Speech", "9.0.0", [])).Payload };
        Assert.Contains("signature", Assert.Throws<InvalidDataException>(() => catalog.Install(tampered, new HashSet<string>())).Message);
        // "../speech" fails the id pattern, so the manifest is refused even though its signature
        // is valid.
        Assert.Throws<InvalidDataException>(() => catalog.Verify(Sign(new ModuleManifest("../speech", "Speech", "1.0.0", []))));
        Assert.Throws<InvalidDataException>(() => catalog.Verify(Sign(new ModuleManifest("speech", "Speech", "one", []))));
        // Granting microphone alone leaves speech-model missing, and the refusal names it.
        // Installed then returns null, so nothing was written.
        var refusal = Assert.Throws<InvalidOperationException>(() => catalog.Install(package, new HashSet<string> { "microphone" }));
        Assert.Contains("speech-model", refusal.Message);
        Assert.Null(catalog.Installed("speech"));
    }
}
