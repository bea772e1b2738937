namespace DorviTra.Models;

/// <summary>
/// One guided-assessment question of AssessmentCatalog, with the finding text and default ratings
/// offered when the answer shows a weakness.
/// </summary>
public class AssessmentQuestion
{
    public string Id { get; set; } = "";
    public string Category { get; set; } = "";
    public string Question { get; set; } = "";
    public string Guidance { get; set; } = "";
    public string FindingTitle { get; set; } = "";
    public string Impact { get; set; } = "";
    public string Recommendation { get; set; } = "";
    public int DefaultLikelihood { get; set; }
    public int DefaultSeverity { get; set; }
}
