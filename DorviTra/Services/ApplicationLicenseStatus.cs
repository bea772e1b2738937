/*
 * Records the outcome of a license check: whether it passed, a message, the parsed license
 * payload, and the file path, device id and key fingerprint it used.
 */
using FieldFindings.Licensing;
using System.Net.Http;
using System.Text.Json;

namespace DorviTra.Services;

public sealed class ApplicationLicenseStatus
{
    public bool IsValid { get; init; }
    public string Message { get; init; } = string.Empty;
    public LicensePayload? License { get; init; }
    public string LicenseFilePath { get; init; } = string.Empty;
    public string DeviceId { get; init; } = string.Empty;
    public string PublicKeyFingerprint { get; init; } = string.Empty;
}
