/*
 * Decides whether a signed license may be used on this computer and returns the first failure as a
 * user-facing message. The signature is verified before anything else, so every later check works
 * on signed data. Product, edition, major version, type, device, identity, activation method,
 * timestamps and the verification key are then checked in turn against LicenseConstants and the
 * caller's values.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace FieldFindings.Licensing;

public static class LicenseValidator
{
    public static LicenseValidationResult Validate(
        SignedLicense? signedLicense,
        byte[] publicKeyDer,
        string currentDeviceId,
        int supportedMajorVersion = LicenseConstants.MajorVersion)
    {
        if (signedLicense is null)
        {
            return LicenseValidationResult.Invalid("No license file was supplied.");
        }

        // Any field changed after signing fails here. The later checks therefore only reject
        // signed content that does not fit this build or computer.
        if (!LicenseCrypto.Verify(signedLicense, publicKeyDer))
        {
            return LicenseValidationResult.Invalid("The license signature is invalid or the file has been altered.");
        }

        var payload = signedLicense.Payload;
        // Verify checked only the envelope's SchemaVersion; the payload carries its own, which is
        // checked here.
        if (payload.SchemaVersion != LicenseConstants.SchemaVersion)
        {
            return LicenseValidationResult.Invalid("The license uses an unsupported format.");
        }

        if (!string.Equals(payload.Product, LicenseConstants.ProductName, StringComparison.Ordinal))
        {
            return LicenseValidationResult.Invalid("The license was issued for a different product.");
        }

        if (!string.Equals(payload.Edition, LicenseConstants.Edition, StringComparison.Ordinal))
        {
            return LicenseValidationResult.Invalid("The license was issued for a different edition.");
        }

        if (payload.MajorVersion != supportedMajorVersion)
        {
            return LicenseValidationResult.Invalid(
                $"The license is for major version {payload.MajorVersion}, not version {supportedMajorVersion}.");
        }

        if (!string.Equals(payload.LicenseType, LicenseConstants.LicenseType, StringComparison.Ordinal))
        {
            return LicenseValidationResult.Invalid("The license type is not supported by this build.");
        }

        // IsHex64 accepts either hex case, but the next comparison is ordinal. So currentDeviceId
        // must use the uppercase form that DeviceIdentity.GetDeviceId returns.
        if (!IsHex64(payload.DeviceId))
        {
            return LicenseValidationResult.Invalid("The license contains an invalid device identifier.");
        }

        if (!string.Equals(payload.DeviceId, currentDeviceId, StringComparison.Ordinal))
        {
            return LicenseValidationResult.Invalid("The license was issued for a different computer.");
        }

        // Both values must be exactly 1. A signed payload with DeviceNumber 2 or DeviceLimit 3 is
        // still rejected.
        if (payload.DeviceNumber != 1 || payload.DeviceLimit != 1)
        {
            return LicenseValidationResult.Invalid("The license does not contain the required single-computer authorization.");
        }

        if (string.IsNullOrWhiteSpace(payload.LicenseId)
            || !payload.LicenseId.StartsWith("FFP-", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(payload.ActivationId)
            || !payload.ActivationId.StartsWith("FFA-", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(payload.CustomerName)
            || string.IsNullOrWhiteSpace(payload.CustomerEmail)
            || string.IsNullOrWhiteSpace(payload.PurchaseReference)
            || !IsHex64(payload.ActivationKeyFingerprint))
        {
            return LicenseValidationResult.Invalid("The license is missing required customer, purchase, activation, or license information.");
        }

        if (!IsNormalizedEmail(payload.CustomerEmail))
        {
            return LicenseValidationResult.Invalid("The license contains an invalid or non-normalized purchaser email address.");
        }

        if (payload.ActivationMethod != "Online" && payload.ActivationMethod != "FileFallback")
        {
            return LicenseValidationResult.Invalid("The license contains an unsupported activation method.");
        }

        // Only the format is checked; the parsed issue time is discarded.
        if (!TryParseUtc(payload.IssuedUtc, out _))
        {
            return LicenseValidationResult.Invalid("The license contains an invalid issue timestamp.");
        }

        // A null or blank ExpiresUtc means the license never expires. Otherwise, only an expiry
        // strictly before the current UTC time counts as expired.
        if (!string.IsNullOrWhiteSpace(payload.ExpiresUtc))
        {
            if (!TryParseUtc(payload.ExpiresUtc, out var expiresUtc))
            {
                return LicenseValidationResult.Invalid("The license contains an invalid expiration timestamp.");
            }

            if (expiresUtc < DateTime.UtcNow)
            {
                return LicenseValidationResult.Invalid("The license has expired.");
            }
        }

        // Ties the license to the key that verified it. The payload value must be in the uppercase
        // hex form that LicenseCodec.PublicKeyFingerprint returns, because the comparison is
        // ordinal.
        var expectedKeyFingerprint = LicenseCodec.PublicKeyFingerprint(publicKeyDer);
        if (!string.Equals(payload.PublicKeyFingerprint, expectedKeyFingerprint, StringComparison.Ordinal))
        {
            return LicenseValidationResult.Invalid("The license identifies a different verification key.");
        }

        return LicenseValidationResult.Valid(payload);
    }

    /// <summary>
    /// Returns false for null or any length other than 64. Uri.IsHexDigit accepts both upper and
    /// lower case.
    /// </summary>
    private static bool IsHex64(string? value)
        => value is { Length: 64 } && value.All(Uri.IsHexDigit);


    private static bool IsNormalizedEmail(string value)
    {
        try
        {
            return string.Equals(value, IdentityNormalization.NormalizeEmail(value), StringComparison.Ordinal);
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// AssumeUniversal together with AdjustToUniversal yields a DateTime of kind Utc, which
    /// compares directly with DateTime.UtcNow. Text that does not match the pattern exactly fails,
    /// for example text with fractional seconds.
    /// </summary>
    private static bool TryParseUtc(string? value, out DateTime utc)
        => DateTime.TryParseExact(
            value,
            "yyyy-MM-dd'T'HH:mm:ss'Z'",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out utc);
}

/// <summary>
/// Values that Validate compares against. Changing one of them makes licenses issued with the old
/// value fail validation.
/// </summary>
public static class LicenseConstants
{
    public const int SchemaVersion = 2;
    public const string ProductName = "FieldFindings Professional";
    public const string Edition = "Professional";
    public const int MajorVersion = 1;
    public const int DeviceLimit = 1;
    public const string LicenseType = "Perpetual";
    public const string SignatureAlgorithm = "ECDSA_P256_SHA256";
    /// <summary>
    /// Contains 1, which Alphabet excludes. This is why Normalize checks the alphabet only after
    /// skipping the prefix.
    /// </summary>
    public const string ActivationKeyPrefix = "FFP1";
}
