namespace GameUpdates;

/// <summary>
/// GameExecutable gives the Windows path for anything other than "macos".
/// </summary>
public static class Platforms
{
	// The desktops the game is built for: the Windows or macOS build.
	public static readonly string[] All = ["windows", "macos"];

	/// <summary>
	/// The match is exact and case-sensitive, so "Windows" is not known.
	/// </summary>
	public static bool IsKnown(string platform) => platform is not null && All.Contains(platform);

	// The main executable path for a platform inside a version folder.
	public static string GameExecutable(string versionFolder, string platform) => platform switch
	{
		"macos" => Path.Combine(versionFolder, "Dradetix's Realm.app", "Contents", "MacOS", "Dradetix's Realm"),
		_ => Path.Combine(versionFolder, "Dradetix's Realm.exe"),
	};
}
