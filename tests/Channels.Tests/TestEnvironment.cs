using System.Runtime.CompilerServices;

namespace Channels.Tests;

/// <summary>
/// Every test process keeps the Windows stand-in's state in a folder of its own.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string StandInFolder = Directory.CreateTempSubdirectory("standin-tests").FullName;

    public static readonly string RepositoryRoot = FindRepositoryRoot();

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("WINDOWS_STANDIN_DIR", StandInFolder);
        // The desktop's browser is the stand-in in stubs/bin, as README starts the agent.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(RepositoryRoot, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    private static string FindRepositoryRoot()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Channels.sln")))
        {
            root = Path.GetDirectoryName(root.TrimEnd('/'));
        }
        return root;
    }

    /// <summary>
    /// Removes a file left by an earlier run; its folder may not exist yet on a new machine.
    /// </summary>
    public static void DeleteFile(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("channels-tests").FullName;
}
