// Stand-in for the statistics web site's upload API on 127.0.0.1: GET /api/ping, and POST
// /api/upload, which checks the X-Upload-Key header, imports each line whose Timestamp it has not
// seen, skips the others and answers with the counts.
using System.Net;
using System.Text;

namespace DSLStatsNg.Stubs;

public sealed class UploadSiteStub(int port, string key)
{
    private readonly HashSet<string> _timestamps = new();

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        await using var stop = cancellationToken.Register(listener.Stop);
        while (!cancellationToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            var (status, body) = await HandleAsync(context.Request);
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body), cancellationToken);
            context.Response.Close();
        }
    }

    private async Task<(int Status, string Body)> HandleAsync(HttpListenerRequest request)
    {
        switch (request.HttpMethod, request.Url!.AbsolutePath)
        {
            case ("GET", "/api/ping"):
                return (200, "{\"ok\":true}");
            case ("POST", "/api/upload") when request.Headers["X-Upload-Key"] != key:
                return (401, "Unknown upload key.");
            case ("POST", "/api/upload"):
                var text = await new StreamReader(request.InputStream).ReadToEndAsync();
                int imported = 0, skipped = 0;
                foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var timestamp = line.Split(';')[0];
                    if (timestamp.StartsWith("Timestamp=") && _timestamps.Add(timestamp))
                    {
                        imported++;
                        Console.WriteLine("imported " + line);
                    }
                    else
                    {
                        skipped++;
                    }
                }
                return (200, $"{{\"imported\":{imported},\"skipped\":{skipped}}}");
            default:
                return (404, "Not found.");
        }
    }
}
