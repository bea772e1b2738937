/*
 * Builds and restores password-protected backups of the app's data. Create zips a SQLite snapshot,
 * the settings file and the Evidence and FloorPlans folders, encrypts the zip with AES-GCM under a
 * PBKDF2-derived key, and writes it behind a fixed header. Restore checks the GCM tag and the
 * extracted database's integrity before it overwrites anything in the data folders. Both work in
 * uniquely named temp files and delete them in finally blocks.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace DorviTra.Services;

public static class EncryptedBackupService
{
    /// <summary>
    /// Five-byte marker that opens every backup; Restore rejects files without it.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("SAPB1");

    public static string Create(string password)
    {
        AppPaths.EnsureDirectories();
        string plainZip = Path.Combine(Path.GetTempPath(), $"sap_{Guid.NewGuid():N}.zip");
        string databaseSnapshot = Path.Combine(Path.GetTempPath(), $"sap_database_{Guid.NewGuid():N}.db");
        try
        {
            // The SQLite backup API gives a consistent copy even while the live database is in
            // use.
            CreateDatabaseSnapshot(databaseSnapshot);
            using (var zip = ZipFile.Open(plainZip, ZipArchiveMode.Create))
            {
                AddFile(zip, databaseSnapshot, "data/database.db");
                AddFile(zip, AppPaths.Settings, "data/settings.json");
                AddDirectory(zip, AppPaths.Evidence, "Evidence");
                AddDirectory(zip, AppPaths.FloorPlans, "FloorPlans");
            }
            byte[] plain = File.ReadAllBytes(plainZip);
            // Fresh random salt and nonce each time, so one password never reuses a key and nonce
            // pair; Encrypt fills the 16-byte tag.
            byte[] salt = RandomNumberGenerator.GetBytes(16), nonce = RandomNumberGenerator.GetBytes(12), tag = new byte[16];
            // 250,000 PBKDF2-SHA256 iterations produce a 32-byte AES-256 key; Restore must use
            // identical parameters.
            byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 250_000, HashAlgorithmName.SHA256, 32);
            byte[] cipher = new byte[plain.Length];
            using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(nonce, plain, cipher, tag);
            string output = Path.Combine(AppPaths.Backups, $"SecurityAssessment_{DateTime.Now:yyyyMMdd_HHmmss}.sapbackup");
            using var stream = File.Create(output);
            // Layout is magic 5 + salt 16 + nonce 12 + tag 16, so the ciphertext starts at byte
            // 49, the offsets Restore reads.
            stream.Write(Magic); stream.Write(salt); stream.Write(nonce); stream.Write(tag); stream.Write(cipher);
            SecurityService.Log("Encrypted backup created", Path.GetFileName(output));
            DiagnosticService.Log("BACKUP", "Created encrypted backup " + Path.GetFileName(output) + " from a consistent SQLite snapshot.");
            return output;
        }
        finally
        {
            if (File.Exists(plainZip)) File.Delete(plainZip);
            if (File.Exists(databaseSnapshot)) File.Delete(databaseSnapshot);
        }
    }

    private static void CreateDatabaseSnapshot(string destination)
    {
        if (File.Exists(destination)) File.Delete(destination);
        // Pooling is off so that closing these connections releases their file handles.
        using (var source = new SqliteConnection($"Data Source={AppPaths.Database};Mode=ReadOnly;Pooling=False"))
        using (var target = new SqliteConnection($"Data Source={destination};Mode=ReadWriteCreate;Pooling=False"))
        {
            source.Open();
            target.Open();
            source.BackupDatabase(target);
            target.Close();
            source.Close();
        }
        // Pools are cleared and exclusive access awaited both before and after the integrity
        // check, so no SQLite handle remains when the snapshot is zipped and then deleted.
        SqliteConnection.ClearAllPools();
        WaitForExclusiveAccess(destination);
        var result = DatabaseService.VerifyIntegrity(destination);
        SqliteConnection.ClearAllPools();
        WaitForExclusiveAccess(destination);
        if (!result.StartsWith("ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The database snapshot failed its integrity check: " + result);
    }


    public static void Restore(string source, string password)
    {
        byte[] file = File.ReadAllBytes(source);
        // 49 is the header length, so a header with an empty ciphertext still passes here.
        if (file.Length < 49 || !file.AsSpan(0, 5).SequenceEqual(Magic)) throw new InvalidDataException("This is not a valid encrypted backup.");
        byte[] salt = file.AsSpan(5, 16).ToArray(), nonce = file.AsSpan(21, 12).ToArray(), tag = file.AsSpan(33, 16).ToArray(), cipher = file.AsSpan(49).ToArray();
        byte[] plain = new byte[cipher.Length];
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 250_000, HashAlgorithmName.SHA256, 32);
        // Throws if the password is wrong or the nonce, tag or ciphertext was altered, before
        // anything is extracted.
        using (var gcm = new AesGcm(key, 16)) gcm.Decrypt(nonce, cipher, tag, plain);
        string tempZip = Path.Combine(Path.GetTempPath(), $"sap_restore_{Guid.NewGuid():N}.zip");
        string tempDir = Path.Combine(Path.GetTempPath(), $"sap_restore_{Guid.NewGuid():N}");
        try
        {
            File.WriteAllBytes(tempZip, plain);
            ZipFile.ExtractToDirectory(tempZip, tempDir);
            AppPaths.EnsureDirectories();
            string restoredDatabase = Path.Combine(tempDir, "data", "database.db");
            // The restored database is validated in the temp folder, so a corrupt backup aborts
            // before the live database is replaced.
            if (!File.Exists(restoredDatabase)) throw new InvalidDataException("Backup database is missing.");
            string integrity = DatabaseService.VerifyIntegrity(restoredDatabase);
            if (!integrity.StartsWith("ok", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The backup database failed its integrity check: " + integrity);
            SqliteConnection.ClearAllPools();
            WaitForExclusiveAccess(restoredDatabase);
            // Files in the target folders that are absent from the backup stay, because
            // CopyDirectory only adds or overwrites.
            File.Copy(restoredDatabase, AppPaths.Database, true);
            SqliteConnection.ClearAllPools();
            string settings = Path.Combine(tempDir, "data", "settings.json"); if (File.Exists(settings)) File.Copy(settings, AppPaths.Settings, true);
            CopyDirectory(Path.Combine(tempDir, "Evidence"), AppPaths.Evidence); CopyDirectory(Path.Combine(tempDir, "FloorPlans"), AppPaths.FloorPlans);
            SecurityService.Log("Encrypted backup restored", Path.GetFileName(source));
            DiagnosticService.Log("BACKUP", "Restored and validated encrypted backup " + Path.GetFileName(source) + ".");
        }
        finally { if (File.Exists(tempZip)) File.Delete(tempZip); if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); }
    }


    private static void WaitForExclusiveAccess(string path)
    {
        Exception? lastException = null;
        // Up to 20 tries 100 ms apart, about two seconds, to open the file with FileShare.None;
        // only IO and access errors are retried.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None);
                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                lastException = exception;
                Thread.Sleep(100);
            }
        }
        throw new IOException("The completed database snapshot could not be released for encryption.", lastException);
    }

    private static void AddFile(ZipArchive archive, string file, string entry) { if (File.Exists(file)) archive.CreateEntryFromFile(file, entry, CompressionLevel.Optimal); }
    /// <summary>
    /// Entry names use forward slashes, for example Evidence/sub/photo.jpg; a missing folder adds
    /// nothing.
    /// </summary>
    private static void AddDirectory(ZipArchive archive, string dir, string prefix) { if (!Directory.Exists(dir)) return; foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) archive.CreateEntryFromFile(f, prefix + "/" + Path.GetRelativePath(dir, f).Replace('\\', '/'), CompressionLevel.Optimal); }
    /// <summary>
    /// Recreates each file's subfolder under dst before copying; a missing source folder is
    /// skipped.
    /// </summary>
    private static void CopyDirectory(string src, string dst) { if (!Directory.Exists(src)) return; Directory.CreateDirectory(dst); foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories)) { string to = Path.Combine(dst, Path.GetRelativePath(src, f)); Directory.CreateDirectory(Path.GetDirectoryName(to)!); File.Copy(f, to, true); } }
}
