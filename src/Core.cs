using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace GameUpdates;

public sealed class BadPackageException: Exception
{
	public BadPackageException(string message) : base(message) { }
}

public static class UpdatePackage
{
	// Check an upgrade package thoroughly, without touching any game files.
	public static PackageHeader Verify(string path, ECDsa? publicKey = null)
	{
		using var file = File.OpenRead(path);
		var header = ReadSignedHeader(file, publicKey);

		var zipStart = file.Position;
		// The zip must be exactly the rest of the file, so the hash below covers nothing but the
		// zip.
		if (file.Length - zipStart != header.ZipBytes)
			throw new BadPackageException("The update is incomplete or has extra data.");

		var digest = Convert.ToHexString(SHA256.HashData(file));
		if (!digest.Equals(header.ZipSha256, StringComparison.OrdinalIgnoreCase))
			throw new BadPackageException("The update's files don't match its signature.");
		return header;
	}

	// Unpack a checked update into a version folder that nothing else uses yet.
	// The caller only needs to swap to the new folder once this returns.
	public static PackageHeader Install(string path, string destination, ECDsa? publicKey = null)
	{
		var header = Verify(path, publicKey);
		if (Directory.Exists(destination))
			throw new IOException(destination + " already exists.");

		// Unpacking into a side folder and moving it at the end means the destination only ever
		// appears complete.
		var staging = destination + ".installing";
		// A staging folder left by an interrupted install is wiped first.
		if (Directory.Exists(staging)) Directory.Delete(staging, true);
		Directory.CreateDirectory(staging);

		try
		{
			using var file = File.OpenRead(path);
			// Reading the header again leaves the stream where the zip starts.
			ReadSignedHeader(file, publicKey);
			using var zip = new ZipArchive(new ZipView(file, file.Position));

			// The trailing separator stops a sibling such as "v2.installing2\x" from passing as
			// inside "v2.installing".
			var safeRoot = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
			foreach (var entry in zip.Entries)
			{
				var target = Path.GetFullPath(Path.Combine(staging, entry.FullName));
				if (!target.StartsWith(safeRoot, StringComparison.Ordinal))
					throw new BadPackageException("The update tried to write outside its folder (" + entry.FullName + ").");

				if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
				{
					Directory.CreateDirectory(target);
					continue;
				}
				Directory.CreateDirectory(Path.GetDirectoryName(target)!);
				// With overwrite off, a duplicate entry name throws and the whole install is
				// undone.
				entry.ExtractToFile(target, overwrite: false);

				// Keep the packager's file permissions (on Unix); a file without
				// any read permission set is left as extracted.
				var attributes = entry.ExternalAttributes >> 16 & 0x1FF;
				if (!OperatingSystem.IsWindows()
					&& (attributes & (int)(UnixFileMode.UserRead | UnixFileMode.GroupRead | UnixFileMode.OtherRead)) != 0)
					File.SetUnixFileMode(target, (UnixFileMode)attributes);
			}

			Directory.Move(staging, destination);
			return header;
		}
		catch
		{
			// On any failure the partial files go and the destination is never created.
			if (Directory.Exists(staging)) Directory.Delete(staging, true);
			throw;
		}
	}

	public static PackageHeader ReadHeader(string path, ECDsa? publicKey = null)
	{
		using var file = File.OpenRead(path);
		return ReadSignedHeader(file, publicKey);
	}

	// "MMOPKG1\n", then a 4-byte length and the header's text, then a 4-byte
	// length and its signature (a raw IEEE P1363 ECDSA signature over SHA-256).
	private static readonly byte[] Magic = [0x4D, 0x4D, 0x4F, 0x50, 0x4B, 0x47, 0x31, 0x0A];

	private static PackageHeader ReadSignedHeader(Stream file, ECDsa? publicKey)
	{
		// "At least" in these reads covers a stream that gives back less than it's
		// asked for at a time, such as a network stream.
		var magic = new byte[Magic.Length];
		if (file.ReadAtLeast(magic, magic.Length, false) != magic.Length
			|| !magic.AsSpan().SequenceEqual(Magic))
			throw new BadPackageException("That isn't a game update.");

		// These limits bound the memory taken before the signature is checked.
		var headerBytes = ReadBlock(file, 4096);
		var signature = ReadBlock(file, 512);

		// A passed-in key lets the packaging tool (and its own tests) check
		// against one that wasn't put in by the developer.
		using var builtIn = publicKey is null ? ReleaseKey.Load() : null;
		// The signature is checked before the header text is parsed, so unsigned text never
		// reaches the JSON reader.
		if (!(publicKey ?? builtIn!).VerifyData(headerBytes, signature, HashAlgorithmName.SHA256))
			throw new BadPackageException("The update isn't signed by the game's developer, so it wasn't used.");

		PackageHeader? header;
		try { header = JsonSerializer.Deserialize(headerBytes, UpdateJson.Default.PackageHeader); }
		catch (JsonException) { header = null; }

		// The version names the install folder, so it must be plain; the zip may be at most 1 GiB.
		if (header is null || !GameVersions.TryParse(header.Version, out _)
			|| !Platforms.IsKnown(header.Platform)
			|| header.ZipBytes <= 0 || header.ZipBytes > 1024L * 1024 * 1024)
			throw new BadPackageException("The update's details can't be read.");

		return header;
	}

	// A 4-byte length and as many bytes; throws if the data is cut short.
	private static byte[] ReadBlock(Stream input, int max)
	{
		Span<byte> size = stackalloc byte[4];
		if (input.ReadAtLeast(size, size.Length, false) != size.Length)
			throw new BadPackageException("The update is incomplete.");

		// A length with its top bit set reads as negative and is rejected.
		var length = BinaryPrimitives.ReadInt32BigEndian(size);
		if (length <= 0 || length > max)
			throw new BadPackageException("The update's details can't be read.");

		var bytes = new byte[length];
		if (input.ReadAtLeast(bytes, length, false) != length)
			throw new BadPackageException("The update is incomplete.");
		return bytes;
	}
}
