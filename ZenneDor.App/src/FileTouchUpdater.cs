/*
 * Checks the beta update channel and fetches the installer it names. CheckAsync reads the
 * description at BetaUpdateManifest.ManifestUrl, which Parse validates, and returns it only when
 * its version is newer than the running one. DownloadAsync writes the installer under a temporary
 * name in the given folder, never past the size the description gives, and moves it into place
 * when complete. VerifyAsync checks the size and SHA-256 and deletes a file that does not match.
 * The HttpClient is the caller's, with its redirect and timeout settings.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ZenneDor.Core.Updates;

namespace ZenneDor.App;

internal sealed class FileTouchUpdater(HttpClient http)
{
    /// <summary>
    /// Null when the channel offers this version or an older one. A description that fails
    /// Parse throws InvalidDataException.
    /// </summary>
    public async Task<BetaUpdateManifest?> CheckAsync(string currentVersion, CancellationToken ct)
    {
        using var response = await http.GetAsync(BetaUpdateManifest.ManifestUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // Parse refuses more than 64 KB anyway; a larger declared body is not read at all.
        if (response.Content.Headers.ContentLength > 65536) throw new InvalidDataException("Описание обновления слишком большое.");
        var manifest = BetaUpdateManifest.Parse(await response.Content.ReadAsStringAsync(ct));
        return ReleaseVersion.Parse(manifest.Version).CompareTo(ReleaseVersion.Parse(currentVersion)) > 0 ? manifest : null;
    }

    /// <summary>
    /// Progress goes from 0 to 100. The file is named after the installer in the manifest URL; a
    /// failed or cancelled download leaves no partial file behind.
    /// </summary>
    public async Task<string> DownloadAsync(BetaUpdateManifest manifest, string version, string directory,
        IProgress<double>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(directory);
        var installer = Path.Combine(directory, Path.GetFileName(manifest.Url.AbsolutePath));
        var partial = installer + ".part";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, manifest.Url);
            request.Headers.UserAgent.ParseAdd("FileTouch/" + version);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength is { } declared && declared != manifest.Size)
                throw new InvalidDataException("Размер установщика не совпадает с описанием обновления.");
            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var target = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    // The server may not send more than the manifest promised.
                    total += read;
                    if (total > manifest.Size) throw new InvalidDataException("Установщик больше, чем указано в описании обновления.");
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    progress?.Report(100.0 * total / manifest.Size);
                }
            }
            File.Move(partial, installer, true);
            return installer;
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    /// <summary>
    /// DownloadAsync followed by VerifyAsync; progress here goes from 0 to 1.
    /// </summary>
    public async Task<string> DownloadVerifiedAsync(BetaUpdateManifest manifest, IProgress<double>? progress,
        string directory, CancellationToken ct)
    {
        var installer = await DownloadAsync(manifest, App.DisplayVersion, directory,
            progress is null ? null : new Progress<double>(value => progress.Report(value / 100)), ct);
        await VerifyAsync(installer, manifest, ct);
        return installer;
    }

    /// <summary>
    /// Throws InvalidDataException, after deleting the file, when its size or SHA-256 differs from
    /// the manifest.
    /// </summary>
    public static async Task VerifyAsync(string installer, BetaUpdateManifest manifest, CancellationToken ct)
    {
        bool matches;
        await using (var stream = new FileStream(installer, FileMode.Open, FileAccess.Read, FileShare.Read))
            matches = stream.Length == manifest.Size
                && Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase);
        if (matches) return;
        File.Delete(installer);
        throw new InvalidDataException("Установщик не совпадает с описанием обновления.");
    }
}
