/*
 * Sends sample lines to the statistics site and checks whether the site answers. One HttpClient,
 * with a 30-second timeout and the client name as User-Agent, serves both calls. Endpoint builds
 * each URL from the configured base. UploadAsync turns every failure into a failed UploadResult
 * through Fail, which also logs it: a non-success status, a network error, or a reply without the
 * imported and skipped numbers. Cancellation is the only case that still surfaces as an exception.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using DSLStatsNg.Core.Config;
using Microsoft.Extensions.Logging;

namespace DSLStatsNg.Core.Upload;

/// <summary>
/// Imported and Skipped are the site's own counts; on failure both are zero and Error holds the
/// reason, while on success Error is null.
/// </summary>
public sealed record UploadResult(bool Success, int Imported, int Skipped, string? Error);

/// <summary>
/// Talks to the statistics site: GET api/ping, and POST api/upload with the member's upload key
/// and the sample lines as plain text, one a line.
/// </summary>
public sealed class StatsUploader
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly ILogger<StatsUploader> _logger;

    public StatsUploader(string clientName, ILogger<StatsUploader> logger)
    {
        _logger = logger;
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", clientName);
    }

    public async Task<bool> PingAsync(UploadConfig config, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.GetAsync(Endpoint(config, "ping"), cancellationToken);
            return response.IsSuccessStatusCode;
        }
        // An unreachable site, a timeout or a malformed URL all read as "not reachable".
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning("Ping of {Url} failed: {Error}", config.Url, ex.Message);
            return false;
        }
    }

    public async Task<UploadResult> UploadAsync(UploadConfig config, IReadOnlyList<string> lines,
        CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint(config, "upload"))
            {
                Content = new StringContent(string.Join("\n", lines), Encoding.UTF8, "text/plain")
            };
            // The key travels in a header, so the body carries nothing but the newline-joined
            // sample lines.
            request.Headers.Add("X-Upload-Key", config.UploadKey);
            using var response = await _http.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // For example, a 403 answer whose body is "bad key" followed by a newline becomes
                // "403 Forbidden: bad key".
                var body = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
                return Fail($"{(int)response.StatusCode} {response.ReasonPhrase}: {body}");
            }
            // GetProperty throws if "imported" or "skipped" is absent, and GetInt32 throws if a
            // value is not an integer; the catch below turns either into a failed result.
            var answer = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
            var result = new UploadResult(true, answer.GetProperty("imported").GetInt32(),
                answer.GetProperty("skipped").GetInt32(), null);
            _logger.LogInformation("Uploaded {Count} line(s): {Imported} imported, {Skipped} skipped.",
                lines.Count, result.Imported, result.Skipped);
            return result;
        }
        // A failed upload keeps its lines pending, so every error becomes a result, never a throw.
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return Fail(ex.Message);
        }
    }

    private UploadResult Fail(string error)
    {
        _logger.LogWarning("Upload failed: {Error}", error);
        return new UploadResult(false, 0, 0, error);
    }

    /// <summary>
    /// Trailing slashes are trimmed so that a base URL written with or without a final "/" gets
    /// exactly one separator before "api/".
    /// </summary>
    private static string Endpoint(UploadConfig config, string name) => config.Url.TrimEnd('/') + "/api/" + name;
}
