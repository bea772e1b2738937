using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DorviTra.Services;

/// <summary>
/// Optional, asynchronous first-launch reporting for a brand-new trial.
/// The first interface stages only a privacy prompt. A later explicit choice
/// retains an event id and dispatches the beacon from the bounded bootstrap.
/// </summary>
internal static class TrialLaunchTelemetryService
{
    private const int StateVersion = 2;
    private const string EventPrefix =
        "https://telemetry.example/_event/e/trial_first_launch/p/fieldfindings/t/trial_desktop/" +
        "s/_/m/desktop/c/_/r/_/f/_/pg/_/ct/optin_v1/sid/";

    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(6)
    };

    private static readonly SemaphoreSlim DispatchLock = new(1, 1);
    private static readonly Regex ValidEventId = new("^[a-f0-9]{24}$", RegexOptions.CultureInvariant);

    private static string RecordPath => Path.Combine(TrialService.UserStateRoot, "first-launch-telemetry-v2.json");

    private sealed class Record
    {
        public int Schema { get; set; }
        public bool PromptPending { get; set; }
        public bool ConsentGranted { get; set; }
        public bool Sent { get; set; }
        public string EventId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Stages a consent decision without retaining an event id until the
    /// customer explicitly accepts the optional report.
    /// </summary>
    public static void StageTrialInitialized(TrialStatus trial)
    {
        // Only a trial created during this launch is staged, so a restart of an existing trial
        // never prompts.
        if (!trial.IsActive || !trial.WasCreatedNow)
            return;

        try
        {
            // An existing record, including a decline, is never replaced, so a decision survives
            // later launches.
            if (File.Exists(RecordPath))
                return;

            // overwrite is false, so if another process created the record in the meantime, Move
            // throws. The exception is swallowed and the existing record is kept.
            WriteRecord(new Record
            {
                Schema = StateVersion,
                PromptPending = true
            }, overwrite: false);
        }
        catch
        {
            // Evaluation should remain quiet and must never admit telemetry by accident.
        }
    }

    /// <summary>
    /// True only while the first-run prompt has not recorded an explicit decision.
    /// </summary>
    public static bool NeedsConsentPrompt()
    {
        try
        {
            var record = ReadRecord();
            return record is not null &&
                   record.PromptPending &&
                   !record.ConsentGranted &&
                   !record.Sent;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Retains a purposeless decline tombstone and prevents any future prompt.
    /// </summary>
    public static void RecordExplicitDecline()
    {
        try
        {
            var record = ReadRecord();
            // A decline is recorded only while a prompt is pending and no consent is held.
            // Clearing PromptPending then stops NeedsConsentPrompt from ever returning true.
            if (record is null || !record.PromptPending || record.ConsentGranted)
                return;

            record.PromptPending = false;
            WriteRecord(record, overwrite: true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Records permission and creates a high-entropy event id. The network
    /// send is intentionally separate, so startup can return immediately.
    /// </summary>
    public static void RecordExplicitOptIn(TrialStatus trial)
    {
        if (!trial.IsActive)
            return;

        try
        {
            var record = ReadRecord();
            // Consent is granted at most once. Any state other than a fresh pending prompt leaves
            // the record unchanged.
            if (record is null || !record.PromptPending || record.ConsentGranted || record.Sent)
                return;

            // Twelve random bytes give 24 lowercase hex characters, which is exactly the shape
            // ValidEventId accepts at dispatch.
            record.EventId = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
            record.PromptPending = false;
            record.ConsentGranted = true;
            WriteRecord(record, overwrite: true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Dispatches the explicitly authorized first-run event. Success is
    /// one-way, while any non-204 response or transport failure is retried.
    /// </summary>
    public static async Task TryDispatchPendingAsync()
    {
        try
        {
            // Dispatches are serialised so concurrent callers cannot both send. If the wait fails,
            // the method returns before the finally block, so Release is never called without the
            // lock held.
            await DispatchLock.WaitAsync()
                .ConfigureAwait(false);
        }
        catch
        {
            return;
        }

        try
        {
            var currentRecord = ReadRecord();
            // Sending requires recorded consent, no pending prompt, no earlier success and a
            // well-formed id.
            if (currentRecord is null ||
                currentRecord.PromptPending ||
                !currentRecord.ConsentGranted ||
                currentRecord.Sent ||
                !ValidEventId.IsMatch(currentRecord.EventId))
            {
                return;
            }

            using var body = new ByteArrayContent(Array.Empty<byte>());

            using var response = await Client.PostAsync(
                    EventPrefix + currentRecord.EventId,
                    body)
                .ConfigureAwait(false);

            // Only 204 marks the event sent. Any other status leaves Sent false, so a later call
            // tries again.
            if (response.StatusCode != HttpStatusCode.NoContent)
                return;

            currentRecord.Sent = true;
            WriteRecord(currentRecord, overwrite: true);
        }
        catch
        {
        }
        finally
        {
            DispatchLock.Release();
        }
    }

    private static Record? ReadRecord()
    {
        if (!File.Exists(RecordPath))
            return null;

        try
        {
            var parsed = JsonSerializer.Deserialize<Record>(File.ReadAllText(RecordPath));
            // A record with a different schema reads as null, which makes every operation treat it
            // as no record.
            return parsed?.Schema == StateVersion ? parsed : null;
        }
        catch
        {
            return null;
        }
    }

    private static void WriteRecord(Record record, bool overwrite)
    {
        Directory.CreateDirectory(TrialService.UserStateRoot);
        // The record is written to a side file and then moved over the target, so readers see
        // either the old record or the complete new one.
        var temporaryPath = RecordPath + ".new";
        File.WriteAllText(
            temporaryPath,
            JsonSerializer.Serialize(record),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        File.Move(temporaryPath, RecordPath, overwrite);
    }
}
