[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SELVEZO.CleanUninstaller.Tests;

/// <summary>
/// A temp folder per test and executable shell scripts in it; the tests change PATH and write
/// under the user's folders, so they run one at a time.
/// </summary>
public sealed class TestFiles : IDisposable
{
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public string Root { get; } = Directory.CreateTempSubdirectory("selvezo-test-").FullName;

    /// <summary>
    /// A script under a Windows tool's name, found first on PATH.
    /// </summary>
    public void Tool(string name, string body)
    {
        Script(name, body);
        Environment.SetEnvironmentVariable("PATH", Root + Path.PathSeparator + _path);
    }

    public string Script(string name, string body)
    {
        var path = Path.Combine(Root, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Directory.Delete(Root, recursive: true);
    }
}
