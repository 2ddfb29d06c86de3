/*
 * Installs the program as a systemd service through ServiceManager and checks the unit file's
 * ExecStart line. It then checks that the service runs and samples on its own until the pending
 * file appears, removes the service and checks it is gone. The repository's stubs folder is put
 * first on PATH so that its systemctl is the one found. PATH is restored in finally, even when an
 * assert fails.
 */
using DSLStatsNg.Core.Hosting;

namespace DSLStatsNg.Tests;

public class ServiceTests
{
    [Fact]
    public async Task InstalledServiceSamplesUntilRemoved()
    {
        // stubs/systemctl stands in for systemd, which these machines do not run.
        var path = Environment.GetEnvironmentVariable("PATH");
        // The ':' separator makes this a Unix-style PATH.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Rig.RepositoryRoot, "stubs") + ":" + path);
        try
        {
            await using var rig = new Rig();
            var executable = Path.Combine(AppContext.BaseDirectory, "DSLStatsNg.Desktop");
            var install = await ServiceManager.InstallAsync("dslstats-ng-test", executable, rig.ConfigPath, "DSLStats NG test");
            Assert.True(install.Success, install.Output);
            Assert.Contains($"ExecStart=\"{executable}\" --service \"{rig.ConfigPath}\"",
                File.ReadAllText("/etc/systemd/system/dslstats-ng-test.service"));
            Assert.Equal(ServiceState.Running, await ServiceManager.GetStateAsync("dslstats-ng-test"));
            // The pending file appears once the service has taken a sample from the rig's router.
            await Rig.Until(() => File.Exists(rig.PendingPath));

            var remove = await ServiceManager.UninstallAsync("dslstats-ng-test");
            Assert.True(remove.Success, remove.Output);
            Assert.Equal(ServiceState.NotInstalled, await ServiceManager.GetStateAsync("dslstats-ng-test"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
