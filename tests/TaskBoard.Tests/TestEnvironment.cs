using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using TaskBoard.Stubs;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TaskBoard.Tests;

/// <summary>Points every data path the services read at a temporary folder before any test runs.</summary>
internal static class TestEnvironment
{
    /// <summary>
    /// A unique name per run keeps separate runs from sharing a folder.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "taskboard-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs before any test in the assembly, so services never see the real home or config. The
    /// variables are process-wide, which is why test parallelization is turned off.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        // Removes every test folder when the test process ends.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
        Environment.SetEnvironmentVariable("HOME", Root);
        UseFreshFolder();
    }

    /// <summary>An empty taskboard.json, app-data folder and roundtable folder for the services created after this call.</summary>
    public static string UseFreshFolder()
    {
        var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        // The weather points at a loopback address until UseStub replaces it.
        Environment.SetEnvironmentVariable("TASKBOARD_WEATHER_URL", "http://127.0.0.1:9/");
        // Keys are cleared so that only tests which call UseStub have them.
        Environment.SetEnvironmentVariable("TASKBOARD_DEEPSEEK_API_KEY", null);
        Environment.SetEnvironmentVariable("TASKBOARD_OPENAI_API_KEY", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(folder, "config")).FullName);
        Environment.SetEnvironmentVariable("TASKBOARD_ROUNDTABLE_DIR", Path.Combine(folder, "roundtables"));
        var path = Path.Combine(folder, "taskboard.json");
        Environment.SetEnvironmentVariable("TASKBOARD_DATA_FILE", path);
        return path;
    }

    /// <summary>Starts the stand-in on a free loopback port and points the server settings and keys at it.</summary>
    public static ModelServerStub UseStub()
    {
        // Port 0 lets the system choose a free port. The probe is stopped so that the stub can
        // bind to that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var stub = new ModelServerStub(port, "晴 +21°C");
        Environment.SetEnvironmentVariable("TASKBOARD_DEEPSEEK_URL", stub.Url + "v1/chat/completions");
        Environment.SetEnvironmentVariable("TASKBOARD_OPENAI_URL", stub.Url + "v1/responses");
        Environment.SetEnvironmentVariable("TASKBOARD_WEATHER_URL", stub.Url + "?format=%C+%t&lang=zh");
        Environment.SetEnvironmentVariable("TASKBOARD_DEEPSEEK_API_KEY", "test-key");
        Environment.SetEnvironmentVariable("TASKBOARD_OPENAI_API_KEY", "test-key");
        return stub;
    }
}
