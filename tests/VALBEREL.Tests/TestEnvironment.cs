using System.Runtime.CompilerServices;

namespace VALBEREL.Tests;

/// <summary>Общая папка данных для всех тестов: %LOCALAPPDATA% на Linux — это $XDG_DATA_HOME.</summary>
internal static class TestEnvironment
{
    public static string DataHome { get; } = Path.Combine(Path.GetTempPath(), "valberel-tests-" + Guid.NewGuid().ToString("N")[..8]);

    public static string LogsDir => Path.Combine(DataHome, "Valberel", "Logs");

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    public static string NewTempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "valberel-t-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
