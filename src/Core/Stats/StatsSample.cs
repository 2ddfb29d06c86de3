namespace DSLStatsNg.Core.Stats;

/// <summary>
/// One sample's values as text, keyed by the names in FieldNames.
/// </summary>
public sealed class StatsSample
{
    public StatsSample(DateTime timestamp, IReadOnlyDictionary<string, string> values)
    {
        Timestamp = timestamp;
        Values = values;
    }

    public DateTime Timestamp { get; }
    public IReadOnlyDictionary<string, string> Values { get; }

    public string Get(string field) => Values.TryGetValue(field, out var value) ? value : "";
}

public static class FieldNames
{
    public const string StreamADsMaxBitRate = nameof(StreamADsMaxBitRate);
    public const string StreamAUsMaxBitRate = nameof(StreamAUsMaxBitRate);
    public const string XtseCurDnr = nameof(XtseCurDnr);
    public const string XtseCurUpr = nameof(XtseCurUpr);
    public const string XtseCurDla = nameof(XtseCurDla);
    public const string XtseCurUla = nameof(XtseCurUla);
    public const string XtseCurDpw = nameof(XtseCurDpw);
    public const string XtseCurUpw = nameof(XtseCurUpw);
    public const string XtseMaxDnr = nameof(XtseMaxDnr);
    public const string XtseMaxUpr = nameof(XtseMaxUpr);
    // Errored seconds since the previous sample.
    public const string XdslDnErrorSeconds = nameof(XdslDnErrorSeconds);
    // Line uptime in hours.
    public const string XdslSysUpTime = nameof(XdslSysUpTime);
    public const string XtseCurrLinkMode = nameof(XtseCurrLinkMode);
    // The line status, such as "No Defect".
    public const string XtseLpstate = nameof(XtseLpstate);
    // The VDSL2 profile, such as "Profile 17a".
    public const string CurrentProfile = nameof(CurrentProfile);
    // Downstream FEC, CRC and HEC errors since the previous sample.
    public const string XdslDnFecErrors = nameof(XdslDnFecErrors);
    public const string XdslDnCrcErrors = nameof(XdslDnCrcErrors);
    public const string XdslDnHecErrors = nameof(XdslDnHecErrors);
    // Downstream ES, SES and UAS totals as the router counts them.
    public const string XdslDnEsTotal = nameof(XdslDnEsTotal);
    public const string XdslDnSesTotal = nameof(XdslDnSesTotal);
    public const string XdslDnUasTotal = nameof(XdslDnUasTotal);
}
