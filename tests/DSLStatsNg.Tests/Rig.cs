using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Headless;
using DSLStatsNg.Desktop;
using DSLStatsNg.Desktop.Services;
using DSLStatsNg.Desktop.ViewModels;
using DSLStatsNg.Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DSLStatsNg.Tests;

/// <summary>
/// A config folder of its own, with the router stand-in serving a copy of stubs/router and, when
/// asked, the upload site stand-in.
/// </summary>
public sealed class Rig : IAsyncDisposable
{
    public const string UploadKey = "key-1";
    /// <summary>
    /// Static, so the headless session starts once per test process, when Rig is first used.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(App));
    private readonly CancellationTokenSource _stop = new();

    public Rig(string command = "xdslcmd", bool upload = false)
    {
        // The Folder initializer has already created the temp folder before this body runs. The
        // router subfolder is made only if stubs/router holds a file.
        foreach (var file in Directory.GetFiles(Path.Combine(RepositoryRoot, "stubs", "router")))
        {
            Directory.CreateDirectory(RouterFolder);
            File.Copy(file, Path.Combine(RouterFolder, Path.GetFileName(file)));
        }
        // Port 0 lets the system choose a free port, which Router.Port reads back for the config
        // below.
        Router = new RouterStub(0, "admin", "secret", RouterFolder, command);
        _ = Router.RunAsync(_stop.Token);
        // The port is picked even without upload, so config.json always carries an upload URL.
        // With upload off nothing listens there.
        var uploadPort = FreePort();
        if (upload)
        {
            _ = new UploadSiteStub(uploadPort, UploadKey).RunAsync(_stop.Token);
        }
        // Anonymous objects give the JSON property names, such as Port from Router.Port. A
        // one-second interval keeps the loop tests short.
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(new
        {
            Router = new { Host = "127.0.0.1", Router.Port, Username = "admin", Password = "secret" },
            Sampling = new { IntervalSeconds = 1 },
            Upload = new { Enabled = true, Url = $"http://127.0.0.1:{uploadPort}", UploadKey }
        }));
    }

    /// <summary>
    /// Walks up from the build output to the first folder that contains a stubs folder.
    /// </summary>
    public static string RepositoryRoot { get; } = FindRoot(AppContext.BaseDirectory);
    public string Folder { get; } = Directory.CreateTempSubdirectory("dslstats-").FullName;
    public string ConfigPath => Path.Combine(Folder, "config.json");
    public string RouterFolder => Path.Combine(Folder, "router");
    public string PendingPath => Path.Combine(Folder, "data", "pending.txt");
    public RouterStub Router { get; }

    public MainViewModel CreateViewModel() => new(new EngineService(ConfigPath));

    public void EditRouter(string file, string from, string to)
    {
        var path = Path.Combine(RouterFolder, file);
        File.WriteAllText(path, File.ReadAllText(path).Replace(from, to));
    }

    /// <summary>
    /// Runs a test on the headless Avalonia dispatcher, where the view model posts engine events.
    /// </summary>
    public static Task OnUi(Func<Task> test) => Session.Dispatch(async () =>
    {
        await test();
        return true;
    }, CancellationToken.None);

    // Waiting on the dispatcher lets the events that the sampling loop posts run meanwhile.
    public static async Task Until(Func<bool> condition)
    {
        // Checks every 50 ms and fails the test once 15000 ms of delays have passed without the
        // condition holding.
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 15000, "timed out waiting");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// The listener is stopped before returning, so the port is only free for as long as nothing
    /// else takes it.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Trimming the trailing slash makes GetDirectoryName go up one level: for example,
    /// "/r/tests/bin/" becomes "/r/tests". Reaching the root without finding stubs ends in an
    /// exception.
    /// </summary>
    private static string FindRoot(string folder) =>
        Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/'))!);

    public ValueTask DisposeAsync()
    {
        _stop.Cancel();
        Directory.Delete(Folder, true);
        return ValueTask.CompletedTask;
    }
}
