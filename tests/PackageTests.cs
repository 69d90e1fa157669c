/*
 * Tests the package format and its checks: verifying the signed header, unpacking the zip, and the
 * rules for versions and platforms. Package writes a package byte for byte in the layout
 * UpdatePackage reads, and InstallAndFeedTests uses it through a static import. Refusal writes a
 * good package, damages it with the given action and returns the message of the
 * BadPackageException that Verify then throws. Key is the key every test passes as trusted, and
 * OtherKey signs packages that must be refused.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace GameUpdates.Tests;

public sealed class PackageTests : IDisposable
{
	/// <summary>
	/// A new P-256 key pair each run, so its packages verify only where it is passed in as the
	/// public key.
	/// </summary>
	internal static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
	static readonly ECDsa OtherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

	/// <summary>
	/// Each test instance gets its own temporary directory, deleted again by Dispose.
	/// </summary>
	readonly string dir = Directory.CreateTempSubdirectory("gameupdates-").FullName;

	public void Dispose() => Directory.Delete(dir, true);

	// A package as the packaging tool writes it: the magic, the header and its signature each
	// behind a big-endian length, then the zip. A null platform leaves it out of the header; with
	// no entries named, the zip holds the platform's game program.
	internal static string Package(string path, string version = "1.0.2", string platform = "windows",
		ECDsa signer = null, params string[] entries)
	{
		// The zip is built in memory first, because its length and hash must go into the header
		// ahead of it.
		var zip = new MemoryStream();
		using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
			foreach (var name in entries.Length > 0 ? entries : [Platforms.GameExecutable("", platform ?? "windows")])
			{
				var entry = archive.CreateEntry(name);
				// The upper 16 bits of a zip entry's external attributes hold Unix mode bits, and
				// octal 777 gives everyone read, write and execute.
				entry.ExternalAttributes = Convert.ToInt32("777", 8) << 16;
				using var writer = new StreamWriter(entry.Open());
				// Each entry holds its own name, so a test can tell which file ended up where.
				writer.Write(name);
			}
		var zipBytes = zip.ToArray();
		// Convert.ToHexString gives upper-case hex of the zip's SHA-256.
		var fields = new Dictionary<string, object>
		{
			["Version"] = version, ["ZipBytes"] = zipBytes.Length, ["ZipSha256"] = Convert.ToHexString(SHA256.HashData(zipBytes)),
		};
		if (platform is not null) fields["Platform"] = platform;
		var header = JsonSerializer.SerializeToUtf8Bytes(fields);

		using var file = File.Create(path);
		file.Write("MMOPKG1\n"u8);
		// The header and then its signature, each behind a 4-byte big-endian length; a 120-byte
		// header is preceded by 00 00 00 78.
		foreach (var block in new[] { header, (signer ?? Key).SignData(header, HashAlgorithmName.SHA256) })
		{
			var size = new byte[4];
			BinaryPrimitives.WriteInt32BigEndian(size, block.Length);
			file.Write(size);
			file.Write(block);
		}
		// The zip has no length of its own and runs to the end of the file, so its size is checked
		// against ZipBytes.
		file.Write(zipBytes);
		return path;
	}

	string Refusal(Action<string> spoil, string version = "1.0.2", string platform = "windows", ECDsa signer = null)
	{
		var path = Package(Path.Combine(dir, "p.mmopkg"), version, platform, signer);
		spoil(path);
		return Assert.Throws<BadPackageException>(() => UpdatePackage.Verify(path, Key)).Message;
	}

	[Fact]
	public void VerifyGivesTheHeaderOfAGoodPackage()
	{
		var header = UpdatePackage.Verify(Package(Path.Combine(dir, "p.mmopkg")), Key);
		Assert.Equal(("1.0.2", "windows"), (header.Version, header.Platform));
	}

	[Fact]
	public void VerifyRefusesSpoiledPackages()
	{
		Action<string> none = _ => { };
		Assert.Equal("The update's files don't match its signature.", Refusal(path =>
		{
			var bytes = File.ReadAllBytes(path);
			// Flipping one bit inside the zip leaves the signed header intact, so the package
			// fails on the hash check instead.
			bytes[^30] ^= 1;
			File.WriteAllBytes(path, bytes);
		}));
		Assert.Contains("isn't signed by the game's developer", Refusal(none, signer: OtherKey));
		Assert.Equal("That isn't a game update.", Refusal(path =>
		{
			var bytes = File.ReadAllBytes(path);
			bytes[0] = (byte)'X';
			File.WriteAllBytes(path, bytes);
		}));
		// At 20 bytes only the 8-byte magic and a 4-byte length remain, with the header cut short.
		Assert.Equal("The update is incomplete.", Refusal(path => File.WriteAllBytes(path, File.ReadAllBytes(path)[..20])));
		// One byte past ZipBytes counts as extra data.
		Assert.Equal("The update is incomplete or has extra data.", Refusal(path => File.AppendAllText(path, "x")));
		// These headers are signed correctly, but a two-part version or a capitalised platform
		// still fails to parse.
		Assert.Equal("The update's details can't be read.", Refusal(none, version: "1.0"));
		Assert.Equal("The update's details can't be read.", Refusal(none, platform: "Windows"));
	}

	[Fact]
	public void AHeaderWithoutPlatformReadsAsWindows() =>
		Assert.Equal("windows", UpdatePackage.ReadHeader(Package(Path.Combine(dir, "p.mmopkg"), platform: null), Key).Platform);

	[Fact]
	public void WithoutAKeyOnlyTheReleaseKeyIsTrusted()
	{
		// Without a key argument, Verify uses only the release key, which never matches the test
		// Key.
		var error = Assert.Throws<BadPackageException>(() => UpdatePackage.Verify(Package(Path.Combine(dir, "p.mmopkg"))));
		Assert.Equal("The update isn't signed by the game's developer, so it wasn't used.", error.Message);
	}

	/// <summary>
	/// Reads Unix file modes, so it doesn't run on Windows.
	/// </summary>
	[Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
	public void InstallUnpacksIntoTheNewFolderWithItsPermissions()
	{
		var destination = Path.Combine(dir, "1.0.2");
		UpdatePackage.Install(Package(Path.Combine(dir, "p.mmopkg"), entries: ["bin/game", "readme.txt"]), destination, Key);
		Assert.Equal("readme.txt", File.ReadAllText(Path.Combine(destination, "readme.txt")));
		Assert.Equal((UnixFileMode)Convert.ToInt32("777", 8), File.GetUnixFileMode(Path.Combine(destination, "bin", "game")));

		// Installing into a folder that already exists throws.
		Assert.Throws<IOException>(() => UpdatePackage.Install(Path.Combine(dir, "p.mmopkg"), destination, Key));
	}

	[Fact]
	public void InstallRefusesAnEntryOutsideItsFolderAndLeavesNothing()
	{
		var destination = Path.Combine(dir, "1.0.2");
		var error = Assert.Throws<BadPackageException>(() =>
			UpdatePackage.Install(Package(Path.Combine(dir, "p.mmopkg"), entries: ["a.txt", "../x"]), destination, Key));
		Assert.Contains("outside its folder", error.Message);
		Assert.False(Directory.Exists(destination));
		// Even a.txt, which was good, is gone: neither the destination nor its .installing staging
		// folder remains.
		Assert.False(Directory.Exists(destination + ".installing"));
	}

	[Fact]
	public void VersionsArePlainAndSortByNumber()
	{
		Assert.True(GameVersions.TryParse("1.0.2", out var version));
		Assert.Equal(new Version(1, 0, 2), version);
		// Exactly three numeric parts are accepted, which also keeps a version from acting as a
		// path.
		foreach (var text in new[] { "1.0", "1.0.2.3", "1.0.x", "..\\1.0" })
			Assert.False(GameVersions.TryParse(text, out _), text);
		Assert.True(GameVersions.Compare("1.0.10", "1.0.2") > 0);
		// An empty string sorts below every valid version.
		Assert.True(GameVersions.Compare("", "0.0.0") < 0);
	}

	[Fact]
	public void PlatformsAreExactAndNameTheirProgram()
	{
		Assert.True(Platforms.IsKnown("macos"));
		Assert.False(Platforms.IsKnown("Windows"));
		// The program sits directly in the version folder on Windows and inside the app bundle on
		// macOS.
		Assert.Equal(Path.Combine("v", "Dradetix's Realm.exe"), Platforms.GameExecutable("v", "windows"));
		Assert.Equal(Path.Combine("v", "Dradetix's Realm.app", "Contents", "MacOS", "Dradetix's Realm"), Platforms.GameExecutable("v", "macos"));
	}
}
