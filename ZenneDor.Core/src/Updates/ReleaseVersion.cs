/*
 * A release version as the update manifest and the app's own version carry it: two to four dotted
 * numbers with an optional "-beta.N"-style pre-release tail. Parse refuses anything else with
 * FormatException. A release sorts after its own pre-releases, and pre-release tails compare
 * part by part, numbers as numbers.
 */
using System.Text.RegularExpressions;

namespace ZenneDor.Core.Updates;

public sealed record ReleaseVersion(Version Number, string? Prerelease) : IComparable<ReleaseVersion>
{
	public static ReleaseVersion Parse(string text)
	{
		var match = Regex.Match(text ?? "", @"\A(\d{1,9}(?:\.\d{1,9}){1,3})(?:-([0-9A-Za-z]+(?:\.[0-9A-Za-z]+)*))?\z");
		if (!match.Success) throw new FormatException("Некорректный номер версии: " + text);
		return new(Version.Parse(match.Groups[1].Value), match.Groups[2].Success ? match.Groups[2].Value : null);
	}

	public int CompareTo(ReleaseVersion? other)
	{
		if (other is null) return 1;
		// Missing build and revision parts count as zero, so 2.1 equals 2.1.0.
		int number = Normalize(Number).CompareTo(Normalize(other.Number));
		if (number != 0 || Prerelease == other.Prerelease) return number;
		if (Prerelease is null) return 1;
		if (other.Prerelease is null) return -1;
		string[] left = Prerelease.Split('.'), right = other.Prerelease.Split('.');
		for (int i = 0; i < Math.Min(left.Length, right.Length); i++)
		{
			int part = long.TryParse(left[i], out var a) && long.TryParse(right[i], out var b) ? a.CompareTo(b) : string.CompareOrdinal(left[i], right[i]);
			if (part != 0) return part;
		}
		return left.Length.CompareTo(right.Length);
	}

	private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

	public override string ToString() => Prerelease is null ? Number.ToString() : Number + "-" + Prerelease;
}
