// The launcher's part, in short: fetch the feed's newest update, install what has arrived, record
// this launcher, and name the game program to start.
using System.Security.Cryptography;
using GameUpdates;

if (args.Length is < 1 or > 2)
{
	Console.Error.WriteLine("usage: dotnet run --project example -- <install folder> [public-key.pem]");
	return 1;
}

var install = InstallFolder.ForLauncher(args[0]);
// Without a key file no key is passed, so the built-in release key decides.
using var key = args.Length > 1 ? ECDsa.Create() : null;
key?.ImportFromPem(File.ReadAllText(args[1]));

if (UpdateFeed.UrlFor(install) is { } feed && await UpdateFeed.LatestVersion(feed) is { } latest
	&& GameVersions.Compare(latest, install.Newest) > 0 && !File.Exists(install.PackagePath(latest)))
{
	Console.WriteLine($"Downloading version {latest}.");
	try
	{
		await UpdateFeed.Fetch(feed, latest, install.Platform, install.PackagePath(latest), new ConsoleProgress(), publicKey: key);
		Console.WriteLine();
	}
	catch (BadPackageException e)
	{
		Console.WriteLine();
		Console.WriteLine(e.Message);
	}
}

foreach (var line in install.InstallPackages(key))
{
	Console.WriteLine(line);
	File.AppendAllText(install.LogPath, line + Environment.NewLine);
}
install.Launcher = AppContext.BaseDirectory;

var newest = install.Newest;
Console.WriteLine(newest is null ? "No version is installed." : $"Version {newest} is installed: {install.GameExecutable(newest)}");
return 0;

// Reports on the downloading thread itself, so the percentage is written before whatever follows.
sealed class ConsoleProgress : IProgress<DownloadProgress>
{
	public void Report(DownloadProgress value) => Console.Write($"\r{value.Fraction * 100:0}%");
}
