using DSLStatsNg.Core.History;
using DSLStatsNg.Core.Stats;

namespace DSLStatsNg.Tests;

public class SamplingTests
{
    [Fact]
    public Task SampleNowFillsTheDashboardAndTheHistory() => Rig.OnUi(async () =>
    {
        await using var rig = new Rig();
        var viewModel = rig.CreateViewModel();
        await viewModel.SampleNowCommand.ExecuteAsync(null);
        // Uptime is shown in hours: 183845 s of link time / 3600 = 51.068, shown as "51.07".
        Assert.Equal(("Idle", "39999", "6799", "12.4", "14.5", "13.2", "71340", "51.07"), (viewModel.StatusText,
            viewModel.SpeedDown, viewModel.SpeedUp, viewModel.SnrmDown, viewModel.AttnDown, viewModel.PowerDown,
            viewModel.MaxAttainDown, viewModel.Uptime));
        Assert.Equal(("VDSL2 Annex B Profile 17a", "No Defect", "BDCM:0xa41b"),
            (viewModel.ModeAndProfile, viewModel.LineStatus, viewModel.DslamVendor));

        IReadOnlyList<HistoryPoint>? points = null;
        // RefreshGraphAsync is expected to raise GraphUpdated, and the handler keeps its points.
        viewModel.GraphUpdated += (_, graph) => points = graph;
        viewModel.SelectedMetric = viewModel.MetricOptions.Single(option => option.Key == "speed_down");
        viewModel.SelectedPeriod = "1h";
        await viewModel.RefreshGraphAsync();
        // Only one sample has been taken, so the hour holds exactly one point.
        Assert.Equal(39999, Assert.Single(points!).Value);

        // The stored config is changed rather than the form, since sampling uses the engine's
        // config.
        viewModel.EngineService.Store.Config.Router.Password = "wrong";
        await viewModel.SampleNowCommand.ExecuteAsync(null);
        Assert.Equal("Sample failed", viewModel.StatusText);
        Assert.EndsWith("Sample failed: Login failed: Login incorrect", viewModel.LogText);
        await viewModel.DisposeAsync();
    });

    [Fact]
    public Task StartSamplesUntilStopAndClearEmptiesTheLog() => Rig.OnUi(async () =>
    {
        await using var rig = new Rig();
        var viewModel = rig.CreateViewModel();
        viewModel.StartSamplingCommand.Execute(null);
        Assert.Contains("Sampling started (every 1 s).", viewModel.LogText);
        await Rig.Until(() => viewModel.LatestTimestamp != "No samples yet");
        // A sample taken while the loop runs leaves the status at "Running" rather than "Idle".
        await viewModel.SampleNowCommand.ExecuteAsync(null);
        Assert.Equal("Running", viewModel.StatusText);
        await viewModel.StopSamplingCommand.ExecuteAsync(null);
        Assert.Equal((false, "Stopped", false), (viewModel.IsRunning, viewModel.StatusText, viewModel.EngineService.IsRunning));
        Assert.EndsWith("Sampling stopped.", viewModel.LogText);

        viewModel.ClearLogCommand.Execute(null);
        Assert.Equal("", viewModel.LogText);

        // A loop that cannot write its pending file ends with that fault; disposing still closes
        // the history.
        File.Delete(rig.PendingPath);
        // File.Delete does nothing if the file is absent. A directory at the pending file's path
        // makes the loop's write fail, so the loop ends by itself.
        Directory.CreateDirectory(rig.PendingPath);
        viewModel.StartSamplingCommand.Execute(null);
        await Rig.Until(() => !viewModel.EngineService.IsRunning);
        // DisposeAsync is expected to rethrow the loop's exception, and the history query then
        // fails because the history was closed anyway.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => viewModel.DisposeAsync().AsTask());
        Assert.Throws<InvalidOperationException>(() =>
            viewModel.EngineService.History.QuerySeries("snrm_down", DateTime.Now.AddHours(-1), DateTime.Now, 10));
    });

    [Fact]
    public Task CountsArePerSampleAndAFallingUptimeIsAResync() => Rig.OnUi(async () =>
    {
        await using var rig = new Rig();
        var viewModel = rig.CreateViewModel();
        await viewModel.SampleNowCommand.ExecuteAsync(null);
        // The first sample has no previous sample, so there is no per-sample count yet.
        Assert.Equal("", viewModel.EngineService.LatestSample!.Get(FieldNames.XdslDnCrcErrors));

        // CRC and ES go up, FEC was reset with the line, and the line came up a minute ago.
        rig.EditRouter("stats.txt", "CRC:\t\t58", "CRC:\t\t70");
        rig.EditRouter("stats.txt", "FEC:\t\t102735", "FEC:\t\t100");
        rig.EditRouter("stats.txt", "ES:\t\t41", "ES:\t\t45");
        rig.EditRouter("stats.txt", "Since Link time = 2 days 3 hours 4 min 5 sec", "Since Link time = 1 min 0 sec");
        await viewModel.SampleNowCommand.ExecuteAsync(null);
        var sample = viewModel.EngineService.LatestSample!;
        // CRC rose 58 to 70, giving 12. FEC fell from 102735 to 100 and is taken as counted from
        // the reset, giving 100. The ES total is the router's own figure.
        Assert.Equal(("12", "100", "45"), (sample.Get(FieldNames.XdslDnCrcErrors), sample.Get(FieldNames.XdslDnFecErrors),
            sample.Get(FieldNames.XdslDnEsTotal)));
        // ES delta is 45 - 41 = 4. Uptime is 60 s / 3600 = 0.0167, shown as "0.02". The uptime
        // falling from 51.07 hours is what makes this a resync.
        Assert.Equal(("4", "0.02"), (viewModel.EsDeltaDown, viewModel.Uptime));
        Assert.EndsWith("Resync detected.", viewModel.LogText);
        await viewModel.DisposeAsync();
    });

    [Fact]
    public void HistoryGivesThePeriodAskedForThinned()
    {
        var folder = Directory.CreateTempSubdirectory("dslstats-").FullName;
        using var history = new HistoryStore(Path.Combine(folder, "data", "history.db"));
        var now = DateTime.Now;
        // Ten samples an hour apart, each with its age in hours as the downstream SNR margin,
        // which the query key snrm_down reads.
        for (var hour = 0; hour < 10; hour++)
        {
            history.Add(new StatsSample(now.AddHours(-hour),
                new Dictionary<string, string> { [FieldNames.XtseCurDnr] = hour.ToString() }));
        }

        // Going back 5.5 hours takes in the samples 0 to 5 hours old, oldest first.
        var lastSixHours = history.QuerySeries("snrm_down", now.AddHours(-5.5), now, 100);
        Assert.Equal(new double?[] { 5, 4, 3, 2, 1, 0 }, lastSixHours.Select(point => point.Value));
        // Ten samples thinned to at most three give every third one from the oldest: 9, 6 and 3.
        Assert.Equal(new double?[] { 9, 6, 3 }, history.QuerySeries("snrm_down", now.AddDays(-1), now, 3).Select(point => point.Value));
        // No sample has an upstream margin, so the points exist but carry null values.
        Assert.All(history.QuerySeries("snrm_up", now.AddDays(-1), now, 100), point => Assert.Null(point.Value));
        Assert.Empty(history.QuerySeries("no_such_key", now.AddDays(-1), now, 100));
    }
}
