/*
 * Fetches a version manifest from the server at ApiClient.BaseUrl, compares it with the running
 * assembly's version, downloads the installer to the temp folder and starts it. Callers use
 * CheckAsync first, then pass its Manifest to DownloadAsync, then hand the returned path to one of
 * the two launch methods. None of the steps throws to the caller: failures come back as
 * CheckFailed, a null path or false. Downloads use a separate HttpClient rather than ApiClient.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelreLor.Desktop.Services;

/// <summary>Checks the server for a newer installer build, downloads it and launches it.</summary>
public class UpdateService
{
    private readonly ApiClient _api;
    /// <summary>
    /// The 10-minute timeout replaces HttpClient's 100-second default, which a large installer
    /// download could exceed.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public UpdateService(ApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// If the assembly has no version, 0.0.0 is used, so any parsed server version above it counts
    /// as newer.
    /// </summary>
    public static Version CurrentVersion =>
        typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0);

    public async Task<UpdateCheckResult> CheckAsync()
    {
        var current = CurrentVersion;
        try
        {
            // Trimming the trailing slash avoids a double slash when the path is appended.
            var baseUrl = _api.BaseUrl?.TrimEnd('/');
            if (string.IsNullOrEmpty(baseUrl))
                return new UpdateCheckResult { Current = current, CheckFailed = true };

            using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/v1/app/version");
            // No-cache and no-store ask caches in between not to serve an old manifest.
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
                return new UpdateCheckResult { Current = current, CheckFailed = true };

            var manifest = await resp.Content.ReadFromJsonAsync<UpdateManifest>(Json);
            if (manifest is null || !Version.TryParse(Normalize(manifest.Version), out var latest))
                return new UpdateCheckResult { Current = current, CheckFailed = true };

            return new UpdateCheckResult
            {
                UpdateAvailable = latest > current && !string.IsNullOrWhiteSpace(manifest.Url),
                Manifest = manifest,
                Current = current
            };
        }
        catch
        {
            return new UpdateCheckResult { Current = current, CheckFailed = true };
        }
    }

    public async Task<string?> DownloadAsync(UpdateManifest manifest, IProgress<double>? progress = null)
    {
        if (string.IsNullOrWhiteSpace(manifest.Url)) return null;
        // The installer comes only over https, or from the server the app itself talks to.
        if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out var url)) return null;
        // SchemeAndServer covers scheme, host and port, so plain http to the same host on a
        // different port is refused.
        if (url.Scheme != Uri.UriSchemeHttps && !(Uri.TryCreate(_api.BaseUrl, UriKind.Absolute, out var server) &&
            Uri.Compare(url, server, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0))
            return null;
        try
        {
            // The name uses the manifest's version text as given, and File.Create truncates any
            // existing file, so downloading the same version again overwrites it.
            var dest = Path.Combine(Path.GetTempPath(), "SelreLorMailSetup-" + manifest.Version + ".exe");
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // to disk instead of buffered in memory.
            using var resp = await _http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            // Without a Content-Length the total is -1, and no progress is reported.
            var total = resp.Content.Headers.ContentLength ?? -1;
            await using var src = await resp.Content.ReadAsStreamAsync();
            await using var fs = File.Create(dest);
            var buffer = new byte[81920];
            long read = 0;
            int n;
            while ((n = await src.ReadAsync(buffer)) > 0)
            {
                await fs.WriteAsync(buffer.AsMemory(0, n));
                read += n;
                if (total > 0)
                    progress?.Report((double)read / total);
            }
            return dest;
        }
        catch
        {
            return null;
        }
    }

    public bool LaunchInstaller(string installerPath)
    {
        try
        {
            // UseShellExecute lets the shell start the installer file. The switches ask it for no
            // UI, no cancel, no message boxes and no restart.
            Process.Start(new ProcessStartInfo(installerPath)
            {
                UseShellExecute = true,
                Arguments = "/VERYSILENT /NOCANCEL /SUPPRESSMSGBOXES /NORESTART"
            });
            // True means only that the process started, not that the installation finished.
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool LaunchInstallerVisible(string installerPath)
    {
        try
        {
            // Unlike LaunchInstaller, these switches leave the installer's progress visible.
            Process.Start(new ProcessStartInfo(installerPath)
            {
                UseShellExecute = true,
                Arguments = "/SILENT /NORESTART"
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string Normalize(string? v)
    {
        // For example, " v2.1 " becomes "2.1", while null or blank input becomes "0.0.0", which
        // still parses.
        v = (v ?? "").Trim().TrimStart('v', 'V');
        return v.Length != 0 ? v : "0.0.0";
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when reading the
    /// manifest.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };
}

/// <summary>What the server's api/v1/app/version answers: the newest installer build.</summary>
public class UpdateManifest
{
    public string? Version { get; set; }
    public string? Url { get; set; }
    public string? Notes { get; set; }
    public bool Mandatory { get; set; }
}

public class UpdateCheckResult
{
    public bool UpdateAvailable { get; set; }
    public UpdateManifest? Manifest { get; set; }
    public Version Current { get; set; } = new(0, 0, 0);
    /// <summary>True when the server couldn't be asked or gave no usable answer.</summary>
    public bool CheckFailed { get; set; }
}
