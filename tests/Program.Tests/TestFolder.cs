using System.IO;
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
