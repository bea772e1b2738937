using System.Text.Json;

namespace DorviTra.Services;

public sealed class TrialStatus
{
    public bool IsActive { get; init; }
    /// <summary>
    /// True only on the run that created the trial record.
    /// </summary>
    public bool WasCreatedNow { get; init; }
    public DateTime FirstRunUtc { get; init; }
    public DateTime ExpiresUtc { get; init; }
}

/// <summary>
/// The 14-day trial runs from the first start on this user account. Its record lives in a fixed
/// per-user folder beside the licence folder.
/// </summary>
public static class TrialService
{
    private const int TrialDays = 14;

    public static string UserStateRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FieldFindingsProfessional",
        "State");

    private static string RecordPath => Path.Combine(UserStateRoot, "trial.json");

    private sealed class Record
    {
        public DateTime FirstRunUtc { get; set; }
    }

    /// <summary>
    /// A record that cannot be read ends the trial, and so does a first run that lies in the future
    /// of this computer's clock.
    /// </summary>
    public static TrialStatus Evaluate()
    {
        var now = DateTime.UtcNow;
        var created = !File.Exists(RecordPath);
        if (created)
        {
            Directory.CreateDirectory(UserStateRoot);
            File.WriteAllText(RecordPath, JsonSerializer.Serialize(new Record { FirstRunUtc = now }));
        }

        var firstRun = created ? now : ReadFirstRun();
        var expires = firstRun.AddDays(TrialDays);
        return new TrialStatus
        {
            IsActive = firstRun <= now && now < expires,
            WasCreatedNow = created,
            FirstRunUtc = firstRun,
            ExpiresUtc = expires
        };
    }

    private static DateTime ReadFirstRun()
    {
        try
        {
            var record = JsonSerializer.Deserialize<Record>(File.ReadAllText(RecordPath));
            return record is null ? DateTime.MinValue : record.FirstRunUtc.ToUniversalTime();
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return DateTime.MinValue;
        }
    }
}
