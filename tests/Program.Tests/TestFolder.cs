using System.IO;
using System.Runtime.CompilerServices;
using BrateRix.Revit.Core;

namespace Program.Tests;

/// <summary>A fresh temporary folder set as <see cref="AppPaths.Root"/>; the old root comes back and
/// the folder goes on Dispose. Tests using it belong in [Collection("Console")].</summary>
public sealed class TestFolder : IDisposable
{
    private readonly string _oldRoot = AppPaths.Root;

    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "brx-test-" + Guid.NewGuid().ToString("N"));

    public TestFolder()
    {
        Directory.CreateDirectory(Dir);
        AppPaths.Root = Dir;
    }

    public void Dispose()
    {
        AppPaths.Root = _oldRoot;
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>The whole test run keeps its per-user files (ApplicationData and local data, which Mono takes from
/// these variables) in a temporary profile of its own, never in the real user's.</summary>
internal static class TestProfile
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "brx-profile-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Use()
    {
        // A second AppDomain of the run (as the BOQ proxy test makes) shares the process's variables.
        if (Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")?.StartsWith(Path.GetTempPath()) == true) return;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
        EventHandler remove = (_, _) => { try { Directory.Delete(Dir, true); } catch (IOException) { } };
        AppDomain.CurrentDomain.DomainUnload += remove;
        AppDomain.CurrentDomain.ProcessExit += remove;
    }
}
