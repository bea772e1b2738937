namespace DorviTra.Models;

/// <summary>
/// A client's site. DeleteFacility keeps its projects and clears their FacilityId; DeleteClient
/// removes it.
/// </summary>
public class Facility
{
    public int Id { get; set; }
    public int ClientId { get; set; }
    public string Name { get; set; } = "";
    public string FacilityType { get; set; } = "";
    public string Address { get; set; } = "";
    public int SquareFootage { get; set; }
    public int EmployeeCount { get; set; }
    /// <summary>
    /// Both flags are stored as INTEGER 0 or 1.
    /// </summary>
    public bool PublicAccess { get; set; }
    public bool Operates24Hours { get; set; }
    public string CriticalAssets { get; set; } = "";
    public string ExistingSystems { get; set; } = "";
    /// <summary>
    /// The guided-assessment categories in FacilityCatalog.SerializeScope form.
    /// </summary>
    public string AssessmentScope { get; set; } = "";
    public string Notes { get; set; } = "";
}
