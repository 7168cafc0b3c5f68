/*
 * .NET Framework 4.8 lacks a few APIs that the core calls and Polyfill does not add: double.IsFinite,
 * DSASignatureFormat with the ECDsa overloads that take it, and ECDsa.ImportSubjectPublicKeyInfo
 * (P-256 keys only, as the manifest key is). Compiled for net48 only; newer targets use their own.
 */
#if NETFRAMEWORK
using System.Security.Cryptography;

namespace System.Security.Cryptography
{
    internal enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }
}

namespace PocketPanel.Bridge.Core
{
    internal static class Net48Shims
    {
        // SEQUENCE { SEQUENCE { id-ecPublicKey, prime256v1 }, BIT STRING { uncompressed point } }
        private static readonly byte[] P256SpkiPrefix = Convert.FromBase64String("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE");
        private const int P256FieldBytes = 32;

        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }

        extension(ECDsa key)
        {
            public byte[] SignData(byte[] data, HashAlgorithmName hash, DSASignatureFormat format)
            {
                var signature = key.SignData(data, hash);
                return format == DSASignatureFormat.Rfc3279DerSequence ? ToDer(signature) : signature;
            }

            public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format)
                => key.VerifyData(data, format == DSASignatureFormat.Rfc3279DerSequence ? FromDer(signature) : signature, hash);

            public void ImportSubjectPublicKeyInfo(byte[] spki, out int bytesRead)
            {
                if (spki.Length != P256SpkiPrefix.Length + 2 * P256FieldBytes || !spki.Take(P256SpkiPrefix.Length).SequenceEqual(P256SpkiPrefix))
                    throw new CryptographicException("Only P-256 public keys are supported.");
                key.ImportParameters(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint
                    {
                        X = spki.Skip(P256SpkiPrefix.Length).Take(P256FieldBytes).ToArray(),
                        Y = spki.Skip(P256SpkiPrefix.Length + P256FieldBytes).ToArray(),
                    },
                });
                bytesRead = spki.Length;
            }
        }

        // r || s (32 bytes each) to SEQUENCE { INTEGER r, INTEGER s }.
        private static byte[] ToDer(byte[] p1363)
        {
            byte[] Integer(IEnumerable<byte> value)
            {
                var bytes = value.SkipWhile(b => b == 0).DefaultIfEmpty().ToList();
                if (bytes[0] >= 0x80) bytes.Insert(0, 0);
                return [0x02, (byte)bytes.Count, .. bytes];
            }
            var body = Integer(p1363.Take(P256FieldBytes)).Concat(Integer(p1363.Skip(P256FieldBytes))).ToArray();
            return [0x30, (byte)body.Length, .. body];
        }

        private static byte[] FromDer(byte[] der)
        {
            var result = new byte[2 * P256FieldBytes];
            var at = 2;
            if (der.Length < 8 || der[0] != 0x30 || der[1] != der.Length - 2)
                throw new CryptographicException("Malformed signature.");
            for (var part = 0; part < 2; part++)
            {
                if (at + 2 > der.Length || der[at] != 0x02 || at + 2 + der[at + 1] > der.Length)
                    throw new CryptographicException("Malformed signature.");
                var value = der.Skip(at + 2).Take(der[at + 1]).SkipWhile(b => b == 0).ToArray();
                if (value.Length > P256FieldBytes) throw new CryptographicException("Malformed signature.");
                value.CopyTo(result, (part + 1) * P256FieldBytes - value.Length);
                at += 2 + der[at + 1];
            }
            return result;
        }
    }
}
#endif
