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
    /// The timeout ends at the response headers, so it limits the check but not a long download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static string DisplayVersion { get; } = typeof(AppUpdater).Assembly.GetName().Version!.ToString(3);
    public static string UpdateRoot { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalvavel.Subtitle", "updates");

    private sealed record ReleaseBody(string Version, string? Notes, string Url, string Sha256);

    public async Task<AppRelease?> CheckAsync(string language, CancellationToken cancellationToken)
    {
        var uri = new Uri(new Uri(AccountClient.BaseUrl), $"app/update?version={Uri.EscapeDataString(DisplayVersion)}&language={Uri.EscapeDataString(language)}");
        using var response = await Http.GetAsync(uri, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<ReleaseBody>(AccountClient.Json, cancellationToken)
            ?? throw new InvalidDataException();
        // Compared on three parts, as the installer compares them, so "0.1.2.0" is not newer than
        // "0.1.2".
        var parsed = Version.Parse(body.Version);
        var version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
        return version > Version.Parse(DisplayVersion) ? new AppRelease(version, body.Notes ?? "", body.Url, body.Sha256) : null;
    }

    public async Task<DownloadedUpdate> DownloadAsync(AppRelease release, IProgress<double> progress, CancellationToken cancellationToken)
    {
        string folder = Path.Combine(UpdateRoot, Guid.NewGuid().ToString("N"));
        string path = Path.Combine(folder, "Jalvavel.Subtitle.exe");
        Directory.CreateDirectory(folder);
        try
        {
            using var response = await Http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            long? length = response.Content.Headers.ContentLength;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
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
