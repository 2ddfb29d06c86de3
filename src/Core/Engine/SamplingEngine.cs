using System.Globalization;
using DSLStatsNg.Core.Config;
using DSLStatsNg.Core.Routers;
using DSLStatsNg.Core.Stats;
using DSLStatsNg.Core.Upload;
using Microsoft.Extensions.Logging;

namespace DSLStatsNg.Core.Engine;

public sealed record SampleTakenEventArgs(StatsSample Sample, RouterData Data, bool Resync);

public sealed record UploadCompletedEventArgs(UploadResult Result, int LineCount);

/// <summary>
/// Polls the router into samples, keeps each sample's upload line in pending.txt until the site
/// has taken it, and runs the timed loop.
/// </summary>
public sealed class SamplingEngine
{
    private readonly ConfigStore _store;
    private readonly RouterProfileStore _profiles;
    private readonly StatsUploader _uploader;
    private readonly ILogger<SamplingEngine> _logger;
    private readonly RouterPoller _poller;
    // Sample now may run while the loop samples, and an append must not land during an upload.
    private readonly SemaphoreSlim _sampleLock = new(1, 1);
    private readonly SemaphoreSlim _pendingLock = new(1, 1);
    private RouterData? _previous;

    public SamplingEngine(ConfigStore store, RouterProfileStore profiles, StatsUploader uploader,
        ILogger<SamplingEngine> logger)
    {
        _store = store;
        _profiles = profiles;
        _uploader = uploader;
        _logger = logger;
        _poller = new RouterPoller(logger);
    }

    public StatsSample? LatestSample { get; private set; }

    private string PendingPath => Path.Combine(_store.DataDirectory, "pending.txt");

    public event EventHandler<SampleTakenEventArgs>? SampleTaken;
    public event EventHandler<UploadCompletedEventArgs>? UploadCompleted;
    public event EventHandler<string>? StatusMessage;

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            await TakeSampleAsync(cancellationToken);
            var upload = _store.Config.Upload;
            if (upload.Enabled && !string.IsNullOrWhiteSpace(upload.UploadKey))
            {
                await UploadPendingAsync(cancellationToken);
            }
            await Task.Delay(TimeSpan.FromSeconds(_store.Config.Sampling.IntervalSeconds), cancellationToken);
        }
    }

    public async Task<StatsSample?> TakeSampleAsync(CancellationToken cancellationToken)
    {
        await _sampleLock.WaitAsync(cancellationToken);
        try
        {
            var router = _store.Config.Router;
            var result = await _poller.PollAsync(router, _profiles.FindById(router.Profile),
                _profiles.FindSpecialById(router.SpecialProfile), cancellationToken, true);
            if (!result.Success || result.Data is null)
            {
                StatusMessage?.Invoke(this, "Sample failed: " + result.Error);
                return null;
            }

            var data = result.Data;
            var previous = _previous;
            _previous = data;
            var resync = data.UptimeSeconds < previous?.UptimeSeconds;
            var sample = new StatsSample(DateTime.Now, new Dictionary<string, string>
            {
                [FieldNames.StreamADsMaxBitRate] = Format(data.SpeedDownKbps),
                [FieldNames.StreamAUsMaxBitRate] = Format(data.SpeedUpKbps),
                [FieldNames.XtseCurDnr] = Format(data.SnrmDown),
                [FieldNames.XtseCurUpr] = Format(data.SnrmUp),
                [FieldNames.XtseCurDla] = Format(data.AttnDown),
                [FieldNames.XtseCurUla] = Format(data.AttnUp),
                [FieldNames.XtseCurDpw] = Format(data.PowerDown),
                [FieldNames.XtseCurUpw] = Format(data.PowerUp),
                [FieldNames.XtseMaxDnr] = Format(data.MaxAttainDownKbps),
                [FieldNames.XtseMaxUpr] = Format(data.MaxAttainUpKbps),
                [FieldNames.XdslDnErrorSeconds] = Format(Delta(data.Es, previous?.Es)),
                [FieldNames.XdslSysUpTime] = Format(data.UptimeSeconds / 3600),
                [FieldNames.XtseCurrLinkMode] = data.ConnectionMode ?? "",
                [FieldNames.XtseLpstate] = data.LineStatus ?? "",
                [FieldNames.CurrentProfile] = data.Profile ?? "",
                [FieldNames.XdslDnFecErrors] = Format(Delta(data.Fec, previous?.Fec)),
                [FieldNames.XdslDnCrcErrors] = Format(Delta(data.Crc, previous?.Crc)),
                [FieldNames.XdslDnHecErrors] = Format(Delta(data.Hec, previous?.Hec)),
                [FieldNames.XdslDnEsTotal] = Format(data.Es),
                [FieldNames.XdslDnSesTotal] = Format(data.Ses),
                [FieldNames.XdslDnUasTotal] = Format(data.Uas)
            });

            await _pendingLock.WaitAsync(cancellationToken);
            try
            {
                Directory.CreateDirectory(_store.DataDirectory);
                await File.AppendAllTextAsync(PendingPath, UploadLine(sample) + "\n", cancellationToken);
            }
            finally
            {
                _pendingLock.Release();
            }

            LatestSample = sample;
            _logger.LogInformation("Sample taken: {Down}/{Up} kbps, SNR margin {Snrm} dB{Resync}.",
                data.SpeedDownKbps, data.SpeedUpKbps, data.SnrmDown, resync ? ", resync" : "");
            SampleTaken?.Invoke(this, new SampleTakenEventArgs(sample, data, resync));
            return sample;
        }
        finally
        {
            _sampleLock.Release();
        }
    }

    /// <summary>
    /// Uploads every pending line; null when nothing is pending. The lines stay pending when the
    /// upload fails.
    /// </summary>
    public async Task<UploadResult?> UploadPendingAsync(CancellationToken cancellationToken)
    {
        await _pendingLock.WaitAsync(cancellationToken);
        try
        {
            var lines = File.Exists(PendingPath)
                ? (await File.ReadAllLinesAsync(PendingPath, cancellationToken)).Where(line => line.Length > 0).ToList()
                : new List<string>();
            if (lines.Count == 0) return null;

            var result = await _uploader.UploadAsync(_store.Config.Upload, lines, cancellationToken);
            if (result.Success)
            {
                File.Delete(PendingPath);
            }
            UploadCompleted?.Invoke(this, new UploadCompletedEventArgs(result, lines.Count));
            return result;
        }
        finally
        {
            _pendingLock.Release();
        }
    }

    private static string UploadLine(StatsSample sample) =>
        string.Join(";", sample.Values.Select(pair => $"{pair.Key}={pair.Value}")
            .Prepend($"Timestamp={sample.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)}"));

    // A counter that went down was reset with the line, so its whole value is new.
    private static double? Delta(double? now, double? before) =>
        before is null ? null : now < before ? now : now - before;

    private static string Format(double? value) => value?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
}
