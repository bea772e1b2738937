namespace DorviTra.Models;

public class Finding
{
    public int Id { get; set; }
    public int EngagementId { get; set; }
    public string Title { get; set; } = "";
    public string Category { get; set; } = "";
    public string Scenario { get; set; } = "";
    public string Condition { get; set; } = "";
    public string Impact { get; set; } = "";
    public string Recommendation { get; set; } = "";
    /// <summary>
    /// Score multiplies Likelihood by Severity and is never stored; the sample's 3 and 4 give 12.
    /// </summary>
    public int Likelihood { get; set; }
    public int Severity { get; set; }
    public string Status { get; set; } = "";
    public DateTime CreatedDate { get; set; } = DateTime.Today;
    /// <summary>
    /// Stored as the caller sets it; a new finding keeps 0.
    /// </summary>
    public int ResidualScore { get; set; }
    public int PostRemediationScore { get; set; }

    /// <summary>
    /// The raw 1-25 inherent score that RiskScoringService reads.
    /// </summary>
    public int Score => Likelihood * Severity;
}
