using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GameUpdates;

/// <summary>Where one player's game and launcher live.</summary>
public sealed class InstallFolder
{
	public InstallFolder(string root, string dropFolder = null)
	{
		Root = Path.GetFullPath(root);
		// Without a drop folder, updates are dropped into the root.
		DropFolder = Path.GetFullPath(dropFolder ?? root);
		Platform = "windows";
	}

	/// <summary>The launcher's own folder.</summary>
	public string Root { get; }

	/// <summary>Where updates are dropped by hand.</summary>
	public string DropFolder { get; }

	/// <summary>The platform this machine plays.</summary>
	public string Platform { get; }

	/// <summary>The folder with one folder of game files per installed
	/// version.</summary>
	public string VersionsFolder => Path.Combine(Root, "versions");

	/// <summary>The folder of downloaded updates waiting to be installed.</summary>
	public string PackagesFolder => Path.Combine(Root, "packages");

	/// <summary>The file naming the launcher folder that last started this
	/// install.</summary>
	public string LauncherRecord => Path.Combine(Root, "launcher.txt");

	/// <summary>The log the launcher writes.</summary>
	public string LogPath => Path.Combine(Root, "launcher.log");

	/// <summary>The install whose root is the launcher's folder.</summary>
	public static InstallFolder ForLauncher(string launcherFolder) => new(launcherFolder);

	public string VersionFolder(string version) => Path.Combine(VersionsFolder, version);

	public string GameExecutable(string version) =>
		Platforms.GameExecutable(VersionFolder(version), Platform);

	/// <summary>Where the launcher finds an update package of this version: under
	/// the platform's name, so packages for different platforms can share one
	/// install folder.</summary>
	public string PackagePath(string version, string platform = null) =>
		Path.Combine(PackagesFolder, $"{version}-{platform ?? Platform}.mmopkg");

	/// <summary>The versions installed, newest first. A version is installed
	/// when its folder has a game program in it.</summary>
	public IReadOnlyList<string> InstalledVersions() =>
		Directory.Exists(VersionsFolder)
			? Directory.GetDirectories(VersionsFolder).Select(Path.GetFileName).OfType<string>()
				.Where(v => GameVersions.TryParse(v, out _) && File.Exists(GameExecutable(v)))
				.OrderByDescending(v => v, Comparer<string>.Create(GameVersions.Compare)).ToList()
			: Array.Empty<string>();

	/// <summary>The newest installed version, if any.</summary>
	public string Newest => InstalledVersions().FirstOrDefault();

	/// <summary>Record which launcher folder last ran this install.</summary>
	public string Launcher
	{
		set
		{
			Directory.CreateDirectory(Root);
			// A null value is recorded as an empty file.
			File.WriteAllText(LauncherRecord, value ?? "");
		}
	}

	/// <summary>Install every update package dropped into the install folder or
	/// into the folder of packages. Packages for another platform are removed,
	/// and only the two newest packages for this platform are kept. Returns what
	/// it did.</summary>
	public List<string> InstallPackages(ECDsa publicKey = null)
	{
		var log = new List<string>();
		Directory.CreateDirectory(VersionsFolder);
		Directory.CreateDirectory(PackagesFolder);

		// Gather everything that has been dropped in first.
		foreach (var dropped in new[] { DropFolder, Root }.Distinct())
		foreach (var path in Directory.GetFiles(dropped, "*.mmopkg"))
		{
			var target = Path.Combine(PackagesFolder, Path.GetFileName(path));
			// File.Move fails when the target exists, so a newer drop replaces the older file of
			// the same name.
			if (File.Exists(target)) File.Delete(target);
			File.Move(path, target);
		}

		// The set is updated as packages are installed, so two packages of the same version
		// install only once.
		var installed = InstalledVersions().ToHashSet();
		var here = new List<PackageHeader>();
		foreach (var path in Directory.GetFiles(PackagesFolder, "*.mmopkg"))
		{
			try
			{
				var header = UpdatePackage.ReadHeader(path, publicKey);
				if (header.Platform == Platform && !installed.Contains(header.Version))
				{
					var folder = VersionFolder(header.Version);
					// A folder without a game program doesn't count as installed, so any leftover
					// files are cleared before installing.
					if (Directory.Exists(folder)) Directory.Delete(folder, true);
					UpdatePackage.Install(path, folder, publicKey);
					installed.Add(header.Version);
					log.Add($"Installed version {header.Version}.");
				}
				var place = PackagePath(header.Version, header.Platform);
				// Both sides are full paths because Root is made full in the constructor. A
				// package already under its own name is left in place rather than moved onto
				// itself.
				if (!Path.GetFullPath(path).Equals(place, StringComparison.OrdinalIgnoreCase))
				{
					if (File.Exists(place)) File.Delete(place);
					File.Move(path, place);
				}
				// Packages for every platform are recorded here, so the clean-up below can find
				// them.
				here.Add(header);
			}
			catch (BadPackageException e)
			{
				log.Add($"Refused {Path.GetFileName(path)}: {e.Message}");
				// The new name no longer ends in .mmopkg, so the package isn't retried on the next
				// run.
				var rejected = path + ".rejected";
				if (File.Exists(rejected)) File.Delete(rejected);
				File.Move(path, rejected);
			}
		}

		// Keep the two newest versions installed.
		foreach (var version in InstalledVersions().Skip(2))
			try
			{
				// A version that can't be removed now stays and is tried again on the next run.
				Directory.Delete(VersionFolder(version), true);
				log.Add($"Removed old version {version}.");
			}
			catch (IOException)
			{
				// Still busy in the game.
			}
			catch (UnauthorizedAccessException)
			{
				// Likewise.
			}

		foreach (var p in here.Where(p => p.Platform != Platform)) File.Delete(PackagePath(p.Version, p.Platform));
		// Distinct is needed because the package path depends only on version and platform.
		foreach (var version in here.Where(p => p.Platform == Platform).Select(p => p.Version).Distinct()
			.OrderByDescending(v => v, Comparer<string>.Create(GameVersions.Compare)).Skip(2))
			File.Delete(PackagePath(version));
		return log;
	}
}

/// <summary>The launcher's copy of the distributor's public key.</summary>
public static class ReleaseKey
{
	public static ECDsa Load()
	{
		// Each call creates a new key object, which the caller owns.
		var key = ECDsa.Create();
		key.ImportFromPem("""
			-----BEGIN PUBLIC KEY-----
			MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEAA/s1NZwoubIJ1/JGXNnA7fzXHC9
			VyE0xtghUxLsMNyE6oUmXrJgP55rAdfQ9r4X2xzFkwNO7UHfbLCWZRkoyw==
			-----END PUBLIC KEY-----
			""");
		return key;
	}
}

/// <summary>How much is done, and how much there is, for a caller's progress bar.</summary>
public readonly record struct DownloadProgress(long Done, long Total)
{
	/// <summary>The ratio done, 0 to 1.</summary>
	public double Fraction => Total > 0 ? Math.Clamp((double)Done / Total, 0, 1) : 0;
}

/// <summary>The newest version a feed names.</summary>
public sealed record LatestRelease(string Version);

/// <summary>The feed's JSON, read by the source generator.</summary>
[JsonSerializable(typeof(LatestRelease))]
internal sealed partial class FeedJson : JsonSerializerContext;

/// <summary>Where update packages come from, and how to get them. A feed is a
/// folder on a web server, or a GitHub repository's releases page: there a
/// package is `{feed}/download/v{version}/{package}` and the newest version is
/// named in `{feed}/latest/download/latest.json`.</summary>
public static class UpdateFeed
{
	/// <summary>No overall time limit; each request sets its own.</summary>
	static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

	/// <summary>The feed an install checks: the address in <c>update-feed.txt</c>
	/// in its folder if there is one, otherwise the game's GitHub releases.</summary>
	public static Uri UrlFor(InstallFolder install)
	{
		var address = "https://github.com/example-dev/example-game/releases/";
		try
		{
			// A null install uses the default feed.
			if (install is { } i && File.Exists(Path.Combine(i.Root, "update-feed.txt")))
				address = File.ReadAllText(Path.Combine(i.Root, "update-feed.txt")).Trim();
		}
		catch (IOException)
		{
			// Unreadable; keep the default feed.
		}
		// An empty or blank update-feed.txt gives null instead of the default feed.
		if (string.IsNullOrWhiteSpace(address)) return null;
		if (!address.EndsWith('/')) address += "/";
		// Only absolute http and https addresses are accepted; anything else gives null.
		return Uri.TryCreate(address, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) ? uri : null;
	}

	static bool IsGitHub(Uri feed) => feed.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase);

	public static Uri PackageUrl(Uri feed, string version, string platform) =>
		IsGitHub(feed)
			? new Uri(feed, $"download/v{version}/{version}-{platform}.mmopkg")
			: new Uri(feed, $"{version}/{version}-{platform}.mmopkg");

	public static Uri LatestUrl(Uri feed) =>
		IsGitHub(feed) ? new Uri(feed, "latest/download/latest.json") : new Uri(feed, "latest.json");

	/// <summary>The version the feed names as the newest, if it can be read.</summary>
	public static async Task<string> LatestVersion(Uri feed, CancellationToken cancel = default)
	{
		try
		{
			using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
			// The eight seconds cover the whole request, including reading the body. The caller's
			// token still applies as well.
			timeout.CancelAfter(TimeSpan.FromSeconds(8));
			using var response = await Http.GetAsync(LatestUrl(feed), timeout.Token).ConfigureAwait(false);
			if (!response.IsSuccessStatusCode) return null;
			var content = await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
			// The whole body is read first; any answer over 4096 bytes is then ignored.
			if (content.Length > 4096) return null;
			var latest = JsonSerializer.Deserialize(content, FeedJson.Default.LatestRelease);
			return GameVersions.TryParse(latest?.Version, out _) ? latest.Version : null;
		}
		catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException or IOException)
		{
			return null;
		}
	}

	/// <summary>Download one package to <paramref name="destination"/>, through a
	/// temporary file that only becomes the package once it has checked
	/// out.</summary>
	public static async Task Fetch(Uri feed, string version, string platform, string destination,
		IProgress<DownloadProgress> progress = null, CancellationToken cancel = default,
		ECDsa publicKey = null)
	{
		// The partial file sits beside the destination, so the final move stays within one folder.
		var part = destination + ".part";
		var system = platform == "macos" ? "Mac" : "Windows";
		try
		{
			using var request = new HttpRequestMessage(HttpMethod.Get, PackageUrl(feed, version, platform));
			HttpResponseMessage sent;
			// This limit covers only the wait for the response headers. The body is read with a
			// separate limit on each read, so a slow but steady download has no overall limit.
			using (var connecting = CancellationTokenSource.CreateLinkedTokenSource(cancel))
			{
				connecting.CancelAfter(TimeSpan.FromSeconds(15));
				sent = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, connecting.Token).ConfigureAwait(false);
			}
			using var response = sent;
			if (response.StatusCode == HttpStatusCode.NotFound)
				throw new BadPackageException($"Version {version} for {system} isn't available to download.");
			if (!response.IsSuccessStatusCode)
				throw new BadPackageException($"The update server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
			var total = response.Content.Headers.ContentLength;
			// When the server sends no Content-Length, total is null and this test is false. The
			// limit is then enforced while reading.
			if (total > 1073750016L)
				throw new BadPackageException("The update is too big.");
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination)));
			using (var body = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false))
			using (var file = File.Create(part))
			{
				var buffer = new byte[81920];
				long done = 0;
				while (true)
				{
					using var reading = CancellationTokenSource.CreateLinkedTokenSource(cancel);
					// Give up on a read that stalls.
					reading.CancelAfter(TimeSpan.FromSeconds(30));
					var read = await body.ReadAsync(buffer, reading.Token).ConfigureAwait(false);
					if (read == 0) break;
					done += read;
					if (done > 1073750016L)
						throw new BadPackageException("The update is too big.");
					await file.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
					// An unknown length is reported as total 0, for which Fraction is 0.
					progress?.Report(new DownloadProgress(done, total ?? 0));
				}
				// Reporting the larger of the two makes Fraction reach 1 even when the length was
				// unknown. For example, done 500 with total 0 reports (500, 500).
				progress?.Report(new DownloadProgress(done, Math.Max(done, total ?? 0)));
			}
			// The package is checked before it takes the destination's name. The header must match
			// the request, so the server can't substitute another version or platform.
			var header = UpdatePackage.Verify(part, publicKey);
			if (header.Version != version || header.Platform != platform)
				throw new BadPackageException($"The update server sent version {header.Version} for {header.Platform} instead of {version} for {platform}.");
			if (File.Exists(destination)) File.Delete(destination);
			File.Move(part, destination);
		}
		catch (Exception e) when ((e is HttpRequestException or IOException or OperationCanceledException) && !cancel.IsCancellationRequested)
		{
			throw new BadPackageException("Couldn't download the update: " + e.Message);
		}
		finally
		{
			// This removes the partial file after any failure. After a successful move it no
			// longer exists.
			if (File.Exists(part)) File.Delete(part);
		}
	}
}
