namespace DorviTra.Models;

/// <summary>
/// An assessment project. FacilityId is null once its facility has been deleted.
/// </summary>
public class Engagement
{
    public int Id { get; set; }
    public int ClientId { get; set; }
    public int? FacilityId { get; set; }
    public string Title { get; set; } = "";
    public string ServiceType { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime StartDate { get; set; } = DateTime.Today;
    public DateTime? DueDate { get; set; }
    /// <summary>
    /// Free-text scope; older projects named their categories only here.
    /// </summary>
    public string Scope { get; set; } = "";
    public string AssessmentScope { get; set; } = "";
    public string Notes { get; set; } = "";
}
