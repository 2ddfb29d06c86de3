/*
 * Hosts the sampling engine inside the desktop process and keeps a local history of its samples.
 * The constructor loads configuration twice: first to build Serilog-backed logging, then again
 * with a logger. It then wires the router profiles, uploader, engine and history database
 * together. Engine events are re-raised with this service as sender, and each sample is written to
 * history first. Start runs the engine loop on the thread pool until StopAsync cancels it, and
 * DisposeAsync stops that loop before releasing history and logging.
 */
using DSLStatsNg.Core.Config;
using DSLStatsNg.Core.Engine;
using DSLStatsNg.Core.History;
using DSLStatsNg.Core.Routers;
using DSLStatsNg.Core.Stats;
using DSLStatsNg.Core.Upload;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;

namespace DSLStatsNg.Desktop.Services;

/// <summary>
/// Runs the sampling engine in-process for the desktop app and records
/// every sample in the local history.
/// </summary>
public sealed class EngineService : IAsyncDisposable
{
    private readonly ILoggerFactory _loggerFactory;
    private CancellationTokenSource? _cancellation;
    private Task? _loop;

    public EngineService(string configPath)
    {
        // This first load has no logger, because the logger factory itself needs its log directory
        // and level.
        var initial = ConfigStore.Load(configPath);
        _loggerFactory = CreateLoggerFactory(initial);
        Store = ConfigStore.Load(configPath, _loggerFactory.CreateLogger<ConfigStore>());
        // Profiles sit in a "routers" folder beside the config file; if the directory name is
        // null, the current directory is used.
        Profiles = RouterProfileStore.Load(Path.Combine(Path.GetDirectoryName(Store.ConfigPath) ?? ".", "routers"));
        Uploader = new StatsUploader("DSLStats NG Desktop", _loggerFactory.CreateLogger<StatsUploader>());
        Engine = new SamplingEngine(Store, Profiles, Uploader,
            _loggerFactory.CreateLogger<SamplingEngine>());
        History = new HistoryStore(Path.Combine(Store.DataDirectory, "history.db"));
        // Samples go through OnSampleTaken rather than straight to subscribers, so history is
        // written before anyone is notified.
        Engine.SampleTaken += OnSampleTaken;
        Engine.UploadCompleted += (_, args) => UploadCompleted?.Invoke(this, args);
        Engine.StatusMessage += (_, message) => StatusMessage?.Invoke(this, message);
    }

    public ConfigStore Store { get; }
    public RouterProfileStore Profiles { get; }
    public StatsUploader Uploader { get; }
    public SamplingEngine Engine { get; }
    public HistoryStore History { get; }
    /// <summary>
    /// False before Start, after StopAsync, and once the loop task ends on its own, whether
    /// normally or by fault.
    /// </summary>
    public bool IsRunning => _loop is not null && !_loop.IsCompleted;
    public StatsSample? LatestSample => Engine.LatestSample;

    public event EventHandler<SampleTakenEventArgs>? SampleTaken;
    public event EventHandler<UploadCompletedEventArgs>? UploadCompleted;
    public event EventHandler<string>? StatusMessage;

    public void Start()
    {
        // A second Start while the loop runs does nothing, so only one loop runs at a time.
        if (IsRunning) return;
        _cancellation = new CancellationTokenSource();
        _loop = Task.Run(() => Engine.RunAsync(_cancellation.Token));
    }

    public async Task StopAsync()
    {
        _cancellation?.Cancel();
        if (_loop is not null)
        {
            // Only cancellation is swallowed; any other fault from the loop leaves StopAsync here,
            // before the fields below are cleared.
            try { await _loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        _loop = null;
        _cancellation?.Dispose();
        _cancellation = null;
    }

    public Task<StatsSample?> SampleNowAsync(CancellationToken cancellationToken = default) =>
        Engine.TakeSampleAsync(cancellationToken);

    public Task<UploadResult?> UploadNowAsync(CancellationToken cancellationToken = default) =>
        Engine.UploadPendingAsync(cancellationToken);

    private void OnSampleTaken(object? sender, SampleTakenEventArgs args)
    {
        // A failed history write becomes a status message instead of an exception, so subscribers
        // still get the sample.
        try { History.Add(args.Sample); }
        catch (Exception ex) { StatusMessage?.Invoke(this, "Could not write local history: " + ex.Message); }
        SampleTaken?.Invoke(this, args);
    }

    public async ValueTask DisposeAsync()
    {
        // The loop stops first, so it is no longer adding samples when History is disposed;
        // logging is closed last, even when StopAsync rethrows the loop's fault.
        try { await StopAsync().ConfigureAwait(false); }
        finally
        {
            History.Dispose();
            _loggerFactory.Dispose();
        }
    }

    private static ILoggerFactory CreateLoggerFactory(ConfigStore store)
    {
        Directory.CreateDirectory(store.LogDirectory);
        var serilog = new LoggerConfiguration()
            .MinimumLevel.Is(ParseLevel(store.Config.Logging.Level))
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(Path.Combine(store.LogDirectory, "dslstats-desktop-.log"), rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: Math.Max(1, store.Config.Logging.RetainDays),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
        return LoggerFactory.Create(builder =>
        {
            // With dispose set, disposing the factory also closes the Serilog logger and flushes
            // its file sink.
            builder.AddSerilog(serilog, dispose: true);
        });
    }

    /// <summary>
    /// Matching ignores case, so "debug" gives Debug, while an unrecognised name such as "loud"
    /// falls back to Information.
    /// </summary>
    private static LogEventLevel ParseLevel(string level) =>
        Enum.TryParse<LogEventLevel>(level, true, out var parsed) ? parsed : LogEventLevel.Information;
}
