/*
 * Runs either as a background service or as the Avalonia desktop app, depending on the command
 * line. With "--service <configPath>", where further arguments are ignored, it builds an
 * EngineService from that config. On Windows the engine runs under the service control manager;
 * elsewhere it runs until SIGTERM or SIGINT arrives. In both service paths the engine is started
 * first and disposed when the stop comes. Any other arguments go to the desktop app.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Avalonia;
using DSLStatsNg.Desktop.Services;

namespace DSLStatsNg.Desktop;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The installed service starts the program as "<executable> --service <configPath>".
        if (args is ["--service", var configPath, ..])
        {
            if (OperatingSystem.IsWindows())
            {
                // The service control manager ends a program that does not answer it, so Windows
                // runs the engine through ServiceBase.
                ServiceBase.Run(new WindowsService(configPath));
            }
            else
            {
                RunServiceAsync(configPath).GetAwaiter().GetResult();
            }
            return;
        }
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();

    private static async Task RunServiceAsync(string configPath)
    {
        var stop = new TaskCompletionSource();
        void OnSignal(PosixSignalContext context)
        {
            // Setting Cancel stops the runtime's default termination, so the awaited stop task can
            // complete and the engine is disposed before Main returns.
            context.Cancel = true;
            stop.TrySetResult();
        }
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);

        var engine = new EngineService(configPath);
        engine.Start();
        await stop.Task;
        // DisposeAsync stops the sampling loop before closing the history and the logs.
        await engine.DisposeAsync();
    }

    [SupportedOSPlatform("windows")]
    private sealed class WindowsService : ServiceBase
    {
        private readonly string _configPath;
        private EngineService? _engine;

        public WindowsService(string configPath)
        {
            _configPath = configPath;
        }

        protected override void OnStart(string[] args)
        {
            _engine = new EngineService(_configPath);
            _engine.Start();
        }

        /// <summary>
        /// OnStop blocks until disposal completes; if OnStart never ran, _engine is null and
        /// nothing is disposed.
        /// </summary>
        protected override void OnStop() => _engine?.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
