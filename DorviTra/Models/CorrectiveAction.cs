namespace DorviTra.Models;

/// <summary>
/// Belongs to one finding through FindingId; DeleteClient removes it along with that finding.
/// </summary>
public class CorrectiveAction
{
    public int Id { get; set; }
    public int FindingId { get; set; }
    public string ActionText { get; set; } = "";
    public string Owner { get; set; } = "";
    public DateTime? DueDate { get; set; }
    public string Status { get; set; } = "";
    public int PercentComplete { get; set; }
    public string Notes { get; set; } = "";
}
