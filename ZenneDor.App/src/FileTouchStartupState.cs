/*
 * What the process knows before any window opens: whether it runs as a local legal review (the
 * --legal-review switch), where its data lives, and which terms text must be accepted. A review
 * keeps its data, database and sample folder apart from the user's own, and its network requests
 * are refused by OfflineHandler.
 */
using System.Net.Http;
using System.Security.Cryptography;
using ZenneDor.Core;

namespace ZenneDor.App;

internal static class FileTouchStartupState
{
    /// <summary>Changing the revision asks every user to accept the terms again.</summary>
    private const string TermsRevision = "1";

    public static bool IsReview { get; } = Environment.GetCommandLineArgs().Skip(1)
        .Contains("--legal-review", StringComparer.OrdinalIgnoreCase);

    /// <summary>The same folder as the default database; a review uses a subfolder of it.</summary>
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenneDor",
        IsReview ? "LegalReview" : "");

    public static string TermsPath { get; } =
        Path.Combine(AppContext.BaseDirectory, "Assets", "Legal", "filetouch-terms.md");

    /// <summary>The folder a review opens on instead of the user's pictures.</summary>
    public static string ReviewFilesDirectory => Path.Combine(DataDirectory, "Files");

    /// <summary>
    /// Acceptance is bound to the revision and to the SHA-256 of the shipped text, so an edited
    /// text is asked for again.
    /// </summary>
    public static TermsAcceptanceStore TermsStore() => new(
        Path.Combine(DataDirectory, "terms-acceptance.json"), TermsRevision,
        Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(TermsPath))).ToLowerInvariant());

    /// <summary>Refuses every request, as a network that cannot be reached.</summary>
    internal sealed class OfflineHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromException<HttpResponseMessage>(
                new HttpRequestException("Локальный просмотр: сетевые запросы отключены."));
    }
}
