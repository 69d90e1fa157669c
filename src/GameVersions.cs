using System.Linq;

namespace GameUpdates;

public static class GameVersions
{
	// A plain version such as "1.0.2". The version in the install path
	// (and the client's "version" message) has to be text of this kind,
	// so that nothing can sneak in "..\".
	public static bool TryParse(string? text, out Version version)
	{
		version = new Version();
		if (text is null || text.Length > 20 || text.Count(c => c == '.') != 2 || !text.All(c => char.IsAsciiDigit(c) || c == '.'))
			return false;
		if (!Version.TryParse(text, out var parsed)) return false;
		version = parsed;
		return true;
	}

	// Compare two such texts; a blank or impossible one sorts earlier than any
	// real version.
	public static int Compare(string a, string b)
	{
		var okA = TryParse(a, out var va);
		var okB = TryParse(b, out var vb);
		// If only one parses, it sorts later; two unparsable texts compare equal.
		return (okA && okB) ? va.CompareTo(vb) : okA.CompareTo(okB);
	}
}
