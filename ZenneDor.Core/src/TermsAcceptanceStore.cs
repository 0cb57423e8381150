/*
 * Stores acceptance of the user terms as a JSON record. Acceptance is reported only while the
 * stored revision and document hash equal the ones this store was given.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenneDor.Core;

public sealed record TermsAcceptance(
	string Revision,
	string DocumentSha256,
	DateTimeOffset AcceptedAtUtc);

// Персистентная фиксация согласия: привязка к редакции и хеш документа, атомарная запись.
public sealed class TermsAcceptanceStore(string path, string revision, string documentSha256)
{
	public bool IsAccepted
	{
		get
		{
			if (!File.Exists(path))
				return false;
			try
			{
				var record = JsonSerializer.Deserialize<TermsAcceptance>(File.ReadAllText(path));
				return record is not null
					&& record.Revision == revision
					&& record.DocumentSha256 == documentSha256
					&& record.AcceptedAtUtc != default;
			}
			catch (JsonException)
			{
				// Malformed JSON counts as not accepted; other read errors propagate.
				return false;
			}
		}
	}

	public void Accept(DateTimeOffset now)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
		var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			File.WriteAllText(temp, JsonSerializer.Serialize(new TermsAcceptance(revision,
				documentSha256,
				now.ToUniversalTime())));
			// The record is written to a uniquely named sibling file first and then moved over the
			// target, so it is replaced in one step; the finally block deletes the leftover file
			// if the move failed.
			File.Move(temp, path, true);
		}
		finally
		{
			if (File.Exists(temp)) File.Delete(temp);
		}
	}
}
