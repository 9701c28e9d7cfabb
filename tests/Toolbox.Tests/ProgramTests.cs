/*
 * Runs the program's real entry point in-process through reflection and captures what it writes to
 * the console. Each test instance points XDG_DATA_HOME at a new temporary folder, so installed
 * modules and update records do not carry over between tests.
 */
using Toolbox.Core;

namespace Toolbox.Tests;

/// <summary>Runs the toolbox command's entry point with its data folder under a temporary XDG_DATA_HOME.</summary>
public sealed class ProgramTests : IDisposable
{
    readonly string home = Directory.CreateTempSubdirectory("toolbox-home-").FullName;

    public ProgramTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);

    public void Dispose() => Directory.Delete(home, true);

    static (int Code, string Output, string Errors) Toolbox(params string[] args)
    {
        StringWriter output = new(), errors = new();
        TextWriter standardOutput = Console.Out, standardError = Console.Error;
        Console.SetOut(output);
        Console.SetError(errors);
        // The entry point takes the argument array and returns the exit code. The console writers
        // are restored in the finally block even when the entry point throws.
        try { return ((int)typeof(ModuleCatalog).Assembly.EntryPoint!.Invoke(null, [args])!, output.ToString(), errors.ToString()); }
        finally { Console.SetOut(standardOutput); Console.SetError(standardError); }
    }

    [Fact]
    public void SmokeChecksEveryStarterModule()
    {
        var (code, output, errors) = Toolbox("smoke");
        Assert.True(code == 0, errors);
        Assert.Equal("Smoke checks passed.", output.Trim());
    }

    [Fact]
    public void RunRefusesAModuleUntilItIsInstalled()
    {
        string demo = Path.Combine(AppContext.BaseDirectory, "starter", MemoryCheck.DemoFile);
        // Running before installing exits with 1, writes nothing to standard output, and prints
        // only the message.
        Assert.Equal((1, "", "Install memory-check first.\n"), Toolbox("run", MemoryCheck.ModuleId, demo));
        string package = Path.Combine(AppContext.BaseDirectory, "starter", "memory-check.toolboxmodule");
        // Installing without granting read-files fails, and the refusal names that capability.
        Assert.Contains("read-files", Toolbox("install", package).Errors);
        Assert.Equal(0, Toolbox("install", package, "read-files").Code);
        var (code, output, _) = Toolbox("run", MemoryCheck.ModuleId, demo);
        Assert.Equal(0, code);
        Assert.StartsWith("grounded: line 1:", output);
        // An unknown command gives the usage text and code 2.
        Assert.Equal(2, Toolbox("unknown").Code);
    }
}
