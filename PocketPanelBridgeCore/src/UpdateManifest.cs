/*
 * Signs and checks update manifests for the bridge. Sign serialises an UpdateInfo compactly, signs
 * those exact bytes with ECDSA and wraps both as base64 in a JSON envelope. Verify reverses this:
 * it checks the signature against the raw payload bytes before parsing them, then rejects bad
 * versions, URLs, hashes or sizes. IsNewer, Sha256Of and Notes then work on a manifest that has
 * passed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PocketPanel.Bridge.Core;

/// <summary>Bridge update check using a signed manifest. Two layers: ECDSA P-256 over the
/// payload, and a SHA-256 of the file being downloaded.</summary>
public static class UpdateManifest
{
    public const string Url = "https://download.example/pocketpanel/bridge-latest.json";

    /// <summary>P-256 SubjectPublicKeyInfo of the manifest signing key.</summary>
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE3R8rhA/oXtoFjFFXnfxQneqAQP6bVzbwyNwyMm3HK5VuK8CJDn+YsFkQvdRlHPuvxWGT93EEO/2/NXbQgY1Gnw==";

    /// <summary>
    /// Compact output keeps the signed bytes minimal; only Sign uses these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private sealed record Envelope(
        [property: JsonPropertyName("payload")] string Payload,
        [property: JsonPropertyName("sig")] string Signature);

    /// <summary>Signs the exact bytes that get published. The signed bytes ARE the payload:
    /// re-serializing the object on the verifying side would not reproduce byte-identical
    /// output, so the verifier never does.</summary>
    public static string Sign(UpdateInfo info, ECDsa key)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(info, Json);
        // The DER signature format here must match the one Verify passes.
        var sig = key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // Indenting the envelope cannot change the signed bytes, because the payload is stored as
        // a base64 string.
        return JsonSerializer.Serialize(
            new Envelope(Convert.ToBase64String(bytes), Convert.ToBase64String(sig)),
            new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Checks the signature, then parses. Unsigned or wrongly-signed gives null.
    /// <paramref name="allowHttp"/> also accepts a plain-http download URL.</summary>
    public static UpdateInfo? Verify(string text, string publicKeySpki, bool allowHttp = false)
    {
        try
        {
            var env = JsonSerializer.Deserialize<Envelope>(text);
            // Missing envelope properties come back as null despite the non-nullable record, so
            // they are checked here.
            if (env?.Payload is null || env.Signature is null) return null;
            var payload = Convert.FromBase64String(env.Payload);

            using var ecdsa = ECDsa.Create();
            // A malformed key throws CryptographicException, which the catch below turns into
            // null.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpki), out _);
            if (!ecdsa.VerifyData(payload, Convert.FromBase64String(env.Signature),
                                  HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return null;

            var info = JsonSerializer.Deserialize<UpdateInfo>(payload);
            // Version.TryParse needs at least Major.Minor, so a bare "2" is rejected.
            if (info is null || !Version.TryParse(info.Version, out _)) return null;
            // Only https passes unless allowHttp is set, which adds http; other schemes always
            // fail.
            if (!Uri.TryCreate(info.Url, UriKind.Absolute, out var u)
                || (u.Scheme != Uri.UriSchemeHttps && !(allowHttp && u.Scheme == Uri.UriSchemeHttp))) return null;
            // 64 hex characters is the 32-byte SHA-256 digest; either letter case is accepted.
            if (info.Sha256.Length != 64 || !info.Sha256.All(Uri.IsHexDigit) || info.Size <= 0) return null;
            return info;
        }
        catch (Exception ex) when (ex is JsonException or FormatException
                                       or CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Compares Major.Minor.Build; the revision number is ignored.</summary>
    public static bool IsNewer(UpdateInfo info, Version current)
        => Normalize(info.ParsedVersion) > Normalize(current);

    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    /// <summary>Hash of what is actually on disk. Streams, so nothing is ever loaded whole.</summary>
    public static string Sha256Of(string path)
    {
        using var f = File.OpenRead(path);
        // ToHexString yields uppercase, while Verify accepts lowercase, so comparing against the
        // manifest hash needs a case-insensitive match.
        return Convert.ToHexString(SHA256.HashData(f));
    }

    /// <summary>Norwegian release notes when asked for and present, otherwise English.</summary>
    public static string Notes(UpdateInfo info, bool norwegian)
        => ((norwegian && !string.IsNullOrWhiteSpace(info.NotesNo)) ? info.NotesNo : info.NotesEn).Trim();
}
