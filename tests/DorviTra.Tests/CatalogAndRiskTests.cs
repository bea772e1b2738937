using DorviTra.Models;
using DorviTra.Services;

namespace DorviTra.Tests;

public class FacilityCatalogTests
{
    [Fact]
    public void ScopeModulesAreTheSeventeenAssessmentCategoriesInCatalogueOrder()
    {
        Assert.Equal(17, FacilityCatalog.ScopeModules.Length);
        Assert.Equal(AssessmentCatalog.Categories.OrderBy(x => x), FacilityCatalog.ScopeModules.OrderBy(x => x));
        Assert.Equal(("Access Control", "Business Continuity"), (FacilityCatalog.ScopeModules[0], FacilityCatalog.ScopeModules[^1]));
    }

    [Fact]
    public void ScopesSerializeAndParseBack()
    {
        Assert.Equal("CCTV; Lighting", FacilityCatalog.SerializeScope(new[] { "CCTV", "Lighting" }));
        Assert.Equal(new[] { "CCTV", "Lighting", "Key Control" }, FacilityCatalog.ParseScopeModules(" CCTV; Lighting, ,Key Control;"));
        Assert.Empty(FacilityCatalog.ParseScopeModules(null));
        Assert.Equal(FacilityCatalog.ScopeModules, FacilityCatalog.ParseScopeModules(FacilityCatalog.FullScope()));
    }

    [Fact]
    public void SuggestedScopesAreModulesAndDifferByFacilityType()
    {
        var manufacturing = FacilityCatalog.SuggestedScope("Manufacturing").ToList();
        var unknown = FacilityCatalog.SuggestedScope("Lighthouse").ToList();

        Assert.Contains("Manufacturing", FacilityCatalog.FacilityTypes);
        Assert.All(manufacturing, m => Assert.Contains(m, FacilityCatalog.ScopeModules));
        Assert.Contains("Insider Threat", manufacturing);
        Assert.DoesNotContain("Insider Threat", unknown);
        Assert.Contains("Access Control", unknown);
    }

    [Theory]
    [InlineData("cctv; Lighting", "Review of key control", "CCTV|Lighting")]
    [InlineData("", "Review of key control and CCTV coverage", "Key Control|CCTV")]
    [InlineData("Retired Category", "", "*")]
    public void AProjectScopeFallsBackFromItsCategoriesToItsOlderScopeToAll(string assessmentScope, string legacyScope, string expected)
    {
        var modules = FacilityCatalog.ResolveProjectScopeModules(assessmentScope, legacyScope);

        Assert.Equal(expected == "*" ? FacilityCatalog.ScopeModules : expected.Split('|'), modules);
    }
}

public class KnowledgeCatalogTests
{
    [Fact]
    public void TermsAreSortedByCategoryAndATermMayStandInSeveralCategories()
    {
        var terms = KnowledgeCatalog.Terms;

        Assert.Equal(terms.Select(t => t.Category).Distinct().OrderBy(x => x), KnowledgeCatalog.Categories);
        Assert.Equal(terms.OrderBy(t => t.Category).ThenBy(t => t.Term), terms);
        Assert.Equal(new[] { "CPTED", "Perimeter Security" }, terms.Where(t => t.Term == "Landscaping").Select(t => t.Category));
    }
}

public class RiskScoringServiceTests
{
    private static Finding Finding(int id, int likelihood, int severity, int residual = 0, int post = 0, string category = "Access Control")
        => new() { Id = id, Likelihood = likelihood, Severity = severity, ResidualScore = residual, PostRemediationScore = post, Category = category };

    [Theory]
    [InlineData(0, "Low")]
    [InlineData(5, "Low")]
    [InlineData(6, "Moderate")]
    [InlineData(12, "High")]
    [InlineData(20, "Critical")]
    [InlineData(30, "Critical")]
    public void RawScoresAreRatedInFourBands(int raw, string rating)
        => Assert.Equal(rating, RiskScoringService.RatingForRawScore(raw));

    [Fact]
    public void OneCriticalFindingHoldsTheStageAtItsFloor()
    {
        var summary = RiskScoringService.Profile(new[] { Finding(1, 4, 5), Finding(2, 1, 5) }).Inherent;

        Assert.Equal((80, "Critical", 2, 1, 1), (summary.Score, summary.Rating, summary.FindingCount, summary.CriticalCount, summary.LowCount));
        Assert.Equal("80/100 - Critical", summary.Display);
    }

    [Fact]
    public void OnlyTheLatestActionDecidesWhetherAFindingIsRemediated()
    {
        var findings = new[] { Finding(1, 4, 5, residual: 15, post: 2) };
        CorrectiveAction Action(int id, string status) => new() { Id = id, FindingId = 1, Status = status };

        var reopened = RiskScoringService.Profile(findings, new[] { Action(2, "Open"), Action(1, "Completed") });
        var verified = RiskScoringService.Profile(findings, new[] { Action(1, "Open"), Action(2, "verified") });

        Assert.Equal((80, 60, 8), (reopened.Inherent.Score, reopened.CurrentResidual.Score, reopened.PostRemediation.Score));
        Assert.Equal((20, 25), (reopened.ReductionPoints, reopened.ReductionPercent));
        Assert.Equal((8, "Low"), (verified.CurrentResidual.Score, verified.CurrentResidual.Rating));
        Assert.Equal(60, RiskScoringService.Calculate(findings, new[] { Action(2, "Open") }).Score);
    }

    [Fact]
    public void NoFindingsAreNotRated()
    {
        var profile = RiskScoringService.Profile(Array.Empty<Finding>());

        Assert.Null(profile.Inherent.Score);
        Assert.Equal("Not Rated", profile.CurrentResidual.Display);
        Assert.Equal(0, profile.ReductionPercent);
    }

    [Fact]
    public void CategoriesGroupTrimmedNamesAndBlanksAsUncategorized()
    {
        var findings = new[] { Finding(1, 2, 3, category: "Lighting "), Finding(2, 4, 5, category: "Lighting"), Finding(3, 1, 1, category: " ") };

        var categories = RiskScoringService.CalculateCategories(findings);

        Assert.Equal(new[] { "Lighting", "Uncategorized" }, categories.Select(c => c.Label));
        Assert.Equal((2, 80), (categories[0].Inherent.FindingCount, categories[0].Inherent.Score));
    }
}
