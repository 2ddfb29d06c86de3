namespace DSLStatsNg.Tests;

public class UploadTests
{
    [Fact]
    public Task TestUploadSendsWhatIsPending() => Rig.OnUi(async () =>
    {
        await using var rig = new Rig(upload: true);
        var viewModel = rig.CreateViewModel();
        await viewModel.SampleNowCommand.ExecuteAsync(null);
        await viewModel.TestUploadCommand.ExecuteAsync(null);
        Assert.Equal("Upload accepted: 1 imported, 0 skipped.", viewModel.UploadStatus);
        await viewModel.UploadNowCommand.ExecuteAsync(null);
        // The accepted line has left the pending file, so a second upload has nothing to send.
        Assert.Equal("Nothing to upload.", viewModel.UploadStatus);
        await viewModel.DisposeAsync();
    });

    [Fact]
    public Task RefusedUploadsKeepTheLinesPending() => Rig.OnUi(async () =>
    {
        await using var rig = new Rig(upload: true);
        var viewModel = rig.CreateViewModel();
        await viewModel.SampleNowCommand.ExecuteAsync(null);
        var pending = File.ReadAllText(rig.PendingPath);
        Assert.StartsWith("Timestamp=", pending);

        // A blank key is refused before any request is made.
        viewModel.UploadKey = " ";
        await viewModel.TestUploadCommand.ExecuteAsync(null);
        Assert.Equal("Enter your upload key first (from the site's Upload setup page).", viewModel.UploadStatus);
        viewModel.UploadKey = "wrong";
        await viewModel.TestUploadCommand.ExecuteAsync(null);
        Assert.Equal("Upload failed: 401 Unauthorized: Unknown upload key.", viewModel.UploadStatus);
        // A port that was just released, so the connection is refused.
        viewModel.UploadUrl = $"http://127.0.0.1:{Rig.FreePort()}";
        await viewModel.TestUploadCommand.ExecuteAsync(null);
        Assert.Equal("Could not reach the site's API.", viewModel.UploadStatus);
        Assert.Equal(pending, File.ReadAllText(rig.PendingPath));
        await viewModel.DisposeAsync();
    });

    [Fact]
    public Task RunningSamplerUploadsByItself() => Rig.OnUi(async () =>
    {
        await using var rig = new Rig(upload: true);
        var viewModel = rig.CreateViewModel();
        viewModel.StartSamplingCommand.Execute(null);
        await Rig.Until(() => viewModel.UploadStatus.StartsWith("Uploaded 1 line(s) at "));
        await viewModel.StopSamplingCommand.ExecuteAsync(null);
        Assert.Contains("Uploaded 1 line(s) at ", viewModel.LogText);
        // After a successful upload the pending file is removed, not left empty.
        Assert.False(File.Exists(rig.PendingPath));
        await viewModel.DisposeAsync();
    });
}
