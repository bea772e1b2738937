/*
 * Checks TrialService's 14-day trial, which depends on a first-run time stored in trial.json under
 * UserStateRoot, and TrialLaunchTelemetryService's consent record kept in a JSON file beside it.
 * Tests either let Evaluate create the record or write one by hand, placing the first run in the
 * past, in the future or in an unreadable state.
 */
using System.Text.Json;
using DorviTra.Services;

namespace DorviTra.Tests;

public class TrialTests : IsolatedTest
{
    private static string TrialRecord => Path.Combine(TrialService.UserStateRoot, "trial.json");
    private static string TelemetryRecord => Path.Combine(TrialService.UserStateRoot, "first-launch-telemetry-v2.json");

    [Fact]
    public void TheFirstRunStartsA14DayTrialThatLaterRunsContinue()
    {
        var first = TrialService.Evaluate();
        Assert.True(first.IsActive);
        Assert.True(first.WasCreatedNow);
        Assert.Equal(TimeSpan.FromDays(14), first.ExpiresUtc - first.FirstRunUtc);

        var later = TrialService.Evaluate();
        Assert.True(later.IsActive);
        Assert.False(later.WasCreatedNow);
        // A second Evaluate reads the stored record instead of starting a new trial.
        Assert.Equal(first.FirstRunUtc, later.FirstRunUtc);
    }

    [Theory]
    [InlineData(-13, true)]
    [InlineData(-15, false)]
    [InlineData(2, false)]
    public void TheRecordedFirstRunDecidesWhetherTheTrialIsActive(int firstRunDaysFromNow, bool active)
    {
        Directory.CreateDirectory(TrialService.UserStateRoot);
        File.WriteAllText(TrialRecord, JsonSerializer.Serialize(new { FirstRunUtc = DateTime.UtcNow.AddDays(firstRunDaysFromNow) }));

        var trial = TrialService.Evaluate();

        Assert.Equal(active, trial.IsActive);
        Assert.False(trial.WasCreatedNow);
    }

    [Fact]
    public void ADamagedTrialRecordEndsTheTrial()
    {
        Directory.CreateDirectory(TrialService.UserStateRoot);
        // An unreadable record is expected to end the trial, not to start a fresh one.
        File.WriteAllText(TrialRecord, "{ not json");

        Assert.False(TrialService.Evaluate().IsActive);
    }

    [Fact]
    public void TelemetryIsStagedOnlyForANewTrialAndKeepsTheFirstDecision()
    {
        // A trial that was not created on this run stages nothing, so no consent prompt is needed.
        var existing = new TrialStatus { IsActive = true, WasCreatedNow = false };
        TrialLaunchTelemetryService.StageTrialInitialized(existing);
        Assert.False(TrialLaunchTelemetryService.NeedsConsentPrompt());

        var created = TrialService.Evaluate();
        TrialLaunchTelemetryService.StageTrialInitialized(created);
        Assert.True(TrialLaunchTelemetryService.NeedsConsentPrompt());

        // The decline is recorded first, and the later opt-in and re-staging must not overturn it:
        // consent stays false and no event id is assigned.
        TrialLaunchTelemetryService.RecordExplicitDecline();
        TrialLaunchTelemetryService.RecordExplicitOptIn(created);
        TrialLaunchTelemetryService.StageTrialInitialized(created);

        Assert.False(TrialLaunchTelemetryService.NeedsConsentPrompt());
        using var record = JsonDocument.Parse(File.ReadAllText(TelemetryRecord));
        Assert.False(record.RootElement.GetProperty("ConsentGranted").GetBoolean());
        Assert.Equal("", record.RootElement.GetProperty("EventId").GetString());
    }

    [Fact]
    public void AnOptInGrantsConsentWithAnEventIdAndEndsThePrompt()
    {
        var created = TrialService.Evaluate();
        TrialLaunchTelemetryService.StageTrialInitialized(created);

        TrialLaunchTelemetryService.RecordExplicitOptIn(created);

        Assert.False(TrialLaunchTelemetryService.NeedsConsentPrompt());
        using var record = JsonDocument.Parse(File.ReadAllText(TelemetryRecord));
        Assert.True(record.RootElement.GetProperty("ConsentGranted").GetBoolean());
        // Opting in assigns a 24-character lower-case hex event id, and the event is recorded as
        // not yet sent.
        Assert.Matches("^[a-f0-9]{24}$", record.RootElement.GetProperty("EventId").GetString());
        Assert.False(record.RootElement.GetProperty("Sent").GetBoolean());
    }
}
