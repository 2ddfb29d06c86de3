using DSLStatsNg.Core.Config;
using DSLStatsNg.Core.Routers;

namespace DSLStatsNg.Tests;

public class ConnectionTests
{
    [Fact]
    public Task ChosenProfileAndSavedFormsSurviveARestart() => Rig.OnUi(async () =>
    {
        await using var rig = new Rig();
        // Copying the HG612 profile into the rig's routers folder before the view model is built
        // gives the profile list a second entry next to the auto-detect one.
        Directory.CreateDirectory(Path.Combine(rig.Folder, "routers"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "routers", "huawei-hg612.json"),
            Path.Combine(rig.Folder, "routers", "huawei-hg612.json"));
        var viewModel = rig.CreateViewModel();
        Assert.Equal("Auto-detect / other (Broadcom CLI)", viewModel.ProfileNames[0]);

        // Picking the profile is expected to fill the whole form from that profile's defaults.
        viewModel.SelectedProfileName = "Huawei HG612 (unlocked)";
        Assert.Equal(("192.168.1.1", "admin", "admin", "sh", "xdslcmd"),
            (viewModel.Host, viewModel.Username, viewModel.Password, viewModel.ShellCommand, viewModel.XdslCommand));
        viewModel.Host = "router.lan";
        viewModel.SaveConnectionCommand.Execute(null);
        viewModel.UploadEnabled = false;
        viewModel.UploadUrl = "http://stats.lan";
        // A key of only a space checks that whitespace is saved as no key at all (null below).
        viewModel.UploadKey = " ";
        viewModel.SaveUploadCommand.Execute(null);
        await viewModel.DisposeAsync();

        // The saved file is read through ConfigStore rather than the view model, so this checks
        // what is on disk. Profile is the profile's Id, Model comes from the profile, and Host is
        // the edited value rather than the profile default.
        var saved = ConfigStore.Load(rig.ConfigPath).Config;
        Assert.Equal(("huawei-hg612", "HG612", "router.lan", "sh"),
            (saved.Router.Profile, saved.Router.Model, saved.Router.Host, saved.Router.ShellCommand));
        Assert.Equal((false, "http://stats.lan", null), (saved.Upload.Enabled, saved.Upload.Url, saved.Upload.UploadKey));
        // A second view model reading the same config file plays the restart.
        var restarted = rig.CreateViewModel();
        Assert.Equal(("Huawei HG612 (unlocked)", "router.lan", false),
            (restarted.SelectedProfileName, restarted.Host, restarted.UploadEnabled));
        await restarted.DisposeAsync();
    });

    [Fact]
    public void MissingFilesGiveTheDefaults()
    {
        // A random temp path that is never created, so neither config.json nor a routers folder
        // exists.
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        var config = ConfigStore.Load(Path.Combine(missing, "config.json")).Config;
        Assert.Equal(("auto", "192.168.1.1", 23, 60, true), (config.Router.Profile, config.Router.Host,
            config.Router.Port, config.Sampling.IntervalSeconds, config.Upload.Enabled));
        // Load finds no folder and returns an empty list instead of throwing.
        Assert.Empty(RouterProfileStore.Load(missing).Routers);
    }

    [Fact]
    public Task TestConnectionShowsTheLine() => Rig.OnUi(async () =>
    {
        await using var rig = new Rig();
        var viewModel = rig.CreateViewModel();
        // The test uses the form as it stands, not the saved config.
        viewModel.XdslCommand = "";
        await viewModel.TestConnectionCommand.ExecuteAsync(null);
        Assert.Equal("Connected: Showtime VDSL2 Annex B\nSpeed: 39999 / 6799 kbps down/up\n" +
                     "SNR: 12.4 / 9.1 dB\nAttenuation: 14.5 / 0 dB", viewModel.ConnectionTestResult);

        viewModel.Password = "wrong";
        await viewModel.TestConnectionCommand.ExecuteAsync(null);
        Assert.Equal("Failed: Login failed: Login incorrect", viewModel.ConnectionTestResult);
        await viewModel.DisposeAsync();
    });

    [Fact]
    public async Task FailedPollsSayWhy()
    {
        await using var rig = new Rig();
        var poller = new RouterPoller(null);
        // The last argument true also asks for the stats, as the final test shows.
        async Task<string?> Error(RouterConfig config) =>
            (await poller.PollAsync(config, null, null, CancellationToken.None, true)).Error;

        Assert.StartsWith("Could not connect to 127.0.0.1:",
            await Error(new RouterConfig { Host = "127.0.0.1", Port = Rig.FreePort() }));
        Assert.Equal("The router does not know the DSL command (xdsl): sh: xdsl: not found",
            await Error(Config(rig, "xdsl")));
    }

    [Fact]
    public async Task AutoDetectionFindsAdslctl()
    {
        await using var rig = new Rig("adslctl");
        var result = await new RouterPoller(null).PollAsync(Config(rig, null), null, null, CancellationToken.None, false);
        Assert.Equal("Showtime", result.Data?.Status);
    }

    [Fact]
    public async Task OnlyStatsBringCountersUptimeVendorAndFirmware()
    {
        await using var rig = new Rig();
        var poller = new RouterPoller(null);
        // The same config is polled twice, first without and then with the stats.
        var show = (await poller.PollAsync(Config(rig, null), null, null, CancellationToken.None, false)).Data!;
        var stats = (await poller.PollAsync(Config(rig, null), null, null, CancellationToken.None, true)).Data!;

        Assert.Equal((null, null, null), (show.Crc, show.UptimeSeconds, show.DslamVendor));
        Assert.Equal((102735d, 58d, 3d, 41d, 2d, 96d), (stats.Fec, stats.Crc, stats.Hec, stats.Es, stats.Ses, stats.Uas));
        // The stats file's "2 days 3 hours 4 min 5 sec" is expected as 172800 + 10800 + 240 + 5 =
        // 183845 seconds.
        Assert.Equal((2 * 86400 + 3 * 3600 + 4 * 60 + 5d, "BDCM:0xa41b", "B2pvfbH046k.d24m"),
            (stats.UptimeSeconds, stats.DslamVendor, stats.Firmware));
        Assert.Equal((71340d, 7456d, 13.2, 6.1), (stats.MaxAttainDownKbps, stats.MaxAttainUpKbps, stats.PowerDown, stats.PowerUp));
    }

    private static RouterConfig Config(Rig rig, string? prefix) => new()
    {
        Host = "127.0.0.1", Port = rig.Router.Port, Username = "admin", Password = "secret", CommandPrefix = prefix
    };
}
