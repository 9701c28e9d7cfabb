/*
 * Installs Idea Collisions into a catalog from starter packages, runs it on the demo text and
 * checks the report. It then uninstalls the module and confirms that text-cleaner kept its
 * version. The first failed check throws, and Idea Collisions must not already be installed.
 */
namespace Toolbox.Core;

public static class IdeaCollisionsSmoke
{
    public static void Verify(ModuleCatalog catalog, string starterRoot)
    {
        var textCleaner = ModuleCatalog.ReadPackage(Path.Combine(starterRoot, "text-cleaner.toolboxmodule"));
        var baseline = catalog.Verify(textCleaner);
        // text-cleaner is installed only when absent; the version it then has is the baseline for
        // the removal check.
        if (catalog.Installed("text-cleaner") is null) catalog.Install(textCleaner, baseline.Capabilities.ToHashSet(StringComparer.Ordinal));
        var baselineVersion = catalog.Installed("text-cleaner")?.Version;
        if (catalog.Installed(IdeaCollisions.ModuleId) is not null) throw new InvalidOperationException("The Idea Collisions smoke test requires it to start uninstalled.");
        var package = ModuleCatalog.ReadPackage(Path.Combine(starterRoot, IdeaCollisions.ModuleId + ".toolboxmodule"));
        var manifest = catalog.Verify(package);
        // The module is granted the full capability set its verified manifest declares.
        catalog.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        if (catalog.Installed(IdeaCollisions.ModuleId)?.Version != manifest.Version) throw new InvalidOperationException("Idea Collisions did not install.");

        var source = File.ReadAllText(Path.Combine(starterRoot, IdeaCollisions.DemoFile));
        var report = IdeaCollisions.Run(source);
        // Splitting the raw text at the marker gives the two sides in which each quote must appear
        // verbatim. Because sentences are trimmed pieces of single lines, exact substring matches
        // are expected.
        var sides = source.Split(IdeaCollisions.Marker);
        // Beyond the count and term-support checks, the first connection's second quote is pinned
        // to one demo sentence. This ties the check to the ranking order and not just to the shape
        // of the report.
        if (report.Connections.Count != 2 || report.Connections.Any(item => item.SharedTerms.Count < 2 || !sides[0].Contains(item.First.Text, StringComparison.Ordinal) || !sides[1].Contains(item.Second.Text, StringComparison.Ordinal)) || report.Connections[0].Second.Text != "Most people reach for a phone the moment the street goes quiet.") throw new InvalidDataException("Idea Collisions returned a connection without exact quotes from both passages.");
        catalog.Uninstall(IdeaCollisions.ModuleId);
        // Removal must leave this module absent and text-cleaner at the baseline version.
        if (catalog.Installed(IdeaCollisions.ModuleId) is not null || catalog.Installed("text-cleaner")?.Version != baselineVersion) throw new InvalidOperationException("Idea Collisions removal changed another module or left itself installed.");
    }
}
