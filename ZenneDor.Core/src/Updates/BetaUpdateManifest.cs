/*
 * Turns the downloaded beta update description into a BetaUpdateManifest. It is refused unless it
 * names this product and channel, has unique top-level keys and passes Validate.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenneDor.Core.Updates;

public sealed record BetaUpdateManifest(string Version, Uri Url, string Sha256, long Size, string ReleaseNotes)
{
	public const string ManifestUrl = "https://updates.example/filemanager/beta.json";

	public static BetaUpdateManifest Parse(string json)
	{
		if (json.Length > 65536) throw new InvalidDataException("Описание обновления слишком большое.");
		try
		{
			using var document = JsonDocument.Parse(json);
			var root = document.RootElement;
			if (root.EnumerateObject().GroupBy(p => p.Name, StringComparer.Ordinal).Any(g => g.Count() != 1) ||
				root.GetProperty("productId").GetString() != "filemanager" || root.GetProperty("channel").GetString() != "beta")
				throw new InvalidDataException("Обновление выпущено не для FileTouch beta.");
			var manifest = new BetaUpdateManifest(root.GetProperty("version").GetString() ?? throw new InvalidDataException(), new Uri(root.GetProperty("url").GetString() ?? throw new InvalidDataException()),
				root.GetProperty("sha256").GetString() ?? throw new InvalidDataException(), root.GetProperty("size").GetInt64(),
				root.TryGetProperty("releaseNotes", out var notes) ? notes.GetString() ?? "" : "");
			manifest.Validate();
			return manifest;
		}
		catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException or FormatException)
		{
			throw new InvalidDataException("Не удалось проверить описание обновления.");
		}
	}

	public void Validate()
	{
		ReleaseVersion.Parse(Version);
		// The installer URL must equal the fixed download path built from Version. The hash must
		// be exactly 64 hex digits, and Size must lie between 1 byte and 4 GiB.
		if (Url.OriginalString != "https://updates.example/filemanager/" + Version + "/FileTouch-Setup.exe" ||
			!Regex.IsMatch(Sha256, @"\A[0-9a-fA-F]{64}\z") || Size <= 0 || Size > 4L * 1024 * 1024 * 1024 || ReleaseNotes.Length > 32000)
			throw new InvalidDataException("Некорректные параметры установщика FileTouch.");
	}
}
