/*
 * Defines the JSON shapes exchanged between the application, the activation service and the
 * license file, plus the result type that validation returns. Explicit property orders fix where
 * each property appears in serialized output. This matters most for LicensePayload, because its
 * compact serialization is the signed message. Request defaults match the values in
 * LicenseConstants, and timestamps travel as text in the yyyy-MM-dd'T'HH:mm:ss'Z' form.
 */
using System.Text.Json.Serialization;

namespace FieldFindings.Licensing;

/// <summary>
/// File-based request. It carries only the fingerprint of the activation key, never the key itself,
/// along with the normalized customer identity and the device ID filled in by
/// ActivationRequestFactory.Create.
/// </summary>
public sealed class ActivationRequest
{
    [JsonPropertyOrder(0)] public int SchemaVersion { get; set; } = 2;
    [JsonPropertyOrder(1)] public string RequestId { get; set; } = string.Empty;
    [JsonPropertyOrder(2)] public string Product { get; set; } = "FieldFindings Professional";
    [JsonPropertyOrder(3)] public string Edition { get; set; } = "Professional";
    [JsonPropertyOrder(4)] public int MajorVersion { get; set; } = 1;
    [JsonPropertyOrder(5)] public string ApplicationVersion { get; set; } = string.Empty;
    [JsonPropertyOrder(6)] public string CustomerName { get; set; } = string.Empty;
    [JsonPropertyOrder(7)] public string Organization { get; set; } = string.Empty;
    [JsonPropertyOrder(8)] public string CustomerEmail { get; set; } = string.Empty;
    [JsonPropertyOrder(9)] public string ActivationKeyFingerprint { get; set; } = string.Empty;
    [JsonPropertyOrder(10)] public string DeviceId { get; set; } = string.Empty;
    [JsonPropertyOrder(11)] public string DeviceName { get; set; } = string.Empty;
    [JsonPropertyOrder(12)] public string RequestedUtc { get; set; } = string.Empty;
}

/// <summary>
/// Online request. Unlike the file request, it carries the formatted activation key itself, for
/// example FFP1-ABCD-EFGH-JKLM-NPQR-STUV-WXYZ, and only the purchaser email as identity.
/// </summary>
public sealed class OnlineActivationRequest
{
    [JsonPropertyOrder(0)] public int SchemaVersion { get; set; } = 2;
    [JsonPropertyOrder(1)] public string RequestId { get; set; } = string.Empty;
    [JsonPropertyOrder(2)] public string Product { get; set; } = "FieldFindings Professional";
    [JsonPropertyOrder(3)] public string Edition { get; set; } = "Professional";
    [JsonPropertyOrder(4)] public int MajorVersion { get; set; } = 1;
    [JsonPropertyOrder(5)] public string ApplicationVersion { get; set; } = string.Empty;
    [JsonPropertyOrder(6)] public string ActivationKey { get; set; } = string.Empty;
    [JsonPropertyOrder(7)] public string PurchaserEmail { get; set; } = string.Empty;
    [JsonPropertyOrder(8)] public string DeviceId { get; set; } = string.Empty;
    [JsonPropertyOrder(9)] public string DeviceName { get; set; } = string.Empty;
    [JsonPropertyOrder(10)] public string RequestedUtc { get; set; } = string.Empty;
}

/// <summary>
/// License is nullable, so callers must check it before use.
/// </summary>
public sealed class OnlineActivationResponse
{
    public bool Success { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public SignedLicense? License { get; set; }
}

/// <summary>
/// Names the license to release by LicenseId, together with the key, email and device ID.
/// </summary>
public sealed class OnlineDeactivationRequest
{
    [JsonPropertyOrder(0)] public int SchemaVersion { get; set; } = 2;
    [JsonPropertyOrder(1)] public string ActivationKey { get; set; } = string.Empty;
    [JsonPropertyOrder(2)] public string PurchaserEmail { get; set; } = string.Empty;
    [JsonPropertyOrder(3)] public string LicenseId { get; set; } = string.Empty;
    [JsonPropertyOrder(4)] public string DeviceId { get; set; } = string.Empty;
    [JsonPropertyOrder(5)] public string RequestedUtc { get; set; } = string.Empty;
}

public sealed class OnlineDeactivationResponse
{
    public bool Success { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// The signed content of a license. Adding, removing, renaming or reordering a property changes the
/// canonical bytes and invalidates licenses signed earlier.
/// </summary>
public sealed class LicensePayload
{
    [JsonPropertyOrder(0)] public int SchemaVersion { get; set; } = 2;
    [JsonPropertyOrder(1)] public string LicenseId { get; set; } = string.Empty;
    [JsonPropertyOrder(2)] public string ActivationId { get; set; } = string.Empty;
    [JsonPropertyOrder(3)] public string Product { get; set; } = "FieldFindings Professional";
    [JsonPropertyOrder(4)] public string Edition { get; set; } = "Professional";
    [JsonPropertyOrder(5)] public int MajorVersion { get; set; } = 1;
    [JsonPropertyOrder(6)] public string LicenseType { get; set; } = "Perpetual";
    [JsonPropertyOrder(7)] public string CustomerName { get; set; } = string.Empty;
    [JsonPropertyOrder(8)] public string Organization { get; set; } = string.Empty;
    [JsonPropertyOrder(9)] public string CustomerEmail { get; set; } = string.Empty;
    [JsonPropertyOrder(10)] public string PurchaseReference { get; set; } = string.Empty;
    /// <summary>
    /// Uppercase hex SHA-256 of the normalized key, as produced by
    /// ActivationKeyUtility.Fingerprint. LicenseValidator requires exactly 64 hex characters here.
    /// </summary>
    [JsonPropertyOrder(11)] public string ActivationKeyFingerprint { get; set; } = string.Empty;
    [JsonPropertyOrder(12)] public string DeviceId { get; set; } = string.Empty;
    [JsonPropertyOrder(13)] public int DeviceNumber { get; set; } = 1;
    [JsonPropertyOrder(14)] public int DeviceLimit { get; set; } = 1;
    [JsonPropertyOrder(15)] public string ActivationMethod { get; set; } = "Online";
    [JsonPropertyOrder(16)] public string IssuedUtc { get; set; } = string.Empty;
    /// <summary>
    /// Null or blank means no expiry. Because nulls are never omitted, a null value is still
    /// written as "expiresUtc":null and is part of the signed bytes.
    /// </summary>
    [JsonPropertyOrder(17)] public string? ExpiresUtc { get; set; }
    [JsonPropertyOrder(18)] public string Issuer { get; set; } = "Morgan Halloway";
    [JsonPropertyOrder(19)] public string PublicKeyFingerprint { get; set; } = string.Empty;
}

/// <summary>
/// Envelope stored in the license file. Verify checks SchemaVersion and SignatureAlgorithm here in
/// addition to the signature over Payload.
/// </summary>
public sealed class SignedLicense
{
    [JsonPropertyOrder(0)] public int SchemaVersion { get; set; } = 2;
    [JsonPropertyOrder(1)] public string SignatureAlgorithm { get; set; } = LicenseConstants.SignatureAlgorithm;
    /// <summary>
    /// Defaults to an empty payload, but JSON containing "payload": null sets it to null, which
    /// LicenseCrypto.Verify rejects.
    /// </summary>
    [JsonPropertyOrder(2)] public LicensePayload Payload { get; set; } = new();
    [JsonPropertyOrder(3)] public string SignatureBase64 { get; set; } = string.Empty;
}

public sealed class LicenseValidationResult
{
    public bool IsValid { get; init; }
    public string Message { get; init; } = string.Empty;
    public LicensePayload? Payload { get; init; }

    /// <summary>
    /// A valid result carries the payload; Invalid leaves Payload null and sets only the message.
    /// </summary>
    public static LicenseValidationResult Valid(LicensePayload payload) => new()
    {
        IsValid = true,
        Message = "The license is valid for this computer.",
        Payload = payload
    };

    public static LicenseValidationResult Invalid(string message) => new()
    {
        IsValid = false,
        Message = message
    };
}
