/*
 * Keeps a signed, device-bound license file on this computer: it reads and verifies the installed
 * license, installs licenses from an online activation service or from an imported file, and
 * removes a license after online deactivation. Both install paths verify the signed license
 * against the embedded public key and this computer's device ID before writing it, write through a
 * temporary ".new" file and a move, then call Refresh to rebuild the status. A separate JSON
 * record of hashed deactivation markers lets Refresh reject an old copy of a license deactivated
 * here; activation clears the matching marker and deactivation adds one.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using FieldFindings.Licensing;

namespace DorviTra.Services;

/// <summary>
/// Installs and validates FieldFindings Professional licenses on the local computer.
/// </summary>
public static class LicenseService
{
    /// <summary>
    /// Base64 public key decoded and passed to LicenseValidator.Validate in both Refresh and
    /// ValidateForThisComputer, so the installed-file check and the pre-install check use the same
    /// key.
    /// </summary>
    private const string LicensePublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYmpuSfE2Xo1dllPE1m7vPsO8PgNWgNovmRHNC5X+05ac22zMQokeewwX31XIs3e1mOruyCsu7IU1Ie4lRduR/Q==";

    /// <summary>
    /// Lock taken by Refresh, ClearLocalDeactivationMarker, RecordLocalDeactivation and
    /// DeleteInstalledLicense around their file access.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// One client is shared by activation and deactivation. When the 25-second timeout fires, the
    /// call fails with OperationCanceledException while the caller's token is not cancelled, which
    /// the catch filters below turn into a timeout message.
    /// </summary>
    private static readonly HttpClient ActivationClient = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// Holds the status Refresh last built and returned; DeleteInstalledLicense resets it to null.
    /// </summary>
    private static ApplicationLicenseStatus? cachedStatus;

    /// <summary>
    /// The folder override applies only when FIELDFINDINGS_LOCAL_TEST_MODE is exactly "1" (ordinal
    /// comparison) and FIELDFINDINGS_LICENSE_ROOT is not blank; that path is then made absolute.
    /// Otherwise the per-user local application data folder is used. Environment variables are
    /// re-read on every access.
    /// </summary>
    public static string LicenseRoot =>
        string.Equals(
            Environment.GetEnvironmentVariable("FIELDFINDINGS_LOCAL_TEST_MODE"),
            "1",
            StringComparison.Ordinal)
        && !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("FIELDFINDINGS_LICENSE_ROOT"))
            ? Path.GetFullPath(Environment.GetEnvironmentVariable("FIELDFINDINGS_LICENSE_ROOT")!)
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FieldFindingsProfessional",
                "Licensing");

    /// <summary>
    /// Derived from LicenseRoot, so it follows the test-mode override.
    /// </summary>
    public static string LicenseFile => Path.Combine(LicenseRoot, "FieldFindings.license");

    /// <summary>
    /// Holds a JSON array of SHA-256 hex markers written by RecordLocalDeactivation and read by
    /// IsLocallyDeactivated.
    /// </summary>
    public static string LocalDeactivationRecordFile =>
        Path.Combine(LicenseRoot, "deactivated-licenses.json");

    /// <summary>
    /// Folder under the user's Documents; nothing here creates it.
    /// </summary>
    public static string DefaultRequestFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "FieldFindings Activation Requests");

    /// <summary>
    /// Every read calls Refresh, so the file is re-read and re-validated from disk each time.
    /// </summary>
    public static ApplicationLicenseStatus CurrentStatus => Refresh();

    public static bool IsOnlineActivationConfigured
    {
        get
        {
            try
            {
                // Non-production mode keeps a ".invalid" host from throwing, so the host test
                // below can return false instead.
                var configured = GetActivationBaseUri(requireProductionEndpoint: false);
                return (configured.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) || configured.IsLoopback)
                    && !configured.Host.EndsWith(".invalid", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any failure, such as a malformed FIELDFINDINGS_ACTIVATION_URL or a non-HTTPS,
                // non-loopback address, reports not configured.
                return false;
            }
        }
    }

    /// <summary>
    /// Under the lock it makes sure the folder exists, reads the device ID, then builds one of
    /// three statuses: not activated when no file exists, the validator's verdict, or an
    /// unreadable-license status when anything in the try block throws. Each status carries the
    /// file path, device ID and fingerprint.
    /// </summary>
    public static ApplicationLicenseStatus Refresh()
    {
        lock (SyncRoot)
        {
            Directory.CreateDirectory(LicenseRoot);
            var deviceId = DeviceIdentity.GetDeviceId();

            // Copied unchanged into each status built below.
            var publicKeyFingerprint = "860012CFE61F803060B553971166E43B2F486E8AA061EA9ECB83516D88F62699";

            if (!File.Exists(LicenseFile))
            {
                cachedStatus = new ApplicationLicenseStatus
                {
                    IsValid = false,
                    Message = "FieldFindings Professional has not been activated on this computer.",
                    LicenseFilePath = LicenseFile,
                    DeviceId = deviceId,
                    PublicKeyFingerprint = publicKeyFingerprint
                };

                return cachedStatus;
            }

            try
            {
                var json = File.ReadAllText(LicenseFile);

                var signedLicense =
                    LicenseCodec.DeserializeSignedLicense(json);

                // Verifies the signature with the embedded key and matches the license to this
                // computer's device ID, using the same arguments as ValidateForThisComputer.
                var result = LicenseValidator.Validate(
                    signedLicense,
                    Convert.FromBase64String(LicensePublicKey),
                    deviceId,
                    1);

                // A license that passes signature and device checks is still rejected when its
                // marker is in the deactivation record, so restoring a backed-up copy after
                // deactivation does not revive it. An unreadable record also counts as
                // deactivated.
                if (result.IsValid && result.Payload is not null && IsLocallyDeactivated(result.Payload))
                {
                    result = LicenseValidationResult.Invalid(
                        "This license was deactivated on this computer and cannot be restored from an old copy. Activate again with the purchaser credentials.");
                }

                cachedStatus = new ApplicationLicenseStatus
                {
                    IsValid = result.IsValid,
                    Message = result.Message,
                    License = result.Payload,
                    LicenseFilePath = LicenseFile,
                    DeviceId = deviceId,
                    PublicKeyFingerprint = publicKeyFingerprint
                };
            }
            catch (Exception exception)
            {
                // Failures in reading, deserializing, key decoding or validation become an invalid
                // status instead of an exception; failures in CreateDirectory or GetDeviceId above
                // still propagate.
                cachedStatus = new ApplicationLicenseStatus
                {
                    IsValid = false,
                    Message =
                        "The installed license could not be read: "
                        + GetInnermostMessage(exception),
                    LicenseFilePath = LicenseFile,
                    DeviceId = deviceId,
                    PublicKeyFingerprint = publicKeyFingerprint
                };
            }

            return cachedStatus;
        }
    }

    /// <summary>
    /// Steps in order: resolve the endpoint (throws before any network traffic if unusable), post
    /// the request, check the envelope, verify the returned license locally, clear its deactivation
    /// marker, install it, and return a fresh status.
    /// </summary>
    public static async Task<ApplicationLicenseStatus> ActivateOnlineAsync(
        string activationKey,
        string purchaserEmail,
        CancellationToken cancellationToken = default)
    {
        var activationBaseUri =
            GetActivationBaseUri(requireProductionEndpoint: true);

        var request = ActivationRequestFactory.CreateOnline(
            AppInfo.Version,
            purchaserEmail,
            activationKey);

        OnlineActivationResponse? envelope;

        try
        {
            using var response = await ActivationClient.PostAsJsonAsync(
                new Uri(activationBaseUri, "api/v1/activate"),
                request,
                LicenseCodec.ApiJsonOptions,
                cancellationToken);

            envelope = await ReadActivationEnvelopeAsync(
                response,
                cancellationToken);
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller's token is not cancelled, that is, when the HttpClient
            // timeout fired; a real caller cancellation propagates unchanged.
            throw new InvalidOperationException(
                "The activation service did not respond in time. Check the internet connection or use file activation.");
        }
        catch (HttpRequestException exception)
        {
            throw new InvalidOperationException(
                "The activation service could not be reached. "
                + GetInnermostMessage(exception)
                + " Use file activation if the problem continues.");
        }

        // Success must be exactly true and a license present; the server's message is shown when
        // it sent one, otherwise a generic text.
        if (envelope?.Success != true || envelope.License is null)
        {
            throw new InvalidDataException(
                envelope?.Message
                ?? "The activation service returned an invalid response.");
        }

        // The server's license is checked with the same key and device ID before anything is
        // written, so a response signed wrongly or issued for another device is never installed.
        var validation = ValidateForThisComputer(envelope.License);

        if (!validation.IsValid)
        {
            throw new InvalidDataException(
                "The activation service returned a license that failed local verification: "
                + validation.Message);
        }

        // Must run before install: the marker hashes license ID, activation ID and device ID, and
        // a leftover matching marker would make the Refresh below reject this license. An
        // IOException here stops activation before installing.
        ClearLocalDeactivationMarker(envelope.License.Payload);
        InstallSignedLicense(envelope.License);
        return Refresh();
    }

    /// <summary>
    /// Requires a currently valid installed license and server confirmation; any failure before
    /// confirmation leaves the license file in place.
    /// </summary>
    public static async Task DeactivateOnlineAsync(
        string activationKey,
        string purchaserEmail,
        CancellationToken cancellationToken = default)
    {
        var status = Refresh();

        if (!status.IsValid || status.License is null)
        {
            throw new InvalidOperationException(
                "This computer does not have a valid installed license to deactivate.");
        }

        var activationBaseUri =
            GetActivationBaseUri(requireProductionEndpoint: true);

        var request = new OnlineDeactivationRequest
        {
            ActivationKey =
                ActivationKeyUtility.Format(activationKey),

            PurchaserEmail =
                IdentityNormalization.NormalizeEmail(purchaserEmail),

            LicenseId =
                status.License.LicenseId,

            DeviceId =
                DeviceIdentity.GetDeviceId(),

            RequestedUtc =
                DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")
        };

        OnlineDeactivationResponse? envelope;

        try
        {
            using var response = await ActivationClient.PostAsJsonAsync(
                new Uri(activationBaseUri, "api/v1/deactivate"),
                request,
                LicenseCodec.ApiJsonOptions,
                cancellationToken);

            // Only timeouts and HttpRequestException are translated here; a body that is not valid
            // JSON throws JsonException to the caller.
            envelope = await response.Content.ReadFromJsonAsync<
                OnlineDeactivationResponse>(
                LicenseCodec.ApiJsonOptions,
                cancellationToken);
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            throw new InvalidOperationException(
                "The activation service did not respond in time. The installed license was not removed.");
        }
        catch (HttpRequestException exception)
        {
            throw new InvalidOperationException(
                "The activation service could not be reached. "
                + GetInnermostMessage(exception)
                + " The installed license was not removed.");
        }

        // A null envelope or any Success other than true throws before local files change.
        if (envelope?.Success != true)
        {
            throw new InvalidDataException(
                envelope?.Message
                ?? "The activation service did not confirm deactivation.");
        }

        try
        {
            // The marker lets Refresh reject a later restore of the file deleted below.
            RecordLocalDeactivation(status.License);
        }
        catch (IOException)
        {
            // Server deactivation has succeeded. Do not restore the installed license
            // merely because the optional offline safety marker could not be written.
        }
        catch (UnauthorizedAccessException)
        {
            // See the IOException rationale above.
        }

        // Also clears cachedStatus; no Refresh follows, so the next CurrentStatus read reports not
        // activated.
        DeleteInstalledLicense();
    }

    /// <summary>
    /// Only the name is checked here. The parent folder is created, any existing file at the path
    /// is overwritten, the JSON is written as UTF-8 without a byte order mark, and the absolute
    /// path is returned.
    /// </summary>
    public static string CreateActivationRequest(
        string customerName,
        string organization,
        string customerEmail,
        string activationKey,
        string outputPath)
    {
        if (string.IsNullOrWhiteSpace(customerName))
        {
            throw new InvalidDataException(
                "Enter the licensed user's full name.");
        }

        var request = ActivationRequestFactory.Create(
            AppInfo.Version,
            customerName,
            organization,
            customerEmail,
            activationKey);

        var fullPath = Path.GetFullPath(outputPath);

        Directory.CreateDirectory(
            Path.GetDirectoryName(fullPath)!);

        File.WriteAllText(
            fullPath,
            LicenseCodec.SerializeActivationRequest(request),
            new UTF8Encoding(false));

        return fullPath;
    }

    /// <summary>
    /// Unlike Refresh, an invalid license throws with the validator's message and nothing is
    /// written. The deactivation marker is not cleared, so importing a license deactivated here
    /// installs it but Refresh still reports it invalid.
    /// </summary>
    public static ApplicationLicenseStatus ImportLicense(
        string sourcePath)
    {
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException(
                "The selected license file was not found.",
                sourcePath);
        }

        var json = File.ReadAllText(sourcePath);

        var signedLicense =
            LicenseCodec.DeserializeSignedLicense(json);

        var result =
            ValidateForThisComputer(signedLicense);

        if (!result.IsValid)
        {
            throw new InvalidDataException(
                result.Message);
        }

        InstallSignedLicense(signedLicense);

        return Refresh();
    }

    public static void OpenLicenseFolder()
    {
        Directory.CreateDirectory(LicenseRoot);

        // Shell execution opens the folder in the system's file browser instead of trying to run
        // the path as a program.
        Process.Start(new ProcessStartInfo(LicenseRoot)
        {
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Blank values and values shorter than 32 characters come back unchanged. Otherwise the first
    /// 32 characters are split into eight groups of four, e.g. "0123456789ABCDEF0123456789ABCDEF"
    /// becomes "0123-4567-89AB-CDEF-0123-4567-89AB-CDEF"; characters past 32 are dropped.
    /// </summary>
    public static string FormatDeviceId(string value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || value.Length < 32)
        {
            return value;
        }

        return string.Join(
            "-",
            Enumerable.Range(0, 8)
                .Select(index => value.Substring(index * 4, 4)));
    }

    private static Uri GetActivationBaseUri(
        bool requireProductionEndpoint = false)
    {
        var configured =
            Environment.GetEnvironmentVariable(
                "FIELDFINDINGS_ACTIVATION_URL");

        if (string.IsNullOrWhiteSpace(configured))
        {
            configured =
                "https://licensing-service.example/";
        }

        if (!Uri.TryCreate(
                configured,
                UriKind.Absolute,
                out var uri))
        {
            throw new InvalidOperationException(
                "The FieldFindings activation service address is invalid.");
        }

        if (!uri.Scheme.Equals(
                Uri.UriSchemeHttps,
                StringComparison.OrdinalIgnoreCase)
            && !uri.IsLoopback)
        {
            throw new InvalidOperationException(
                "The FieldFindings activation service must use HTTPS.");
        }

        if (requireProductionEndpoint
            && uri.Host.EndsWith(
                ".invalid",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Online activation is not configured in this development build. Use file activation or configure the owner activation endpoint.");
        }

        return new Uri(
            uri.AbsoluteUri.EndsWith('/')
                ? uri.AbsoluteUri
                : uri.AbsoluteUri + "/",
            UriKind.Absolute);
    }

    /// <summary>
    /// Same check as Refresh but without the local deactivation lookup, reading the device ID fresh
    /// on each call.
    /// </summary>
    private static LicenseValidationResult ValidateForThisComputer(
        SignedLicense signedLicense)
    {
        var result = LicenseValidator.Validate(
            signedLicense,
            Convert.FromBase64String(LicensePublicKey),
            DeviceIdentity.GetDeviceId(),
            1);

        return result;
    }

    private static void InstallSignedLicense(
        SignedLicense signedLicense)
    {
        Directory.CreateDirectory(LicenseRoot);

        // Writing to a ".new" file and moving it over the old one keeps a failed write from
        // damaging the installed license; a leftover ".new" file is overwritten next time.
        var temporaryPath = LicenseFile + ".new";

        var json =
            LicenseCodec.SerializeSignedLicense(signedLicense);

        File.WriteAllText(
            temporaryPath,
            json,
            new UTF8Encoding(false));

        File.Move(
            temporaryPath,
            LicenseFile,
            overwrite: true);
    }

    /// <summary>
    /// A damaged or unreadable record (JsonException or IOException) counts as deactivated; a
    /// record containing JSON null is treated as empty.
    /// </summary>
    private static bool IsLocallyDeactivated(LicensePayload payload)
    {
        try
        {
            if (!File.Exists(LocalDeactivationRecordFile))
            {
                return false;
            }

            var records = JsonSerializer.Deserialize<HashSet<string>>(
                File.ReadAllText(LocalDeactivationRecordFile))
                ?? new HashSet<string>(StringComparer.Ordinal);

            return records.Contains(CreateDeactivationMarker(payload));
        }
        catch (JsonException)
        {
            return true;
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>
    /// Does nothing when the record file is absent. A damaged record is replaced by an empty set,
    /// so the whole record is rewritten empty. Read and write failures other than JsonException
    /// propagate.
    /// </summary>
    private static void ClearLocalDeactivationMarker(LicensePayload payload)
    {
        lock (SyncRoot)
        {
            if (!File.Exists(LocalDeactivationRecordFile))
            {
                return;
            }

            HashSet<string> records;
            try
            {
                records = JsonSerializer.Deserialize<HashSet<string>>(
                    File.ReadAllText(LocalDeactivationRecordFile))
                    ?? new HashSet<string>(StringComparer.Ordinal);
            }
            catch (JsonException)
            {
                records = new HashSet<string>(StringComparer.Ordinal);
            }

            records.Remove(CreateDeactivationMarker(payload));

            var temporaryPath = LocalDeactivationRecordFile + ".new";
            File.WriteAllText(
                temporaryPath,
                JsonSerializer.Serialize(records),
                new UTF8Encoding(false));
            File.Move(temporaryPath, LocalDeactivationRecordFile, overwrite: true);
        }
    }

    private static void RecordLocalDeactivation(LicensePayload payload)
    {
        lock (SyncRoot)
        {
            Directory.CreateDirectory(LicenseRoot);

            HashSet<string> records;
            try
            {
                records = File.Exists(LocalDeactivationRecordFile)
                    ? JsonSerializer.Deserialize<HashSet<string>>(
                        File.ReadAllText(LocalDeactivationRecordFile))
                        ?? new HashSet<string>(StringComparer.Ordinal)
                    : new HashSet<string>(StringComparer.Ordinal);
            }
            catch (JsonException)
            {
                // If the local safety record is damaged and this device is leaving
                // the registered set, normalize it rather than refusing the
                // already-successful server deactivation.
                records = new HashSet<string>(StringComparer.Ordinal);
            }

            // Adding an existing marker leaves the set unchanged.
            records.Add(CreateDeactivationMarker(payload));

            // Trimming keeps the 100 largest markers in ordinal order, not the newest ones, so the
            // marker just added can itself be dropped once the record exceeds 100 entries.
            if (records.Count > 100)
            {
                records = new HashSet<string>(
                    records.OrderBy(value => value, StringComparer.Ordinal)
                        .TakeLast(100),
                    StringComparer.Ordinal);
            }

            // Same temporary-file-then-move write as InstallSignedLicense, so a failed write
            // leaves the previous record intact.
            var temporaryPath = LocalDeactivationRecordFile + ".new";
            File.WriteAllText(
                temporaryPath,
                JsonSerializer.Serialize(records),
                new UTF8Encoding(false));
            File.Move(temporaryPath, LocalDeactivationRecordFile, overwrite: true);
        }
    }

    private static string CreateDeactivationMarker(LicensePayload payload)
    {
        // The marker is the uppercase 64-character SHA-256 hex of
        // "LicenseId|ActivationId|DeviceId" in UTF-8, so a later activation with a different
        // activation ID produces a different marker and is not blocked.
        var material = $"{payload.LicenseId}|{payload.ActivationId}|{payload.DeviceId}";
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(material)));
    }

    private static void DeleteInstalledLicense()
    {
        lock (SyncRoot)
        {
            if (File.Exists(LicenseFile))
            {
                File.Delete(LicenseFile);
            }

            cachedStatus = null;
        }
    }

    /// <summary>
    /// A body that fails to parse as JSON becomes a failure envelope only when the HTTP status is
    /// unsuccessful, e.g. "Activation failed with server response 502 (Bad Gateway)."; on a success
    /// status the JsonException propagates. Error responses with a valid JSON body are parsed
    /// normally, so the server's own message is used.
    /// </summary>
    private static async Task<OnlineActivationResponse?> ReadActivationEnvelopeAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<OnlineActivationResponse>(
                LicenseCodec.ApiJsonOptions,
                cancellationToken);
        }
        catch (JsonException) when (!response.IsSuccessStatusCode)
        {
            return new OnlineActivationResponse
            {
                Success = false,
                Code = "http_error",
                Message = $"Activation failed with server response {(int)response.StatusCode} ({response.ReasonPhrase})."
            };
        }
    }

    private static string GetInnermostMessage(Exception exception)
    {
        // Walks to the deepest inner exception, whose message usually names the concrete cause,
        // such as a socket error wrapped inside HttpRequestException.
        while (exception.InnerException is not null)
        {
            exception = exception.InnerException;
        }

        return exception.Message;
    }
}
