using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TaskBoard.Tests;

/// <summary>Points every data path the services read at a temporary folder before any test runs.</summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "taskboard-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("TASKBOARD_WEATHER_URL", "http://127.0.0.1:9/");
        Environment.SetEnvironmentVariable("TASKBOARD_DEEPSEEK_API_KEY", null);
        UseFreshFolder();
    }

    /// <summary>An empty taskboard.json, app-data folder and roundtable folder for the services created after this call.</summary>
    public static string UseFreshFolder()
    {
        var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(folder, "config")).FullName);
        Environment.SetEnvironmentVariable("TASKBOARD_ROUNDTABLE_DIR", Path.Combine(folder, "roundtables"));
        var path = Path.Combine(folder, "taskboard.json");
        Environment.SetEnvironmentVariable("TASKBOARD_DATA_FILE", path);
        return path;
    }
}
