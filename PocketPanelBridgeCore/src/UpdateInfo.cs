/*
 * The payload of a signed update manifest: which version is offered, where to download it, and
 * the file's size and SHA-256, with release notes in English and Norwegian.
 */
using System.Text.Json.Serialization;

namespace PocketPanel.Bridge.Core;

/// <summary>
/// Version is text of at least Major.Minor; UpdateManifest.Verify checks it before ParsedVersion
/// is read.
/// </summary>
public sealed record UpdateInfo(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("notesEn")] string NotesEn,
    [property: JsonPropertyName("notesNo")] string NotesNo)
{
    [JsonIgnore]
    public Version ParsedVersion => System.Version.Parse(Version);
}
