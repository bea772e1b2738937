namespace DorviTra.Models;

/// <summary>
/// A customer organization. Id 0 means unsaved; SaveClient inserts it and sets Id.
/// </summary>
public class Client
{
    public int Id { get; set; }
    public string Organization { get; set; } = "";
    public string ContactName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    public string Notes { get; set; } = "";
}
