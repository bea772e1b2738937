using System.Security.Cryptography;
using System.Text;

namespace DorviTra.Services;

/// <summary>
/// The application password and its recovery key. Only PBKDF2-SHA256 hashes with a random salt are
/// stored, with the same derivation settings as EncryptedBackupService.
/// </summary>
public static partial class SecurityService
{
    private const string RecoveryAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Turns protection on with the new password and issues a new recovery key, which replaces any
    /// earlier one and is returned for the user to keep.
    /// </summary>
    public static string SetPassword(AppSettings settings, string password)
    {
        (settings.PasswordHash, settings.PasswordSalt) = HashWithNewSalt(password);
        settings.SecurityEnabled = true;
        return GenerateRecoveryKey(settings);
    }

    public static bool Verify(AppSettings settings, string password)
        => Matches(password, settings.PasswordHash, settings.PasswordSalt);

    /// <summary>
    /// Returns the key in groups of four; only its hash and salt are kept in the settings.
    /// </summary>
    public static string GenerateRecoveryKey(AppSettings settings)
    {
        var key = RandomNumberGenerator.GetString(RecoveryAlphabet, 24);
        (settings.RecoveryKeyHash, settings.RecoveryKeySalt) = HashWithNewSalt(key);
        return string.Join('-', key.Chunk(4).Select(group => new string(group)));
    }

    /// <summary>
    /// Dashes, spaces and letter case in the typed key are ignored.
    /// </summary>
    public static bool VerifyRecoveryKey(AppSettings settings, string recoveryKey)
        => Matches(NormalizeRecoveryKey(recoveryKey), settings.RecoveryKeyHash, settings.RecoveryKeySalt);

    public static void Log(string action, string detail)
    {
        AppPaths.EnsureDirectories();
        File.AppendAllText(AppPaths.SecurityLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{action}\t{detail}{Environment.NewLine}", Encoding.UTF8);
    }

    private static string NormalizeRecoveryKey(string value)
        => new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static (string Hash, string Salt) HashWithNewSalt(string secret)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return (Convert.ToBase64String(Derive(secret, salt)), Convert.ToBase64String(salt));
    }

    private static bool Matches(string secret, string hash, string salt)
    {
        if (string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt)) return false;
        return CryptographicOperations.FixedTimeEquals(Derive(secret, Convert.FromBase64String(salt)), Convert.FromBase64String(hash));
    }

    private static byte[] Derive(string secret, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(secret, salt, 250_000, HashAlgorithmName.SHA256, 32);
}
