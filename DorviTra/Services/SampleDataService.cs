/*
 * Seeds one demonstration client with a facility, an engagement, a finding and a corrective
 * action, but only when no clients exist yet. Each record is saved before the next is built,
 * because the next one copies the saved parent's Id. The order client, facility, engagement,
 * finding, action must therefore be kept.
 */
using DorviTra.Models;

namespace DorviTra.Services;

public static class SampleDataService
{
    /// <summary>
    /// Returns false without writing anything if clients already exist, and true after all five
    /// saves and the log entry.
    /// </summary>
    public static bool Install()
    {
        // Only clients are counted, so other stored records without any client do not block
        // seeding.
        if (DatabaseService.GetClients().Count > 0)
        {
            return false;
        }
        Client client = new()
        {
            Organization = "ABC Manufacturing (Sample)",
            ContactName = "Jordan Lee",
            Email = "jordan@example.invalid",
            Phone = "555-0100",
            Address = "100 Example Drive",
            Notes = "Demonstration data only."
        };
        DatabaseService.SaveClient(client);

        Facility facility = new()
        {
            ClientId = client.Id,
            Name = "Main Manufacturing Plant",
            FacilityType = "Manufacturing",
            Address = "100 Example Drive",
            SquareFootage = 85000,
            EmployeeCount = 145,
            PublicAccess = false,
            Operates24Hours = true,
            CriticalAssets = "Production equipment; network rooms; hazardous material storage",
            ExistingSystems = "Card access; CCTV; intrusion alarm",
            AssessmentScope = "Access Control; CCTV; Perimeter; Emergency Preparedness"
        };
        DatabaseService.SaveFacility(facility);

        Engagement engagement = new()
        {
            ClientId = client.Id,
            FacilityId = facility.Id,
            Title = "Sample Baseline Security Assessment",
            ServiceType = "Security Assessment",
            Status = "Active",
            StartDate = DateTime.Today,
            DueDate = DateTime.Today.AddDays(21),
            Scope = "Baseline physical security review",
            AssessmentScope = facility.AssessmentScope,
            Notes = "Sample project for training and demonstrations."
        };
        DatabaseService.SaveEngagement(engagement);

        Finding finding = new()
        {
            EngagementId = engagement.Id,
            Title = "Loading dock access is not consistently controlled",
            Category = "Access Control",
            Condition = "The sample loading dock door was observed unsecured while unattended.",
            Impact = "Unauthorized entry may occur through the loading dock.",
            Recommendation = "Keep the door secured when unattended and monitor door position through the access-control system.",
            Likelihood = 3,
            Severity = 4,
            Status = "Open",
            CreatedDate = DateTime.Today
        };
        DatabaseService.SaveFinding(finding);
        // The action links to the finding only through finding.Id, which is read after
        // SaveFinding.
        DatabaseService.SaveAction(new CorrectiveAction
        {
            FindingId = finding.Id,
            ActionText = "Repair the loading dock door hardware and configure a door-held-open alert.",
            Owner = "Facilities Manager",
            DueDate = DateTime.Today.AddDays(30),
            Status = "Open",
            PercentComplete = 0,
            Notes = "Sample action."
        });
        // The log entry is written with an empty detail string.
        SecurityService.Log("Sample data installed", "");
        return true;
    }
}
