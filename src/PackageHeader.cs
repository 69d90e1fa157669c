/*
 * Holds the signed header's fields, deserialized from JSON through a source-generated context.
 */
using System.Text.Json.Serialization;

namespace GameUpdates;

/// <summary>
/// ZipBytes and ZipSha256 describe the archive after the header; Platform defaults to "windows" if
/// missing.
/// </summary>
public sealed record PackageHeader(string Version, long ZipBytes, string ZipSha256, string Platform = "windows");

[JsonSerializable(typeof(PackageHeader))]
internal sealed partial class UpdateJson: JsonSerializerContext;
