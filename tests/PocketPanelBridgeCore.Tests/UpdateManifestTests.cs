/*
 * Sign wraps an UpdateInfo with an ECDSA P-256 signature, and Verify returns the info only when
 * the signature matches the given public key and the payload passes validation. The remaining
 * helpers decide whether a release is newer and pick its notes.
 */
using System.Security.Cryptography;
using System.Text;
using PocketPanel.Bridge.Core;

namespace PocketPanel.Bridge.Core.Tests;

public class UpdateManifestTests
{
    /// <summary>
    /// A valid baseline with a two-part version, a positive size and a 64-character hash; the tests
    /// change one field at a time with `with`.
    /// </summary>
    private static readonly UpdateInfo Info = new("2.1", "https://downloads.example/b.exe", 1234, new string('a', 64), "New", "Nytt");

    /// <summary>
    /// Exports the public key as base64 SubjectPublicKeyInfo, the form Verify takes.
    /// </summary>
    private static string PublicKey(ECDsa key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    [Fact]
    public void SignedManifestVerifiesAndOthersAreRefused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var manifest = UpdateManifest.Sign(Info, key);

        Assert.Equal(Info, UpdateManifest.Verify(manifest, PublicKey(key)));
        Assert.Null(UpdateManifest.Verify(manifest, PublicKey(other)));
        // The built-in key is not the test key, so it refuses this manifest; a payload with no
        // signature and input that is not JSON are refused as well.
        Assert.Null(UpdateManifest.Verify(manifest, UpdateManifest.PublicKey));
        Assert.Null(UpdateManifest.Verify("{\"payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes("{}")) + "\"}", PublicKey(key)));
        Assert.Null(UpdateManifest.Verify("not json", PublicKey(key)));
    }

    [Fact]
    public void SignedButInvalidPayloadsAreRefused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Each manifest here is correctly signed, so the refusal comes from validation: a one-part
        // version, a malformed hash, a zero size, and an http URL unless allowHttp is set.
        Assert.Null(UpdateManifest.Verify(UpdateManifest.Sign(Info with { Version = "2" }, key), PublicKey(key)));
        Assert.Null(UpdateManifest.Verify(UpdateManifest.Sign(Info with { Sha256 = "xyz" }, key), PublicKey(key)));
        Assert.Null(UpdateManifest.Verify(UpdateManifest.Sign(Info with { Size = 0 }, key), PublicKey(key)));

        var http = UpdateManifest.Sign(Info with { Url = "http://127.0.0.1:8000/b.exe" }, key);
        Assert.Null(UpdateManifest.Verify(http, PublicKey(key)));
        Assert.NotNull(UpdateManifest.Verify(http, PublicKey(key), allowHttp: true));
    }

    [Fact]
    public void NewerComparesMajorMinorBuildAndNotesFallBackToEnglish()
    {
        Assert.True(UpdateManifest.IsNewer(Info, new Version(2, 0, 9)));
        Assert.False(UpdateManifest.IsNewer(Info with { Version = "2.1.0.7" }, new Version(2, 1, 0, 0)));
        Assert.Equal("Nytt", UpdateManifest.Notes(Info, norwegian: true));
        Assert.Equal("New", UpdateManifest.Notes(Info with { NotesNo = " " }, norwegian: true));
    }
}
