/*
 * Normalizes customer identity and activation keys, generates and masks keys, derives a stable
 * device ID, and assembles activation requests from these pieces. The normalizers throw
 * InvalidDataException with user-facing messages, and the request factory lets those exceptions
 * escape, so bad input stops request creation. Key fingerprints and device IDs are SHA-256 digests
 * written as 64 uppercase hex characters, the form LicenseValidator checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace FieldFindings.Licensing;

public static class IdentityNormalization
{
    public static string NormalizeEmail(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidDataException("Enter the purchaser email address used for the order.");
        }

        var normalized = value.Trim();
        try
        {
            var parsed = new MailAddress(normalized);
            if (!string.Equals(parsed.Address, normalized, StringComparison.OrdinalIgnoreCase))
            {
                throw new FormatException();
            }
        }
        catch (FormatException)
        {
            throw new InvalidDataException("Enter a valid purchaser email address.");
        }

        return normalized.ToLowerInvariant();
    }

    /// <summary>
    /// Collapses runs of spaces, so "  Ann   Lee " becomes "Ann Lee". Only the space character is
    /// split on, so tabs remain, and null becomes an empty string.
    /// </summary>
    public static string NormalizeName(string? value)
        => string.Join(' ', (value ?? string.Empty)
            .Trim()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
}

public static class ActivationKeyUtility
{
    /// <summary>
    /// 32 characters that leave out I, O, 0 and 1. Normalize rejects any payload character outside
    /// this set.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const int PayloadLength = 24;

    public static string Generate()
    {
        Span<byte> bytes = stackalloc byte[PayloadLength];
        RandomNumberGenerator.Fill(bytes);

        Span<char> chars = stackalloc char[PayloadLength];
        for (var index = 0; index < bytes.Length; index++)
        {
            // Keeps the low five bits, giving an index from 0 to 31. Because 256 byte values
            // divide evenly by 32, each character is equally likely.
            chars[index] = Alphabet[bytes[index] & 31];
        }

        var normalized = LicenseConstants.ActivationKeyPrefix + new string(chars);
        return FormatNormalized(normalized);
    }

    /// <summary>
    /// Drops every non-alphanumeric character and uppercases the rest, so "ffp1-abcd-..." and
    /// "FFP1ABCD..." normalize alike. The result must be the 4-character prefix plus 24 payload
    /// characters, 28 in all, and the prefix is skipped before the alphabet check.
    /// </summary>
    public static string Normalize(string? value)
    {
        var normalized = new string((value ?? string.Empty)
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());

        if (normalized.Length != LicenseConstants.ActivationKeyPrefix.Length + PayloadLength
            || !normalized.StartsWith(LicenseConstants.ActivationKeyPrefix, StringComparison.Ordinal)
            || normalized.Skip(LicenseConstants.ActivationKeyPrefix.Length).Any(character => !Alphabet.Contains(character)))
        {
            throw new InvalidDataException("The activation key format is invalid.");
        }

        return normalized;
    }

    public static string Format(string? value) => FormatNormalized(Normalize(value));

    /// <summary>
    /// Hashes the normalized form, so differently dashed or cased spellings of one key share a
    /// fingerprint. An invalid key throws InvalidDataException.
    /// </summary>
    public static string Fingerprint(string? value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Normalize(value))));

    public static bool FixedTimeFingerprintEquals(string activationKey, string expectedFingerprint)
    {
        try
        {
            // Comparing decoded bytes makes the hex case of expectedFingerprint irrelevant. The
            // fixed-time comparison does not reveal how many leading bytes matched. An invalid key
            // or a non-hex expected value returns false.
            var actual = Convert.FromHexString(Fingerprint(activationKey));
            var expected = Convert.FromHexString(expectedFingerprint);
            return actual.Length == expected.Length && CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException)
        {
            return false;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    public static string Mask(string? value)
    {
        var normalized = Normalize(value);
        return LicenseConstants.ActivationKeyPrefix + "-••••-••••-••••-••••-••••-" + normalized[^4..];
    }

    /// <summary>
    /// Requires the prefix followed by exactly 24 characters, which it splits into six groups of
    /// four. A shorter input makes Substring throw.
    /// </summary>
    private static string FormatNormalized(string normalized)
    {
        var payload = normalized[LicenseConstants.ActivationKeyPrefix.Length..];
        return LicenseConstants.ActivationKeyPrefix + "-" + string.Join('-', Enumerable.Range(0, 6)
            .Select(index => payload.Substring(index * 4, 4)));
    }
}

public static class DeviceIdentity
{
    public static string GetDeviceId()
    {
        var machineGuid = ReadMachineGuid();
        var source = "FieldFindings|v1|" + machineGuid;
        // Hashing the GUID with a fixed label gives a 64-character uppercase hex ID instead of the
        // raw registry value.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
    }

    public static string GetDisplayDeviceId()
    {
        var id = GetDeviceId();
        // Uses only the first 32 of the 64 hex characters, in eight groups of four, so this text
        // never equals the real ID.
        return string.Join("-", Enumerable.Range(0, 8)
            .Select(i => id.Substring(i * 4, 4)));
    }

    private static string ReadMachineGuid()
    {
        if (OperatingSystem.IsWindows())
        {
            // Tries the 64-bit registry view first, then the 32-bit one. Any exception while
            // reading a view is swallowed and the next view is tried.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", writable: false);
                    var value = Convert.ToString(key?.GetValue("MachineGuid"));
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
                catch
                {
                    // Fall back to a hashed installation/computer fingerprint.
                }
            }
        }

        // Reached off Windows, or when no view yields a value. The ID then changes whenever the
        // machine name, OS version string or system directory changes.
        var fallback = $"{Environment.MachineName}|{Environment.OSVersion.VersionString}|{Environment.SystemDirectory}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fallback)));
    }
}

public static class ActivationRequestFactory
{
    public static ActivationRequest Create(
        string applicationVersion,
        string customerName,
        string organization,
        string customerEmail,
        string activationKey)
        => new()
        {
            RequestId = NewRequestId(),
            ApplicationVersion = applicationVersion.Trim(),
            CustomerName = IdentityNormalization.NormalizeName(customerName),
            Organization = (organization ?? string.Empty).Trim(),
            CustomerEmail = IdentityNormalization.NormalizeEmail(customerEmail),
            ActivationKeyFingerprint = ActivationKeyUtility.Fingerprint(activationKey),
            DeviceId = DeviceIdentity.GetDeviceId(),
            DeviceName = Environment.MachineName,
            RequestedUtc = UtcNowText()
        };

    public static OnlineActivationRequest CreateOnline(
        string applicationVersion,
        string purchaserEmail,
        string activationKey)
        => new()
        {
            RequestId = NewRequestId(),
            ApplicationVersion = applicationVersion.Trim(),
            ActivationKey = ActivationKeyUtility.Format(activationKey),
            PurchaserEmail = IdentityNormalization.NormalizeEmail(purchaserEmail),
            DeviceId = DeviceIdentity.GetDeviceId(),
            DeviceName = Environment.MachineName,
            RequestedUtc = UtcNowText()
        };

    private static string NewRequestId()
        => $"FFR-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}".ToUpperInvariant();

    /// <summary>
    /// The format matches the pattern in LicenseValidator.TryParseUtc, which checks payload
    /// timestamps against that exact pattern.
    /// </summary>
    private static string UtcNowText()
        => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
}
