/*
 * Pairs a display label with a key; converting to text yields only the label.
 */
namespace DSLStatsNg.Desktop.ViewModels;

public sealed record MetricOption(string Label, string Key)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print both properties.
    /// </summary>
    public override string ToString() => Label;
}
