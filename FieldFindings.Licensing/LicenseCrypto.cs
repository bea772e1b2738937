/*
 * Signs a license payload with an ECDSA private key and checks such signatures with a public key,
 * both over the bytes from LicenseCodec.CanonicalPayloadBytes. Verify re-serializes the parsed
 * payload instead of using the file text. As a result, a reformatted file still verifies, while a
 * file with any changed field value does not.
 */
using System;
using System.Security.Cryptography;

namespace FieldFindings.Licensing;

public static class LicenseCrypto
{
    public static SignedLicense Sign(LicensePayload payload, ECDsa privateKey)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(privateKey);

        var canonical = LicenseCodec.CanonicalPayloadBytes(payload);
        var signature = privateKey.SignData(canonical, HashAlgorithmName.SHA256);

        return new SignedLicense
        {
            SchemaVersion = LicenseConstants.SchemaVersion,
            SignatureAlgorithm = LicenseConstants.SignatureAlgorithm,
            Payload = payload,
            SignatureBase64 = Convert.ToBase64String(signature)
        };
    }

    public static bool Verify(SignedLicense license, byte[] publicKeyDer)
    {
        // These inexpensive header checks run before any cryptography, and a null payload is
        // turned away here because there is nothing to verify.
        if (license.SchemaVersion != LicenseConstants.SchemaVersion
            || license.Payload is null
            || !string.Equals(
                license.SignatureAlgorithm,
                LicenseConstants.SignatureAlgorithm,
                StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(license.SignatureBase64))
        {
            return false;
        }

        try
        {
            using var publicKey = ECDsa.Create();
            // Expects a DER SubjectPublicKeyInfo blob. A malformed key throws
            // CryptographicException and bad Base64 in the signature throws FormatException; both
            // are reported as false instead of escaping.
            publicKey.ImportSubjectPublicKeyInfo(publicKeyDer, out _);
            var canonical = LicenseCodec.CanonicalPayloadBytes(license.Payload);
            var signature = Convert.FromBase64String(license.SignatureBase64);
            return publicKey.VerifyData(canonical, signature, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
