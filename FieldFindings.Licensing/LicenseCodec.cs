/*
 * Turns the license types into JSON and back, and produces the exact bytes that are signed and
 * verified. Payloads are serialized compactly with camel-case names and every property written.
 * Activation requests and signed licenses are written indented for people to read, and all reading
 * uses the compact options.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FieldFindings.Licensing;

/// <summary>
/// Provides the stable JSON formatting used by the application and license tools.
/// Signatures are calculated from the payload serialization performed here, not
/// from arbitrary whitespace or external formatting.
/// </summary>
public static class LicenseCodec
{
    /// <summary>
    /// Changing any setting here changes the signed bytes, so every license signed before the
    /// change would fail verification.
    /// </summary>
    private static readonly JsonSerializerOptions CompactOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false
    };

    /// <summary>
    /// Copies every setting from CompactOptions, so the two option sets differ only in indentation.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedOptions = new(CompactOptions)
    {
        WriteIndented = true
    };

    public static JsonSerializerOptions ApiJsonOptions => CompactOptions;

    public static byte[] CanonicalPayloadBytes(LicensePayload payload)
    {
        var json = JsonSerializer.Serialize(payload, CompactOptions);
        return System.Text.Encoding.UTF8.GetBytes(json);
    }

    public static string SerializeActivationRequest(ActivationRequest request)
        => JsonSerializer.Serialize(request, IndentedOptions);

    public static ActivationRequest DeserializeActivationRequest(string json)
        => JsonSerializer.Deserialize<ActivationRequest>(json, CompactOptions)
           ?? throw new InvalidDataException("The activation request is empty or invalid.");

    public static string SerializeSignedLicense(SignedLicense license)
        => JsonSerializer.Serialize(license, IndentedOptions);

    /// <summary>
    /// Malformed JSON throws JsonException from the serializer. The JSON literal null deserializes
    /// to null and becomes InvalidDataException here.
    /// </summary>
    public static SignedLicense DeserializeSignedLicense(string json)
        => JsonSerializer.Deserialize<SignedLicense>(json, CompactOptions)
           ?? throw new InvalidDataException("The license file is empty or invalid.");

    /// <summary>
    /// Yields 64 uppercase hex characters. LicenseValidator compares this form ordinally against
    /// the payload's stored fingerprint.
    /// </summary>
    public static string PublicKeyFingerprint(byte[] publicKeyDer)
        => Convert.ToHexString(SHA256.HashData(publicKeyDer));
}
