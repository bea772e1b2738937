using Microsoft.Data.Sqlite;
using DorviTra.Models;

namespace DorviTra.Services;

/// <summary>
/// The local SQLite database at AppPaths.Database. Every value reaches SQL as a parameter; table
/// and column names come only from this class.
/// </summary>
public static class DatabaseService
{
    /// <summary>
    /// IF NOT EXISTS lets Initialize run on every start, but it never changes an existing table, so
    /// a column added here reaches only new database files. No foreign keys are declared; the
    /// delete methods remove dependent rows themselves.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS Clients (
            Id INTEGER PRIMARY KEY AUTOINCREMENT, Organization TEXT NOT NULL, ContactName TEXT NOT NULL,
            Email TEXT NOT NULL, Phone TEXT NOT NULL, Address TEXT NOT NULL, Notes TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS Facilities (
            Id INTEGER PRIMARY KEY AUTOINCREMENT, ClientId INTEGER NOT NULL, Name TEXT NOT NULL,
            FacilityType TEXT NOT NULL, Address TEXT NOT NULL, SquareFootage INTEGER NOT NULL,
            EmployeeCount INTEGER NOT NULL, PublicAccess INTEGER NOT NULL, Operates24Hours INTEGER NOT NULL,
            CriticalAssets TEXT NOT NULL, ExistingSystems TEXT NOT NULL, AssessmentScope TEXT NOT NULL, Notes TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS Engagements (
            Id INTEGER PRIMARY KEY AUTOINCREMENT, ClientId INTEGER NOT NULL, FacilityId INTEGER NULL,
            Title TEXT NOT NULL, ServiceType TEXT NOT NULL, Status TEXT NOT NULL, StartDate TEXT NOT NULL,
            DueDate TEXT NULL, Scope TEXT NOT NULL, AssessmentScope TEXT NOT NULL, Notes TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS Findings (
            Id INTEGER PRIMARY KEY AUTOINCREMENT, EngagementId INTEGER NOT NULL, Title TEXT NOT NULL,
            Category TEXT NOT NULL, Scenario TEXT NOT NULL, Condition TEXT NOT NULL, Impact TEXT NOT NULL,
            Recommendation TEXT NOT NULL, Likelihood INTEGER NOT NULL, Severity INTEGER NOT NULL,
            Status TEXT NOT NULL, CreatedDate TEXT NOT NULL, ResidualScore INTEGER NOT NULL,
            PostRemediationScore INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS CorrectiveActions (
            Id INTEGER PRIMARY KEY AUTOINCREMENT, FindingId INTEGER NOT NULL, ActionText TEXT NOT NULL,
            Owner TEXT NOT NULL, DueDate TEXT NULL, Status TEXT NOT NULL, PercentComplete INTEGER NOT NULL,
            Notes TEXT NOT NULL);
        """;

    /// <summary>
    /// Folders come first because SQLite creates the database file but not a missing folder.
    /// </summary>
    public static void Initialize()
    {
        AppPaths.EnsureDirectories();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = Schema;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs SQLite's integrity check on the given file, opened read-only, or on the live database
    /// when path is null; "ok" means the file is sound.
    /// </summary>
    public static string VerifyIntegrity(string? path)
    {
        using var connection = path is null
            ? Open()
            : Open(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly }.ToString());
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check";
        // Only the first result row is read; a sound file returns exactly one row, "ok".
        return Convert.ToString(command.ExecuteScalar()) ?? "";
    }

    /// <summary>
    /// Id breaks ties between equal names so the list order is stable.
    /// </summary>
    public static List<Client> GetClients() => Read("SELECT * FROM Clients ORDER BY Organization, Id", r => new Client
    {
        Id = r.GetInt32(r.GetOrdinal("Id")),
        Organization = Text(r, "Organization"),
        ContactName = Text(r, "ContactName"),
        Email = Text(r, "Email"),
        Phone = Text(r, "Phone"),
        Address = Text(r, "Address"),
        Notes = Text(r, "Notes")
    });

    public static List<Facility> GetFacilities() => Read("SELECT * FROM Facilities ORDER BY Name, Id", r => new Facility
    {
        Id = r.GetInt32(r.GetOrdinal("Id")),
        ClientId = r.GetInt32(r.GetOrdinal("ClientId")),
        Name = Text(r, "Name"),
        FacilityType = Text(r, "FacilityType"),
        Address = Text(r, "Address"),
        SquareFootage = r.GetInt32(r.GetOrdinal("SquareFootage")),
        EmployeeCount = r.GetInt32(r.GetOrdinal("EmployeeCount")),
        PublicAccess = r.GetBoolean(r.GetOrdinal("PublicAccess")),
        Operates24Hours = r.GetBoolean(r.GetOrdinal("Operates24Hours")),
        CriticalAssets = Text(r, "CriticalAssets"),
        ExistingSystems = Text(r, "ExistingSystems"),
        AssessmentScope = Text(r, "AssessmentScope"),
        Notes = Text(r, "Notes")
    });

    /// <summary>
    /// Dates are TEXT and parsed by GetDateTime; the nullable FacilityId and DueDate are checked
    /// with IsDBNull first. Id DESC orders projects that share a start date.
    /// </summary>
    public static List<Engagement> GetEngagements() => Read("SELECT * FROM Engagements ORDER BY StartDate DESC, Id DESC", r => new Engagement
    {
        Id = r.GetInt32(r.GetOrdinal("Id")),
        ClientId = r.GetInt32(r.GetOrdinal("ClientId")),
        FacilityId = r.IsDBNull(r.GetOrdinal("FacilityId")) ? null : r.GetInt32(r.GetOrdinal("FacilityId")),
        Title = Text(r, "Title"),
        ServiceType = Text(r, "ServiceType"),
        Status = Text(r, "Status"),
        StartDate = r.GetDateTime(r.GetOrdinal("StartDate")),
        DueDate = r.IsDBNull(r.GetOrdinal("DueDate")) ? null : r.GetDateTime(r.GetOrdinal("DueDate")),
        Scope = Text(r, "Scope"),
        AssessmentScope = Text(r, "AssessmentScope"),
        Notes = Text(r, "Notes")
    });

    /// <summary>
    /// Writing the result back gives a new client its database Id, so the next save updates instead
    /// of inserting again. Tuple names must match schema columns exactly, as they become SQL text.
    /// </summary>
    public static void SaveClient(Client c) => c.Id = Save("Clients", c.Id,
        ("Organization", c.Organization), ("ContactName", c.ContactName), ("Email", c.Email),
        ("Phone", c.Phone), ("Address", c.Address), ("Notes", c.Notes));

    public static void SaveFacility(Facility f) => f.Id = Save("Facilities", f.Id,
        ("ClientId", f.ClientId), ("Name", f.Name), ("FacilityType", f.FacilityType), ("Address", f.Address),
        ("SquareFootage", f.SquareFootage), ("EmployeeCount", f.EmployeeCount), ("PublicAccess", f.PublicAccess),
        ("Operates24Hours", f.Operates24Hours), ("CriticalAssets", f.CriticalAssets),
        ("ExistingSystems", f.ExistingSystems), ("AssessmentScope", f.AssessmentScope), ("Notes", f.Notes));

    /// <summary>
    /// A null FacilityId or DueDate is bound as DBNull and stored as NULL.
    /// </summary>
    public static void SaveEngagement(Engagement e) => e.Id = Save("Engagements", e.Id,
        ("ClientId", e.ClientId), ("FacilityId", e.FacilityId), ("Title", e.Title), ("ServiceType", e.ServiceType),
        ("Status", e.Status), ("StartDate", e.StartDate), ("DueDate", e.DueDate), ("Scope", e.Scope),
        ("AssessmentScope", e.AssessmentScope), ("Notes", e.Notes));

    /// <summary>
    /// Score is left out because it is computed from Likelihood and Severity.
    /// </summary>
    public static void SaveFinding(Finding f) => f.Id = Save("Findings", f.Id,
        ("EngagementId", f.EngagementId), ("Title", f.Title), ("Category", f.Category), ("Scenario", f.Scenario),
        ("Condition", f.Condition), ("Impact", f.Impact), ("Recommendation", f.Recommendation),
        ("Likelihood", f.Likelihood), ("Severity", f.Severity), ("Status", f.Status), ("CreatedDate", f.CreatedDate),
        ("ResidualScore", f.ResidualScore), ("PostRemediationScore", f.PostRemediationScore));

    public static void SaveAction(CorrectiveAction a) => a.Id = Save("CorrectiveActions", a.Id,
        ("FindingId", a.FindingId), ("ActionText", a.ActionText), ("Owner", a.Owner), ("DueDate", a.DueDate),
        ("Status", a.Status), ("PercentComplete", a.PercentComplete), ("Notes", a.Notes));

    /// <summary>
    /// Removes the client with its facilities, projects, their findings and corrective actions.
    /// </summary>
    public static void DeleteClient(int id) => Execute(id, """
        DELETE FROM CorrectiveActions WHERE FindingId IN
            (SELECT Id FROM Findings WHERE EngagementId IN (SELECT Id FROM Engagements WHERE ClientId = $id));
        DELETE FROM Findings WHERE EngagementId IN (SELECT Id FROM Engagements WHERE ClientId = $id);
        DELETE FROM Engagements WHERE ClientId = $id;
        DELETE FROM Facilities WHERE ClientId = $id;
        DELETE FROM Clients WHERE Id = $id;
        """);

    /// <summary>
    /// The facility's projects stay and lose their facility link.
    /// </summary>
    public static void DeleteFacility(int id) => Execute(id, """
        UPDATE Engagements SET FacilityId = NULL WHERE FacilityId = $id;
        DELETE FROM Facilities WHERE Id = $id;
        """);

    /// <summary>
    /// The caller owns the returned open connection and must dispose it. A null argument means the
    /// live database.
    /// </summary>
    private static SqliteConnection Open(string? connectionString = null)
    {
        var connection = new SqliteConnection(connectionString ?? new SqliteConnectionStringBuilder { DataSource = AppPaths.Database }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Only for NOT NULL TEXT columns; the mappers check nullable ones with IsDBNull.
    /// </summary>
    private static string Text(SqliteDataReader reader, string column) => reader.GetString(reader.GetOrdinal(column));

    /// <summary>
    /// All rows are read into the list before the connection closes; an empty table gives an empty
    /// list.
    /// </summary>
    private static List<T> Read<T>(string sql, Func<SqliteDataReader, T> map)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var result = new List<T>();
        while (reader.Read()) result.Add(map(reader));
        return result;
    }

    /// <summary>
    /// Inserts when id is 0 and returns the new Id; otherwise updates that row and returns id.
    /// </summary>
    private static int Save(string table, int id, params (string Column, object? Value)[] values)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        foreach (var (column, value) in values)
            command.Parameters.AddWithValue("$" + column, value ?? DBNull.Value);

        if (id == 0)
        {
            // Both statements run in one command on one connection, which last_insert_rowid needs
            // in order to see this insert.
            command.CommandText = $"INSERT INTO {table} ({string.Join(", ", values.Select(v => v.Column))}) " +
                $"VALUES ({string.Join(", ", values.Select(v => "$" + v.Column))}); SELECT last_insert_rowid();";
            // The INSERT returns no rows, so the scalar is the new rowid, narrowed from SQLite's
            // 64-bit integer to int.
            return Convert.ToInt32(command.ExecuteScalar());
        }

        // An id with no matching row updates nothing, raises no error and is still returned.
        command.CommandText = $"UPDATE {table} SET {string.Join(", ", values.Select(v => $"{v.Column} = ${v.Column}"))} WHERE Id = $Id";
        command.Parameters.AddWithValue("$Id", id);
        command.ExecuteNonQuery();
        return id;
    }

    /// <summary>
    /// Every statement in sql shares the one $id value and one transaction; if any throws, the
    /// uncommitted transaction rolls back on dispose, so no partial delete remains.
    /// </summary>
    private static void Execute(int id, string sql)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command on a connection with an open transaction unless
        // the command is enlisted in it.
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
        transaction.Commit();
    }
}
