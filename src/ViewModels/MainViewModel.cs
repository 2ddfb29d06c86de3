/*
 * The view model behind the desktop window, split into one partial part per tab. The constructor
 * builds the graph metric list and the router profile list, subscribes to the engine's sample,
 * status and upload events, and then loads the saved settings. Engine events are handed to Post,
 * so bound properties and the log change on the UI thread. The Connection and Upload tabs write
 * their fields into the store's shared config object. Save commands then persist it, while test
 * commands only apply it in memory. Every status line also goes into a log that keeps at most 500
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DSLStatsNg.Core.Engine;
using DSLStatsNg.Core.History;
using DSLStatsNg.Core.Hosting;
using DSLStatsNg.Core.Routers;
using DSLStatsNg.Core.Stats;
using DSLStatsNg.Core.Upload;
using DSLStatsNg.Desktop.Services;

namespace DSLStatsNg.Desktop.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Used as the default selection and as the fallback when the saved profile id is not found.
    /// When no router profile has this display name, selecting it leaves the fields untouched and
    /// is saved as profile id "auto".
    /// </summary>
    private const string AutoProfileLabel = "Auto-detect / other (Broadcom CLI)";

    private readonly EngineService _engineService;
    /// <summary>
    /// Holds the log lines that AppendLog joins into LogText. AppendLog trims it to the newest 500
    /// entries.
    /// </summary>
    private readonly List<string> _logLines = new();

    public ObservableCollection<string> ProfileNames { get; } = new();
    /// <summary>
    /// These are the only keys PeriodRange knows. Any other string gives a one-day range.
    /// </summary>
    public IReadOnlyList<string> Periods { get; } = new[] { "1h", "6h", "24h", "7d", "30d" };

    public MainViewModel(EngineService engineService)
    {
        _engineService = engineService;

        // Each option pairs a display label with the series key that RefreshGraphAsync passes to
        // History.QuerySeries.
        MetricOptions = new[]
        {
            new MetricOption("SNR margin downstream", "snrm_down"),
            new MetricOption("SNR margin upstream", "snrm_up"),
            new MetricOption("Connection speed downstream", "speed_down"),
            new MetricOption("Connection speed upstream", "speed_up"),
            new MetricOption("Max attainable downstream", "max_attain_down"),
            new MetricOption("Max attainable upstream", "max_attain_up"),
            new MetricOption("Attenuation downstream", "attn_down"),
            new MetricOption("Attenuation upstream", "attn_up"),
            new MetricOption("Power downstream", "power_down"),
            new MetricOption("Power upstream", "power_up"),
            new MetricOption("CRC errors (per sample)", "crc_down"),
            new MetricOption("FEC errors (per sample)", "fec_down"),
            new MetricOption("HEC errors (per sample)", "hec_down"),
            new MetricOption("Errored seconds (total)", "es_down"),
            new MetricOption("Severely errored seconds (total)", "ses_down"),
            new MetricOption("Unavailable seconds (total)", "uas_down"),
            new MetricOption("Uptime (hours)", "uptime_hours")
        };
        SelectedMetric = MetricOptions[0];

        foreach (var profile in engineService.Profiles.Routers)
        {
            ProfileNames.Add(profile.DisplayName);
        }
        // Inserted after the loop, so the auto entry sits at index 0, ahead of all router
        // profiles.
        ProfileNames.Insert(0, AutoProfileLabel);

        // The handlers hand their work to Post, because the engine may raise these events off the
        // UI thread.
        _engineService.SampleTaken += OnSampleTaken;
        _engineService.StatusMessage += (_, message) => Post(() => AppendLog(message));
        _engineService.UploadCompleted += OnUploadCompleted;

        // LoadFromConfig sets SelectedProfileName first, which can fill the fields with that
        // profile's defaults. It then assigns the saved config values, so the saved settings win.
        LoadFromConfig();
        // This call is not awaited; its result only lands in ServiceStatus.
        _ = RefreshServiceStatusAsync();
    }

    public IReadOnlyList<MetricOption> MetricOptions { get; }

    public EngineService EngineService => _engineService;

    /// <summary>
    /// RefreshGraphAsync raises this with the queried points, so the view can redraw its chart.
    /// </summary>
    public event EventHandler<IReadOnlyList<HistoryPoint>>? GraphUpdated;
}

// Dashboard tab
public sealed partial class MainViewModel
{
    /// <summary>
    /// Changed only by the start and stop commands. SampleNowAsync and OnSampleTaken read it to
    /// choose between "Running" and "Idle".
    /// </summary>
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private string _statusText = "Stopped";
    [ObservableProperty] private string _latestTimestamp = "No samples yet";
    /// <summary>
    /// Each dashboard value starts as "-" and is replaced by the raw text of the matching sample
    /// field.
    /// </summary>
    [ObservableProperty] private string _speedDown = "-";
    [ObservableProperty] private string _speedUp = "-";
    [ObservableProperty] private string _snrmDown = "-";
    [ObservableProperty] private string _snrmUp = "-";
    [ObservableProperty] private string _attnDown = "-";
    [ObservableProperty] private string _attnUp = "-";
    [ObservableProperty] private string _powerDown = "-";
    [ObservableProperty] private string _powerUp = "-";
    [ObservableProperty] private string _maxAttainDown = "-";
    [ObservableProperty] private string _maxAttainUp = "-";
    [ObservableProperty] private string _esDeltaDown = "-";
    [ObservableProperty] private string _uptime = "-";
    [ObservableProperty] private string _modeAndProfile = "-";
    [ObservableProperty] private string _lineStatus = "-";
    [ObservableProperty] private string _dslamVendor = "-";

    [RelayCommand]
    private void StartSampling()
    {
        // Only InvalidOperationException from Start is caught. It is logged, the status shows
        // "Error", and IsRunning stays false.
        try
        {
            _engineService.Start();
            IsRunning = true;
            StatusText = "Running";
            AppendLog($"Sampling started (every {_engineService.Store.Config.Sampling.IntervalSeconds} s).");
        }
        catch (InvalidOperationException ex)
        {
            AppendLog(ex.Message);
            StatusText = "Error";
        }
    }

    [RelayCommand]
    private async Task StopSamplingAsync()
    {
        // The flags and the log change only after the engine has finished stopping.
        await _engineService.StopAsync();
        IsRunning = false;
        StatusText = "Stopped";
        AppendLog("Sampling stopped.");
    }

    [RelayCommand]
    private async Task SampleNowAsync()
    {
        StatusText = "Sampling...";
        var sample = await _engineService.SampleNowAsync();
        // A null sample means the poll failed; a good one taken while the sampler runs goes back
        // to "Running".
        StatusText = sample is null ? "Sample failed" : IsRunning ? "Running" : "Idle";
    }

    /// <summary>
    /// The whole update is passed to Post, so every bound property changes on the UI thread.
    /// </summary>
    private void OnSampleTaken(object? sender, SampleTakenEventArgs args)
    {
        Post(() =>
        {
            var sample = args.Sample;
            SpeedDown = sample.Get(FieldNames.StreamADsMaxBitRate);
            SpeedUp = sample.Get(FieldNames.StreamAUsMaxBitRate);
            SnrmDown = sample.Get(FieldNames.XtseCurDnr);
            SnrmUp = sample.Get(FieldNames.XtseCurUpr);
            AttnDown = sample.Get(FieldNames.XtseCurDla);
            AttnUp = sample.Get(FieldNames.XtseCurUla);
            PowerDown = sample.Get(FieldNames.XtseCurDpw);
            PowerUp = sample.Get(FieldNames.XtseCurUpw);
            MaxAttainDown = sample.Get(FieldNames.XtseMaxDnr);
            MaxAttainUp = sample.Get(FieldNames.XtseMaxUpr);
            EsDeltaDown = sample.Get(FieldNames.XdslDnErrorSeconds);
            Uptime = sample.Get(FieldNames.XdslSysUpTime);

            var modulation = sample.Get(FieldNames.XtseCurrLinkMode);
            // Trim drops the leftover space when either part is empty or null. For example, mode
            // "VDSL2" with no profile gives "VDSL2".
            ModeAndProfile = $"{modulation} {sample.Get(FieldNames.CurrentProfile)}".Trim();
            LineStatus = sample.Get(FieldNames.XtseLpstate);
            // The vendor falls back to the firmware string, then to "-".
            DslamVendor = args.Data.DslamVendor ?? args.Data.Firmware ?? "-";
            LatestTimestamp = sample.Timestamp.ToString("g");
            // A sample that arrives while the sampler is not started leaves the status at "Idle".
            if (!IsRunning)
            {
                StatusText = "Idle";
            }
            if (args.Resync)
            {
                AppendLog("Resync detected.");
            }
        });
    }
}

// Connection tab
public sealed partial class MainViewModel
{
    /// <summary>
    /// Connection defaults. The constructor's LoadFromConfig call replaces them with the saved
    /// values.
    /// </summary>
    [ObservableProperty] private string _selectedProfileName = AutoProfileLabel;
    [ObservableProperty] private string _host = "192.168.1.1";
    [ObservableProperty] private int _port = 23;
    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _shellCommand = "";
    [ObservableProperty] private string _xdslCommand = "xdslcmd";
    [ObservableProperty] private string _connectionTestResult = "";

    [RelayCommand]
    private void SaveConnection()
    {
        // Copies the edited fields into the shared config so that Save writes what is on screen.
        ApplyConnectionToConfig();
        _engineService.Store.Save();
        AppendLog("Connection settings saved.");
    }

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        // The on-screen fields go into the in-memory config without being saved, so the test uses
        // exactly what was typed.
        ApplyConnectionToConfig();
        var config = _engineService.Store.Config;
        var profile = _engineService.Profiles.FindById(config.Router.Profile);
        var special = _engineService.Profiles.FindSpecialById(config.Router.SpecialProfile);

        ConnectionTestResult = $"Connecting to {config.Router.Host}:{config.Router.Port} ...";
        var poller = new RouterPoller(null);
        // No cancellation token is given, so the command runs until PollAsync returns.
        var result = await poller.PollAsync(config.Router, profile, special,
            CancellationToken.None, false);

        // Success alone is not enough: Data must also be non-null, otherwise the error text is
        // shown. Missing numbers show as "-" through Format.
        ConnectionTestResult = result.Success && result.Data is not null
            ? $"Connected: {result.Data.Status ?? "unknown"} {result.Data.ConnectionMode ?? ""}\n" +
              $"Speed: {Format(result.Data.SpeedDownKbps)} / {Format(result.Data.SpeedUpKbps)} kbps down/up\n" +
              $"SNR: {Format(result.Data.SnrmDown)} / {Format(result.Data.SnrmUp)} dB\n" +
              $"Attenuation: {Format(result.Data.AttnDown)} / {Format(result.Data.AttnUp)} dB"
            : "Failed: " + result.Error;
    }

    /// <summary>
    /// Generated hook that runs after SelectedProfileName changes. Host, username and password keep
    /// their current values when the profile gives no default. The shell command and xdsl command
    /// are reset to "" and "xdslcmd". Port is never changed here.
    /// </summary>
    partial void OnSelectedProfileNameChanged(string value)
    {
        var profile = _engineService.Profiles.Routers.FirstOrDefault(p => p.DisplayName == value);
        if (profile is null)
        {
            return;
        }
        Host = profile.DefaultHost ?? Host;
        Username = profile.DefaultUser ?? Username;
        Password = profile.DefaultPassword ?? Password;
        ShellCommand = profile.ShellCommand ?? "";
        XdslCommand = profile.CommandPrefix ?? "xdslcmd";
    }

    /// <summary>
    /// Null strings in the config become "" so the text boxes never bind to null.
    /// </summary>
    private void LoadFromConfig()
    {
        var config = _engineService.Store.Config;
        var profile = _engineService.Profiles.FindById(config.Router.Profile);
        SelectedProfileName = profile?.DisplayName ?? AutoProfileLabel;
        Host = config.Router.Host;
        Port = config.Router.Port;
        Username = config.Router.Username ?? "";
        Password = config.Router.Password ?? "";
        ShellCommand = config.Router.ShellCommand ?? "";
        // Here a missing prefix shows as an empty box, while picking a profile without one shows
        // "xdslcmd". On apply, an empty box is stored as null again.
        XdslCommand = config.Router.CommandPrefix ?? "";

        UploadEnabled = config.Upload.Enabled;
        UploadUrl = config.Upload.Url;
        UploadKey = config.Upload.UploadKey ?? "";
    }

    private void ApplyConnectionToConfig()
    {
        var config = _engineService.Store.Config;
        // The profile is matched by display name. The auto label, or any name with no match, gives
        // Profile "auto" and a null Model.
        var profile = _engineService.Profiles.Routers.FirstOrDefault(p => p.DisplayName == SelectedProfileName);
        config.Router.Profile = profile?.Id ?? "auto";
        config.Router.Model = profile?.Model;
        config.Router.Host = Host;
        config.Router.Port = Port;
        config.Router.Username = Username;
        config.Router.Password = Password;
        // Blank or whitespace-only boxes are stored as null rather than as empty strings.
        config.Router.ShellCommand = string.IsNullOrWhiteSpace(ShellCommand) ? null : ShellCommand;
        config.Router.CommandPrefix = string.IsNullOrWhiteSpace(XdslCommand) ? null : XdslCommand;
    }
}

// Upload tab
public sealed partial class MainViewModel
{
    /// <summary>
    /// Upload defaults, replaced from the config by LoadFromConfig in the constructor.
    /// </summary>
    [ObservableProperty] private bool _uploadEnabled = true;
    [ObservableProperty] private string _uploadUrl = "https://www.stats-upload.example";
    [ObservableProperty] private string _uploadKey = "";
    [ObservableProperty] private string _uploadStatus = "";

    [RelayCommand]
    private void SaveUpload()
    {
        ApplyUploadToConfig();
        _engineService.Store.Save();
        UploadStatus = "Upload settings saved.";
        AppendLog("Upload settings saved.");
    }

    [RelayCommand]
    private async Task TestUploadAsync()
    {
        ApplyUploadToConfig();
        var config = _engineService.Store.Config;

        // Checked after applying the fields, so a key that was just typed counts. A
        // whitespace-only key was stored as null and fails this check.
        if (string.IsNullOrWhiteSpace(config.Upload.UploadKey))
        {
            UploadStatus = "Enter your upload key first (from the site's Upload setup page).";
            return;
        }

        UploadStatus = "Contacting the site...";
        // The ping comes first, so an unreachable site gets its own message before any pending
        // data is sent.
        if (!await _engineService.Uploader.PingAsync(config.Upload, CancellationToken.None))
        {
            UploadStatus = "Could not reach the site's API.";
            return;
        }

        // This performs a real upload of pending lines. A null result means there was nothing
        // pending.
        var result = await _engineService.UploadNowAsync();
        UploadStatus = result is null
            ? "The site responded. No pending lines to upload."
            : result.Success
                ? $"Upload accepted: {result.Imported} imported, {result.Skipped} skipped."
                : "Upload failed: " + result.Error;
    }

    [RelayCommand]
    private async Task UploadNowAsync()
    {
        var result = await _engineService.UploadNowAsync();
        UploadStatus = result is null
            ? "Nothing to upload."
            : result.Success
                ? $"Upload accepted: {result.Imported} imported, {result.Skipped} skipped."
                : "Upload failed: " + result.Error;
    }

    /// <summary>
    /// Reports uploads the engine finishes on its own. The status line is copied into the log as
    /// well.
    /// </summary>
    private void OnUploadCompleted(object? sender, UploadCompletedEventArgs args)
    {
        Post(() =>
        {
            UploadStatus = args.Result.Success
                ? $"Uploaded {args.LineCount} line(s) at {DateTime.Now:HH:mm:ss}."
                : "Upload failed: " + args.Result.Error;
            AppendLog(UploadStatus);
        });
    }

    private void ApplyUploadToConfig()
    {
        var config = _engineService.Store.Config;
        config.Upload.Enabled = UploadEnabled;
        config.Upload.Url = UploadUrl;
        // A blank key is stored as null, which TestUploadAsync treats as missing.
        config.Upload.UploadKey = string.IsNullOrWhiteSpace(UploadKey) ? null : UploadKey;
    }
}

// Graphs tab
public sealed partial class MainViewModel
{
    [ObservableProperty] private MetricOption _selectedMetric;
    [ObservableProperty] private string _selectedPeriod = "24h";

    [RelayCommand]
    public async Task RefreshGraphAsync()
    {
        // Falls back to the SNR margin downstream key if no metric is selected.
        var metric = SelectedMetric?.Key ?? "snrm_down";
        var (from, to) = PeriodRange(SelectedPeriod);
        // The history query runs on the thread pool so the window stays responsive while it reads.
        var points = await Task.Run(() => _engineService.History.QuerySeries(metric, from, to, 1500));
        GraphUpdated?.Invoke(this, points);
    }

    /// <summary>
    /// Uses local time. For example, "6h" at 12:00 gives 06:00 to 12:00, and an unknown key such as
    /// "2h" gives the last 24 hours.
    /// </summary>
    private static (DateTime From, DateTime To) PeriodRange(string period)
    {
        var to = DateTime.Now;
        var from = period switch
        {
            "1h" => to.AddHours(-1),
            "6h" => to.AddHours(-6),
            "7d" => to.AddDays(-7),
            "30d" => to.AddDays(-30),
            _ => to.AddDays(-1)
        };
        return (from, to);
    }
}

// Log tab
public sealed partial class MainViewModel
{
    [ObservableProperty] private string _logText = "";

    [RelayCommand]
    private void ClearLog()
    {
        _logLines.Clear();
        LogText = string.Empty;
    }

    /// <summary>
    /// Sets LogText, so it must run on the UI thread; event handlers reach it through Post. Adding
    /// the 501st line makes RemoveRange(0, 1) drop the oldest one. The full text is rebuilt on
    /// every call.
    /// </summary>
    private void AppendLog(string message)
    {
        _logLines.Add($"{DateTime.Now:HH:mm:ss}  {message}");
        if (_logLines.Count > 500)
        {
            _logLines.RemoveRange(0, _logLines.Count - 500);
        }
        LogText = string.Join(Environment.NewLine, _logLines);
    }
}

// Service tab
public sealed partial class MainViewModel
{
    [ObservableProperty] private string _serviceStatus = "Checking...";

    [RelayCommand]
    private async Task InstallServiceAsync()
    {
        // ProcessPath can be null or empty, and then nothing is installed.
        var executable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable))
        {
            ServiceStatus = "Could not determine the executable path.";
            return;
        }

        // The same service name is used for install, uninstall and status queries.
        var result = await ServiceManager.InstallAsync(
            "dslstats-ng",
            executable,
            _engineService.Store.ConfigPath,
            "DSLStats NG Desktop");
        // On failure the output is followed by ElevationHint.
        ServiceStatus = result.Success ? result.Output : result.Output + "\n" + ServiceManager.ElevationHint;
        // The status line is refreshed after the install attempt, whether it succeeded or not.
        await RefreshServiceStatusAsync();
    }

    [RelayCommand]
    private async Task UninstallServiceAsync()
    {
        var result = await ServiceManager.UninstallAsync("dslstats-ng");
        ServiceStatus = result.Success ? "Service removed." : result.Output + "\n" + ServiceManager.ElevationHint;
        await RefreshServiceStatusAsync();
    }

    [RelayCommand]
    private async Task RefreshServiceStatusAsync()
    {
        var state = await ServiceManager.GetStateAsync("dslstats-ng");
        // Any state not listed here is shown as unknown.
        ServiceStatus = state switch
        {
            ServiceState.Running => "Running as a background service.",
            ServiceState.Installed => "Service installed but stopped.",
            ServiceState.NotInstalled => "Not installed as a service.",
            _ => "Service state unknown."
        };
    }
}

// Shared helpers
public sealed partial class MainViewModel
{
    /// <summary>
    /// Runs the action at once when already on the UI thread. Otherwise it is queued, and the
    /// caller returns before it runs.
    /// </summary>
    private static void Post(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
        }
        else
        {
            Dispatcher.UIThread.Post(action);
        }
    }

    /// <summary>
    /// Keeps up to three decimals with no trailing zeros. For example, 12.34567 gives "12.346", 5.0
    /// gives "5", and null gives "-".
    /// </summary>
    private static string Format(double? value) => value?.ToString("0.###") ?? "-";

    /// <summary>
    /// Disposal passes straight to the engine service given to the constructor.
    /// </summary>
    public async ValueTask DisposeAsync() => await _engineService.DisposeAsync();
}
