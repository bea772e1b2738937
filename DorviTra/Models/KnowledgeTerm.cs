namespace DorviTra.Models;

/// <summary>
/// A term with the category it is listed under; it carries no Id.
/// </summary>
public class KnowledgeTerm
{
    public string Category { get; set; } = "";
    public string Term { get; set; } = "";
}
