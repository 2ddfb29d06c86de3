using System.Globalization;
using DSLStatsNg.Core.Stats;
using Microsoft.Data.Sqlite;

namespace DSLStatsNg.Core.History;

public sealed record HistoryPoint(DateTime Timestamp, double? Value);

/// <summary>
/// The local history for the graphs: one row per sample and series key, in SQLite.
/// </summary>
public sealed class HistoryStore : IDisposable
{
    // The series keys offered by the Graphs tab, each with the sample field it records.
    private static readonly Dictionary<string, string> SeriesFields = new()
    {
        ["snrm_down"] = FieldNames.XtseCurDnr,
        ["snrm_up"] = FieldNames.XtseCurUpr,
        ["speed_down"] = FieldNames.StreamADsMaxBitRate,
        ["speed_up"] = FieldNames.StreamAUsMaxBitRate,
        ["max_attain_down"] = FieldNames.XtseMaxDnr,
        ["max_attain_up"] = FieldNames.XtseMaxUpr,
        ["attn_down"] = FieldNames.XtseCurDla,
        ["attn_up"] = FieldNames.XtseCurUla,
        ["power_down"] = FieldNames.XtseCurDpw,
        ["power_up"] = FieldNames.XtseCurUpw,
        ["crc_down"] = FieldNames.XdslDnCrcErrors,
        ["fec_down"] = FieldNames.XdslDnFecErrors,
        ["hec_down"] = FieldNames.XdslDnHecErrors,
        ["es_down"] = FieldNames.XdslDnEsTotal,
        ["ses_down"] = FieldNames.XdslDnSesTotal,
        ["uas_down"] = FieldNames.XdslDnUasTotal,
        ["uptime_hours"] = FieldNames.XdslSysUpTime
    };

    private readonly SqliteConnection _connection;
    // The sampling loop adds while the Graphs tab queries from the thread pool.
    private readonly Lock _lock = new();

    public HistoryStore(string dbPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbPath))!);
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString());
        _connection.Open();
        using var create = _connection.CreateCommand();
        create.CommandText =
            "CREATE TABLE IF NOT EXISTS history (ts INTEGER NOT NULL, series TEXT NOT NULL, value REAL);" +
            "CREATE INDEX IF NOT EXISTS history_series_ts ON history (series, ts);";
        create.ExecuteNonQuery();
    }

    public void Add(StatsSample sample)
    {
        lock (_lock)
        {
            using var transaction = _connection.BeginTransaction();
            using var insert = _connection.CreateCommand();
            insert.CommandText = "INSERT INTO history (ts, series, value) VALUES ($ts, $series, $value)";
            var ts = insert.Parameters.AddWithValue("$ts", sample.Timestamp.Ticks);
            var series = insert.Parameters.Add("$series", SqliteType.Text);
            var value = insert.Parameters.Add("$value", SqliteType.Real);
            foreach (var (key, field) in SeriesFields)
            {
                series.Value = key;
                value.Value = double.TryParse(sample.Get(field), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                    ? number
                    : DBNull.Value;
                insert.ExecuteNonQuery();
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// The points of one series between from and to, in time order, thinned evenly to at most
    /// maxPoints.
    /// </summary>
    public IReadOnlyList<HistoryPoint> QuerySeries(string key, DateTime from, DateTime to, int maxPoints)
    {
        var points = new List<HistoryPoint>();
        lock (_lock)
        {
            using var query = _connection.CreateCommand();
            query.CommandText = "SELECT ts, value FROM history WHERE series = $series AND ts BETWEEN $from AND $to ORDER BY ts";
            query.Parameters.AddWithValue("$series", key);
            query.Parameters.AddWithValue("$from", from.Ticks);
            query.Parameters.AddWithValue("$to", to.Ticks);
            using var reader = query.ExecuteReader();
            while (reader.Read())
            {
                points.Add(new HistoryPoint(new DateTime(reader.GetInt64(0)), reader.IsDBNull(1) ? null : reader.GetDouble(1)));
            }
        }
        if (points.Count <= maxPoints) return points;
        return Enumerable.Range(0, maxPoints).Select(i => points[(int)((long)i * points.Count / maxPoints)]).ToList();
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _connection.Dispose();
        }
    }
}
