using System.Globalization;
using System.Text.RegularExpressions;

namespace DSLStatsNg.Core.Routers;

/// <summary>
/// The values read from the Broadcom CLI text (info --show, --stats, --vendor and --version). A line
/// the router did not print leaves its value null.
/// </summary>
public sealed partial class RouterData
{
    public string? Status { get; init; }
    public string? ConnectionMode { get; init; }
    public string? Profile { get; init; }
    public string? LineStatus { get; init; }
    public double? SpeedDownKbps { get; init; }
    public double? SpeedUpKbps { get; init; }
    public double? MaxAttainDownKbps { get; init; }
    public double? MaxAttainUpKbps { get; init; }
    public double? SnrmDown { get; init; }
    public double? SnrmUp { get; init; }
    public double? AttnDown { get; init; }
    public double? AttnUp { get; init; }
    public double? PowerDown { get; init; }
    public double? PowerUp { get; init; }
    public double? Fec { get; init; }
    public double? Crc { get; init; }
    public double? Hec { get; init; }
    public double? Es { get; init; }
    public double? Ses { get; init; }
    public double? Uas { get; init; }
    public double? UptimeSeconds { get; init; }
    public string? DslamVendor { get; init; }
    public string? Firmware { get; init; }

    public static RouterData Parse(string text)
    {
        var lines = text.Split('\n').Select(line => line.Trim()).ToList();
        var bearer = Value(lines, "Bearer:");
        // Only bearer 0 carries the line's speed; a second bearer line, if any, is ignored.
        bearer = bearer is not null && bearer.StartsWith('0') ? bearer : null;
        var max = Value(lines, "Max:");
        return new RouterData
        {
            Status = Value(lines, "Status:"),
            ConnectionMode = Value(lines, "Mode:"),
            Profile = Value(lines, "VDSL2 Profile:"),
            LineStatus = Value(lines, "Line Status:"),
            SpeedDownKbps = Rate(bearer, "Downstream"),
            SpeedUpKbps = Rate(bearer, "Upstream"),
            MaxAttainDownKbps = Rate(max, "Downstream"),
            MaxAttainUpKbps = Rate(max, "Upstream"),
            SnrmDown = Number(lines, "SNR (dB):", 0),
            SnrmUp = Number(lines, "SNR (dB):", 1),
            AttnDown = Number(lines, "Attn(dB):", 0),
            AttnUp = Number(lines, "Attn(dB):", 1),
            PowerDown = Number(lines, "Pwr(dBm):", 0),
            PowerUp = Number(lines, "Pwr(dBm):", 1),
            Fec = Number(lines, "FEC:", 0),
            Crc = Number(lines, "CRC:", 0),
            Hec = Number(lines, "HEC:", 0),
            Es = Number(lines, "ES:", 0),
            Ses = Number(lines, "SES:", 0),
            Uas = Number(lines, "UAS:", 0),
            UptimeSeconds = Uptime(Value(lines, "Since Link time =")),
            DslamVendor = Value(lines, "ChipSet Vendor Id:"),
            Firmware = FirmwareRegex().Match(text) is { Success: true } match ? match.Groups[1].Value : null
        };
    }

    private static string? Value(List<string> lines, string label) =>
        lines.FirstOrDefault(line => line.StartsWith(label, StringComparison.Ordinal))?[label.Length..].Trim();

    private static double? Number(List<string> lines, string label, int index)
    {
        var numbers = NumberRegex().Matches(Value(lines, label) ?? "");
        return index < numbers.Count ? double.Parse(numbers[index].Value, CultureInfo.InvariantCulture) : null;
    }

    private static double? Rate(string? line, string direction)
    {
        var match = line is null ? null : Regex.Match(line, direction + @" rate = (\d+(?:\.\d+)?)");
        return match is { Success: true } ? double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : null;
    }

    private static double? Uptime(string? text)
    {
        if (text is null) return null;
        double seconds = 0;
        foreach (Match match in UptimeRegex().Matches(text))
        {
            var amount = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            seconds += match.Groups[2].Value switch
            {
                "day" => amount * 86400,
                "hour" => amount * 3600,
                "min" => amount * 60,
                _ => amount
            };
        }
        return seconds;
    }

    [GeneratedRegex(@"-?\d+(?:\.\d+)?")]
    private static partial Regex NumberRegex();

    [GeneratedRegex(@"(\d+) (day|hour|min|sec)")]
    private static partial Regex UptimeRegex();

    [GeneratedRegex(@"version - (\S+)")]
    private static partial Regex FirmwareRegex();
}
