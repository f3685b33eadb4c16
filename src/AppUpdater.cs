/*
 * Asks the account service whether a newer build of the app exists and downloads it. CheckAsync
 * sends the running version and UI language to app/update: 204 means the app is current, 200
 * carries the release, and a release that is not newer than the running one also counts as none.
 * DownloadAsync streams the release into a new folder of its own under UpdateRoot, reporting
 * progress as a fraction, and checks its SHA-256 against the release; on any failure or
 * cancellation the folder is deleted again.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace Jalvavel.Subtitle;

public sealed record AppRelease(Version Version, string Notes, string Url, string Sha256);
public sealed record DownloadedUpdate(string Path, AppRelease Release);

public sealed class AppUpdater
{
    /// <summary>
    /// The client has no timeout of its own, since a download may take long; the check is limited
    /// as a whole and the download per read, so only a stalled transfer fails.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

    public static string DisplayVersion { get; } = typeof(AppUpdater).Assembly.GetName().Version!.ToString(3);
    public static string UpdateRoot { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalvavel.Subtitle", "updates");

    private sealed record ReleaseBody(string? Version, string? Notes, string? Url, string? Sha256);

    /// <summary>
    /// Read on every call rather than cached, and given a trailing slash, so relative paths are
    /// appended to the service address as AccountClient does.
    /// </summary>
    private static Uri ServiceUri => new(AccountClient.BaseUrl.TrimEnd('/') + "/");

    public async Task<AppRelease?> CheckAsync(string language, CancellationToken cancellationToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(CheckTimeout);
        var uri = new Uri(ServiceUri, $"app/update?version={Uri.EscapeDataString(DisplayVersion)}&language={Uri.EscapeDataString(language)}");
        using var response = await Http.GetAsync(uri, timeout.Token);
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<ReleaseBody>(AccountClient.Json, timeout.Token);
        // UpdateInstaller passes the hash to the helper, which accepts only 64 characters.
        if (body is not { Url.Length: > 0, Sha256.Length: 64 } || !body.Sha256.All(Uri.IsHexDigit)
            || !Version.TryParse(body.Version, out var parsed))
            throw new InvalidDataException();
        // Reduced to three parts, which is all the installer compares and the window shows; a
        // two-part version such as "1.0" becomes 1.0.0.
        var version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
        if (version <= Version.Parse(DisplayVersion)) return null;
        return new AppRelease(version, body.Notes ?? "", body.Url, body.Sha256);
    }

    public async Task<DownloadedUpdate> DownloadAsync(AppRelease release, IProgress<double> progress, CancellationToken cancellationToken)
    {
        string folder = Path.Combine(UpdateRoot, Guid.NewGuid().ToString("N"));
        string path = Path.Combine(folder, "Jalvavel.Subtitle.exe");
        Directory.CreateDirectory(folder);
        try
        {
            // The timer is restarted before every read, so it limits a stall, not the whole download.
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            stall.CancelAfter(StallTimeout);
            using var response = await Http.GetAsync(new Uri(ServiceUri, release.Url), HttpCompletionOption.ResponseHeadersRead, stall.Token);
            response.EnsureSuccessStatusCode();
            long? length = response.Content.Headers.ContentLength;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(stall.Token))
            await using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                long received = 0;
                progress.Report(0);
                while (true)
                {
                    stall.CancelAfter(StallTimeout);
                    int read = await source.ReadAsync(buffer, stall.Token);
                    if (read == 0) break;
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), stall.Token);
                    received += read;
                    if (length > 0) progress.Report(Math.Min(1, (double)received / length.Value));
                }
            }
            if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException();
            progress.Report(1);
            return new DownloadedUpdate(path, release);
        }
        catch
        {
            // The streams are closed by now, so the folder and its partial file can go.
            try { Directory.Delete(folder, recursive: true); } catch { }
            throw;
        }
    }
}
