using System.Security.Cryptography;
using DorviTra.Models;
using DorviTra.Services;
using Microsoft.Data.Sqlite;

namespace DorviTra.Tests;

public class DatabaseServiceTests : IsolatedTest
{
    public DatabaseServiceTests() => DatabaseService.Initialize();

    private static long Count(string table)
    {
        using var connection = new SqliteConnection("Data Source=" + AppPaths.Database);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM " + table;
        return (long)command.ExecuteScalar()!;
    }

    /// <summary>
    /// A client with a facility, a project, a finding and an action, as the program links them.
    /// </summary>
    private static (Client Client, Facility Facility, Engagement Project) SaveClientWithWork(string organization)
    {
        var client = new Client { Organization = organization };
        DatabaseService.SaveClient(client);
        var facility = new Facility { ClientId = client.Id, Name = organization + " HQ" };
        DatabaseService.SaveFacility(facility);
        var project = new Engagement { ClientId = client.Id, FacilityId = facility.Id, Title = organization + " review" };
        DatabaseService.SaveEngagement(project);
        var finding = new Finding { EngagementId = project.Id, Title = "Door propped", Likelihood = 3, Severity = 4 };
        DatabaseService.SaveFinding(finding);
        DatabaseService.SaveAction(new CorrectiveAction { FindingId = finding.Id, ActionText = "Fix closer" });
        return (client, facility, project);
    }

    [Fact]
    public void RecordsAreSavedReadBackAndUpdated()
    {
        var client = new Client { Organization = "Northwind", ContactName = "Ana", Email = "ana@example.invalid" };
        DatabaseService.SaveClient(client);
        var facility = new Facility
        {
            ClientId = client.Id, Name = "Depot", FacilityType = "Warehouse / Distribution", SquareFootage = 4200,
            EmployeeCount = 12, Operates24Hours = true, AssessmentScope = "CCTV; Lighting"
        };
        DatabaseService.SaveFacility(facility);
        var project = new Engagement
        {
            ClientId = client.Id, FacilityId = facility.Id, Title = "Baseline", Status = "Active",
            StartDate = new DateTime(2026, 3, 2), DueDate = new DateTime(2026, 4, 1), AssessmentScope = "CCTV"
        };
        DatabaseService.SaveEngagement(project);

        client.Phone = "555-0199";
        DatabaseService.SaveClient(client);
        project.DueDate = null;
        DatabaseService.SaveEngagement(project);

        var readClient = Assert.Single(DatabaseService.GetClients());
        Assert.Equal((client.Id, "Northwind", "Ana", "555-0199"), (readClient.Id, readClient.Organization, readClient.ContactName, readClient.Phone));
        var readFacility = Assert.Single(DatabaseService.GetFacilities());
        Assert.Equal((client.Id, "Depot", 4200, 12, true, false, "CCTV; Lighting"),
            (readFacility.ClientId, readFacility.Name, readFacility.SquareFootage, readFacility.EmployeeCount,
             readFacility.Operates24Hours, readFacility.PublicAccess, readFacility.AssessmentScope));
        var readProject = Assert.Single(DatabaseService.GetEngagements());
        Assert.Equal((facility.Id, "Baseline", new DateTime(2026, 3, 2), (DateTime?)null),
            (readProject.FacilityId, readProject.Title, readProject.StartDate, readProject.DueDate));
        Assert.Equal("ok", DatabaseService.VerifyIntegrity(null));
    }

    [Fact]
    public void DeleteClientRemovesOnlyItsRelatedRecords()
    {
        var doomed = SaveClientWithWork("Doomed");
        var kept = SaveClientWithWork("Kept");

        DatabaseService.DeleteClient(doomed.Client.Id);

        Assert.Equal(kept.Client.Id, Assert.Single(DatabaseService.GetClients()).Id);
        Assert.Equal(kept.Facility.Id, Assert.Single(DatabaseService.GetFacilities()).Id);
        Assert.Equal(kept.Project.Id, Assert.Single(DatabaseService.GetEngagements()).Id);
        Assert.Equal(1, Count("Findings"));
        Assert.Equal(1, Count("CorrectiveActions"));
    }

    [Fact]
    public void DeleteFacilityKeepsItsProjectsWithoutTheLink()
    {
        var saved = SaveClientWithWork("Contoso");

        DatabaseService.DeleteFacility(saved.Facility.Id);

        Assert.Empty(DatabaseService.GetFacilities());
        var project = Assert.Single(DatabaseService.GetEngagements());
        Assert.Equal((saved.Project.Id, (int?)null), (project.Id, project.FacilityId));
        Assert.Equal(1, Count("Findings"));
    }

    [Fact]
    public void SampleDataInstallsOnlyIntoAnEmptyDatabase()
    {
        Assert.True(SampleDataService.Install());

        var facility = Assert.Single(DatabaseService.GetFacilities());
        Assert.Single(DatabaseService.GetEngagements());
        Assert.Equal(1, Count("Findings"));
        Assert.Equal(1, Count("CorrectiveActions"));
        // Every category the sample names is one the scope check boxes know.
        Assert.All(FacilityCatalog.ParseScopeModules(facility.AssessmentScope), m => Assert.Contains(m, FacilityCatalog.ScopeModules));

        Assert.False(SampleDataService.Install());
        Assert.Single(DatabaseService.GetClients());
    }

    [Fact]
    public void EncryptedBackupRestoresWhatItWasMadeFromAndRefusesAWrongPassword()
    {
        SaveClientWithWork("Before");
        SettingsService.Save(new AppSettings { BusinessName = "Backed Up" });
        File.WriteAllText(Path.Combine(AppPaths.Evidence, "door.jpg"), "photo");
        var backup = EncryptedBackupService.Create("backup pass");
        Assert.StartsWith(AppPaths.Backups, backup);
        Assert.DoesNotContain("Before", File.ReadAllText(backup));

        DatabaseService.SaveClient(new Client { Organization = "After" });
        SettingsService.Save(new AppSettings { BusinessName = "Changed" });
        File.Delete(Path.Combine(AppPaths.Evidence, "door.jpg"));

        Assert.ThrowsAny<CryptographicException>(() => EncryptedBackupService.Restore(backup, "wrong pass"));
        Assert.Equal(2, DatabaseService.GetClients().Count);
        Assert.Equal("Changed", SettingsService.Load().BusinessName);

        EncryptedBackupService.Restore(backup, "backup pass");
        Assert.Equal("Before", Assert.Single(DatabaseService.GetClients()).Organization);
        Assert.Equal(1, Count("CorrectiveActions"));
        Assert.Equal("Backed Up", SettingsService.Load().BusinessName);
        Assert.Equal("photo", File.ReadAllText(Path.Combine(AppPaths.Evidence, "door.jpg")));
    }

    [Fact]
    public void RestoreRefusesAFileThatIsNoBackup()
    {
        var path = Path.Combine(Home, "notes.sapbackup");
        File.WriteAllText(path, new string('x', 80));
        Assert.Throws<InvalidDataException>(() => EncryptedBackupService.Restore(path, "any"));
    }
}
