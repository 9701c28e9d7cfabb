/*
 * Installs each audio module from its signed package under root, runs its demo and checks the
 * expected result. It then uninstalls the modules one at a time to confirm that removing one
 * leaves the other in place, and any failed check throws InvalidDataException.
 */
namespace Toolbox.Core;

public static class AudioModulesSmoke
{
    public static void Verify(ModuleCatalog catalog, string root)
    {
        foreach (string id in new[] { AudioModules.Detective, AudioModules.Compare })
        {
            SignedPackage package = ModuleCatalog.ReadPackage(Path.Combine(root, id + ".toolboxmodule"));
            ModuleManifest manifest = catalog.Verify(package);
            catalog.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
            AudioReport report = AudioModules.Run(id, Array.Empty<string>());
            // A clip counts only if it is longer than 44 bytes.
            bool Valid(byte[]? bytes) => bytes is not null && bytes.Length > 44;
            // The detective must find the demo's 100 BPM pulse. The comparison must report a
            // region starting between 8 and 15 s, where the alternate demo's louder, brighter
            // beats 16–23 fall on A's timeline.
            bool passed = id switch
            {
                AudioModules.Detective => report.Summary.Contains("100 BPM", StringComparison.Ordinal) && report.Summary.Contains("Breakdown and return", StringComparison.Ordinal),
                AudioModules.Compare => report.Differences.Any(region => region.Start is >= 8 and <= 15) && Valid(report.PreviewB),
                _ => false
            };
            if (!passed || catalog.Installed(id) is null || !Valid(report.PreviewA)) throw new InvalidDataException("The installed audio module did not produce its demo result.");
        }
        catalog.Uninstall(AudioModules.Detective);
        if (catalog.Installed(AudioModules.Detective) is not null || catalog.Installed(AudioModules.Compare) is null) throw new InvalidDataException("Removing Sample Detective affected Mix A/B.");
        catalog.Uninstall(AudioModules.Compare);
        if (catalog.Installed(AudioModules.Compare) is not null) throw new InvalidDataException("Mix A/B is still installed.");
    }
}
