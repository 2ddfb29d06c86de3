using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace DSLStatsNg.Core.Config;

public sealed class AppConfig
{
    public RouterConfig Router { get; set; } = new();
    public SamplingConfig Sampling { get; set; } = new();
    public UploadConfig Upload { get; set; } = new();
    public LoggingConfig Logging { get; set; } = new();
}

public sealed class RouterConfig
{
    public string Profile { get; set; } = "auto";
    public string? SpecialProfile { get; set; }
    public string? Model { get; set; }
    public string Host { get; set; } = "192.168.1.1";
    public int Port { get; set; } = 23;
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? ShellCommand { get; set; }
    public string? CommandPrefix { get; set; }
}

public sealed class SamplingConfig
{
    public int IntervalSeconds { get; set; } = 60;
}

public sealed class UploadConfig
{
    public bool Enabled { get; set; } = true;
    public string Url { get; set; } = "https://www.stats-upload.example";
    public string? UploadKey { get; set; }
}

public sealed class LoggingConfig
{
    public string Level { get; set; } = "Information";
    public int RetainDays { get; set; } = 14;
}

public sealed class ConfigStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly ILogger<ConfigStore>? _logger;

    private ConfigStore(string configPath, AppConfig config, ILogger<ConfigStore>? logger)
    {
        ConfigPath = configPath;
        Config = config;
        _logger = logger;
    }

    public AppConfig Config { get; }
    public string ConfigPath { get; }
    public string DataDirectory => Path.Combine(Path.GetDirectoryName(ConfigPath)!, "data");
    public string LogDirectory => Path.Combine(Path.GetDirectoryName(ConfigPath)!, "logs");

    public static ConfigStore Load(string path, ILogger<ConfigStore>? logger = null)
    {
        // The full path keeps the data and log folders beside the file whatever the working folder.
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            logger?.LogInformation("No config file at {Path}; using the defaults.", fullPath);
            return new ConfigStore(fullPath, new AppConfig(), logger);
        }
        var config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(fullPath), JsonOptions) ?? new AppConfig();
        logger?.LogInformation("Loaded config from {Path}.", fullPath);
        return new ConfigStore(fullPath, config, logger);
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(Config, JsonOptions));
        _logger?.LogInformation("Saved config to {Path}.", ConfigPath);
    }
}
