/*
 * Tests the install folder and the update feed end to end, against real files and a small HTTP
 * server on this machine. Each test gets its own temporary directory, and Dispose removes it after
 * closing the listener. Serve turns a folder into a feed that answers each request with the file
 * at that path or a 404, so UpdateFeed downloads over real HTTP. Packages come from
 * PackageTests.Package and are signed with its shared Key unless another signer is given.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using static GameUpdates.Tests.PackageTests;

namespace GameUpdates.Tests;

public sealed class InstallAndFeedTests : IDisposable
{
	/// <summary>
	/// Each test instance gets a fresh directory, so tests running side by side never share files.
	/// </summary>
	readonly string dir = Directory.CreateTempSubdirectory("gameupdates-").FullName;
	/// <summary>
	/// Only Serve starts it, and closing it in Dispose is what ends the serving loop.
	/// </summary>
	readonly HttpListener listener = new();

	public void Dispose()
	{
		listener.Close();
		Directory.Delete(dir, true);
	}

	// Serves the folder as a static web server would, on a free port on this machine.
	Uri Serve(string folder)
	{
		// Binding to port 0 lets the system pick a free port, which is read and then released so
		// HttpListener can claim it.
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		var address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
		probe.Stop();
		listener.Prefixes.Add(address);
		listener.Start();
		// Requests are answered one at a time in the background until Dispose closes the listener.
		_ = Task.Run(async () =>
		{
			while (listener.IsListening)
			{
				var context = await listener.GetContextAsync();
				// The request path is taken relative to folder, so a request for
				// /1.1.0/1.1.0-windows.mmopkg reads folder/1.1.0/1.1.0-windows.mmopkg.
				var file = Path.Combine(folder, context.Request.Url!.AbsolutePath.TrimStart('/'));
				if (File.Exists(file))
				{
					var bytes = File.ReadAllBytes(file);
					context.Response.ContentLength64 = bytes.Length;
					context.Response.OutputStream.Write(bytes);
				}
				else context.Response.StatusCode = 404;
				// Closing the response sends it in both cases, with the file or with the 404.
				context.Response.Close();
			}
		});
		return new Uri(address);
	}

	/// <summary>
	/// Keeps every progress report in arrival order, so a test can check the last one.
	/// </summary>
	sealed class Reports : List<DownloadProgress>, IProgress<DownloadProgress>
	{
		public void Report(DownloadProgress value) => Add(value);
	}

	/// <summary>
	/// Packages sit in both the drop folder and the root. One run should install the three Windows
	/// versions and then remove 1.0.1, so that only the two newest remain. It should rename the
	/// wrongly signed package with .rejected, and the macOS package should leave neither a log line
	/// nor a file in the packages folder.
	/// </summary>
	[Fact]
	public void InstallPackagesInstallsKeepsTheNewestAndTidiesUp()
	{
		var install = new InstallFolder(Path.Combine(dir, "game"), Path.Combine(dir, "drop"));
		Directory.CreateDirectory(install.Root);
		Directory.CreateDirectory(install.DropFolder);
		Package(Path.Combine(install.DropFolder, "a.mmopkg"), "1.0.1");
		Package(Path.Combine(install.Root, "b.mmopkg"), "1.0.10");
		Package(Path.Combine(install.DropFolder, "c.mmopkg"), "1.0.2");
		Package(Path.Combine(install.Root, "mac.mmopkg"), "1.0.3", "macos");
		using (var other = ECDsa.Create(ECCurve.NamedCurves.nistP256))
			Package(Path.Combine(install.DropFolder, "bad.mmopkg"), "1.0.4", signer: other);

		var log = install.InstallPackages(Key);
		foreach (var line in new[] { "Installed version 1.0.1.", "Installed version 1.0.2.", "Installed version 1.0.10.", "Removed old version 1.0.1." })
			Assert.Contains(line, log);
		Assert.Contains("Refused bad.mmopkg: The update isn't signed by the game's developer, so it wasn't used.", log);
		Assert.Equal(5, log.Count);

		// Newest first by number: 1.0.10 comes before 1.0.2, though as text it would sort lower.
		Assert.Equal(["1.0.10", "1.0.2"], install.InstalledVersions());
		Assert.Equal("1.0.10", install.Newest);
		Assert.True(File.Exists(install.GameExecutable(install.Newest)));
		Assert.Equal(
			new[] { install.PackagePath("1.0.10"), install.PackagePath("1.0.2"), Path.Combine(install.PackagesFolder, "bad.mmopkg.rejected") }.Order(),
			Directory.GetFiles(install.PackagesFolder).Order());

		// A second run has nothing to do, and the rejected file isn't tried again.
		Assert.Empty(install.InstallPackages(Key));
	}

	[Fact]
	public void LauncherIsRecorded()
	{
		var install = InstallFolder.ForLauncher(dir);
		// Setting Launcher writes the path straight into launcher.txt.
		install.Launcher = "/opt/launcher";
		Assert.Equal("/opt/launcher", File.ReadAllText(Path.Combine(dir, "launcher.txt")));
	}

	[Fact]
	public void TheFeedComesFromUpdateFeedTxt()
	{
		var install = InstallFolder.ForLauncher(dir);
		// With no update-feed.txt the built-in releases address is used, and packages are found
		// under a tag made of v plus the version.
		var github = UpdateFeed.UrlFor(install);
		Assert.Equal("https://github.com/example-dev/example-game/releases/", github.ToString());
		Assert.Equal("https://github.com/example-dev/example-game/releases/download/v1.0.2/1.0.2-macos.mmopkg", UpdateFeed.PackageUrl(github, "1.0.2", "macos").ToString());
		Assert.Equal("https://github.com/example-dev/example-game/releases/latest/download/latest.json", UpdateFeed.LatestUrl(github).ToString());

		// The feed file overrides it: surrounding whitespace is trimmed, a trailing slash is
		// added, and packages sit under a plain version folder.
		File.WriteAllText(Path.Combine(dir, "update-feed.txt"), " http://127.0.0.1:8000/feed\n");
		var folder = UpdateFeed.UrlFor(install);
		Assert.Equal("http://127.0.0.1:8000/feed/", folder.ToString());
		Assert.Equal("http://127.0.0.1:8000/feed/1.0.2/1.0.2-windows.mmopkg", UpdateFeed.PackageUrl(folder, "1.0.2", "windows").ToString());
		Assert.Equal("http://127.0.0.1:8000/feed/latest.json", UpdateFeed.LatestUrl(folder).ToString());

		// Blank text, a non-HTTP scheme and a relative path each give no feed at all.
		foreach (var text in new[] { " \n", "ftp://127.0.0.1/feed/", "feed/" })
		{
			File.WriteAllText(Path.Combine(dir, "update-feed.txt"), text);
			Assert.Null(UpdateFeed.UrlFor(install));
		}
	}

	[Fact]
	public async Task LatestVersionReadsLatestJson()
	{
		var feed = Serve(dir);
		// A missing latest.json reads as no version, and so does a file that isn't a JSON object
		// with a Version.
		Assert.Null(await UpdateFeed.LatestVersion(feed));
		File.WriteAllText(Path.Combine(dir, "latest.json"), """{"Version":"1.1.0"}""");
		Assert.Equal("1.1.0", await UpdateFeed.LatestVersion(feed));
		File.WriteAllText(Path.Combine(dir, "latest.json"), "1.1.0");
		Assert.Null(await UpdateFeed.LatestVersion(feed));
	}

	[Fact]
	public async Task FetchDownloadsAndChecksThePackage()
	{
		var feedFolder = Path.Combine(dir, "feed");
		Directory.CreateDirectory(Path.Combine(feedFolder, "1.1.0"));
		Directory.CreateDirectory(Path.Combine(feedFolder, "1.2.0"));
		Package(Path.Combine(feedFolder, "1.1.0", "1.1.0-windows.mmopkg"), "1.1.0");
		// A package under another version's address.
		Package(Path.Combine(feedFolder, "1.2.0", "1.2.0-windows.mmopkg"), "1.1.0");
		var feed = Serve(feedFolder);
		var destination = Path.Combine(dir, "packages", "1.1.0-windows.mmopkg");

		var reports = new Reports();
		// A good download reports progress up to a fraction of 1 and leaves a package that
		// verifies.
		await UpdateFeed.Fetch(feed, "1.1.0", "windows", destination, reports, publicKey: Key);
		Assert.Equal("1.1.0", UpdatePackage.Verify(destination, Key).Version);
		Assert.Equal(1, reports[^1].Fraction);

		// The message names the platform by its display name, macos as Mac.
		var missing = await Assert.ThrowsAsync<BadPackageException>(() => UpdateFeed.Fetch(feed, "1.3.0", "macos", destination, publicKey: Key));
		Assert.Equal("Version 1.3.0 for Mac isn't available to download.", missing.Message);

		destination = Path.Combine(dir, "packages", "1.2.0-windows.mmopkg");
		// The header says 1.1.0 where 1.2.0 was asked for, so Fetch refuses it and deletes both
		// the destination and its .part download.
		var swapped = await Assert.ThrowsAsync<BadPackageException>(() => UpdateFeed.Fetch(feed, "1.2.0", "windows", destination, publicKey: Key));
		Assert.Equal("The update server sent version 1.1.0 for windows instead of 1.2.0 for windows.", swapped.Message);
		Assert.False(File.Exists(destination));
		Assert.False(File.Exists(destination + ".part"));
	}
}
