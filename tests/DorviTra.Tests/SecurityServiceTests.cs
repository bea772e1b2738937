/*
 * Checks SecurityService password and recovery-key handling across a SettingsService save and load
 * in the isolated home, along with its append-only security log. SetPassword returns the recovery
 * key and turns security on in the settings it is given.
 */
using DorviTra.Services;

namespace DorviTra.Tests;

public class SecurityServiceTests : IsolatedTest
{
    [Fact]
    public void PasswordAndRecoveryKeyVerifyAfterSavingAndNeitherIsStoredInClear()
    {
        var settings = new AppSettings { BusinessName = "Harbor Risk", AutoLockMinutes = 5 };
        var recoveryKey = SecurityService.SetPassword(settings, "Correct Horse 42");
        SettingsService.Save(settings);

        var stored = File.ReadAllText(AppPaths.Settings);
        Assert.DoesNotContain("Correct Horse 42", stored);
        // Dashes are stripped from both sides so the key cannot pass unnoticed if it is stored
        // under a different grouping.
        Assert.DoesNotContain(recoveryKey.Replace("-", ""), stored.Replace("-", ""));

        var loaded = SettingsService.Load();
        Assert.Equal((true, "Harbor Risk", 5), (loaded.SecurityEnabled, loaded.BusinessName, loaded.AutoLockMinutes));
        Assert.True(SecurityService.Verify(loaded, "Correct Horse 42"));
        Assert.False(SecurityService.Verify(loaded, "correct horse 42"));
        // The recovery key is accepted lower-cased with spaces in place of dashes, while the
        // password check is case-sensitive.
        Assert.True(SecurityService.VerifyRecoveryKey(loaded, recoveryKey.ToLowerInvariant().Replace('-', ' ')));
        Assert.False(SecurityService.VerifyRecoveryKey(loaded, "Correct Horse 42"));
    }

    [Fact]
    public void ANewRecoveryKeyReplacesTheOldOneAndKeepsThePassword()
    {
        var settings = new AppSettings();
        var first = SecurityService.SetPassword(settings, "pass one");

        // Generating a new key must invalidate the earlier one but leave the password working.
        var second = SecurityService.GenerateRecoveryKey(settings);

        Assert.False(SecurityService.VerifyRecoveryKey(settings, first));
        Assert.True(SecurityService.VerifyRecoveryKey(settings, second));
        Assert.True(SecurityService.Verify(settings, "pass one"));
    }

    [Fact]
    public void NothingVerifiesWithoutAPassword()
    {
        // With no settings file in the fresh home, loading gives security disabled and even empty
        // input fails.
        var settings = SettingsService.Load();

        Assert.False(settings.SecurityEnabled);
        Assert.False(SecurityService.Verify(settings, ""));
        Assert.False(SecurityService.VerifyRecoveryKey(settings, ""));
    }

    [Fact]
    public void LogAppendsOneLinePerAction()
    {
        SecurityService.Log("Application password changed", "");
        SecurityService.Log("Encrypted backup created", "a.sapbackup");

        var lines = File.ReadAllLines(AppPaths.SecurityLog);
        Assert.Equal(2, lines.Length);
        // Each entry ends with the action and its detail, separated by tabs.
        Assert.EndsWith("\tEncrypted backup created\ta.sapbackup", lines[1]);
    }
}
