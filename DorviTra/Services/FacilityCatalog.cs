namespace DorviTra.Services;

/// <summary>
/// Facility types and the guided-assessment categories ("scope modules") that facilities and
/// assessment projects select. A scope is stored as the module names joined with "; ".
/// </summary>
public static class FacilityCatalog
{
    /// <summary>
    /// The distinct AssessmentCatalog question categories, in catalogue order.
    /// </summary>
    public static string[] ScopeModules { get; } = AssessmentCatalog.Questions.Select(q => q.Category).Distinct().ToArray();

    private static readonly string[] CoreModules =
    {
        "Access Control", "Visitor Management", "Key Control", "CCTV", "Alarm Systems", "Perimeter", "Lighting",
        "Emergency Preparedness", "Policy", "Training", "Incident Management"
    };

    private static readonly Dictionary<string, string[]> TypeModules = new()
    {
        ["Office"] = new[] { "Personnel Security", "Insider Threat", "Business Continuity" },
        ["Manufacturing"] = new[] { "Unarmed Security Guarding", "Personnel Security", "Insider Threat", "Business Continuity" },
        ["Warehouse / Distribution"] = new[] { "Unarmed Security Guarding", "Insider Threat", "Business Continuity" },
        ["Retail"] = new[] { "CPTED", "Unarmed Security Guarding" },
        ["Healthcare"] = new[] { "Unarmed Security Guarding", "Personnel Security", "Business Continuity" },
        ["Education"] = new[] { "CPTED", "Personnel Security" },
        ["Financial Institution"] = new[] { "Armed Security Guarding", "Personnel Security", "Insider Threat", "Business Continuity" },
        ["Data Center"] = new[] { "Unarmed Security Guarding", "Personnel Security", "Insider Threat", "Business Continuity" },
        ["Government"] = new[] { "Armed Security Guarding", "Personnel Security", "Insider Threat", "Business Continuity" },
        ["House of Worship"] = new[] { "CPTED" },
        ["Hospitality"] = new[] { "CPTED", "Unarmed Security Guarding" },
        ["Residential"] = new[] { "CPTED" },
        ["Other"] = Array.Empty<string>()
    };

    public static string[] FacilityTypes { get; } = TypeModules.Keys.ToArray();

    public static string SerializeScope(IEnumerable<string> modules) => string.Join("; ", modules);

    public static string[] ParseScopeModules(string? scope)
        => (scope ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static string FullScope() => SerializeScope(ScopeModules);

    /// <summary>
    /// The core modules for every site plus those its facility type adds, in catalogue order; an
    /// unknown type gets the core modules.
    /// </summary>
    public static IEnumerable<string> SuggestedScope(string facilityType)
    {
        var suggested = CoreModules.Concat(TypeModules.GetValueOrDefault(facilityType) ?? Array.Empty<string>()).ToHashSet();
        return ScopeModules.Where(suggested.Contains);
    }

    /// <summary>
    /// A project's modules: those its AssessmentScope names; failing that, those named anywhere in
    /// its older free-text Scope; failing that, all of them.
    /// </summary>
    public static string[] ResolveProjectScopeModules(string? assessmentScope, string? legacyScope)
    {
        var named = ParseScopeModules(assessmentScope).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var selected = ScopeModules.Where(named.Contains).ToArray();
        if (selected.Length == 0)
            selected = ScopeModules.Where(m => (legacyScope ?? "").Contains(m, StringComparison.OrdinalIgnoreCase)).ToArray();
        return selected.Length > 0 ? selected : ScopeModules;
    }
}
