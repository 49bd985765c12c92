using System.Runtime.CompilerServices;

namespace Channels.Tests;

/// <summary>
/// Every test process keeps the Windows stand-in's state in a folder of its own.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string StandInFolder = Directory.CreateTempSubdirectory("standin-tests").FullName;

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("WINDOWS_STANDIN_DIR", StandInFolder);
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("channels-tests").FullName;
}
