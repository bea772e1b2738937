/*
 * Turns a set of findings into 0–100 risk scores at three stages: inherent, current residual and
 * post-remediation. Profile builds a map of the latest corrective action for each finding. It then
 * calls CalculateStage three times, each time with a different per-finding raw-score selector.
 * CalculateStage blends a concentration measure with a floor taken from the worst finding, then
 * maps the score to a rating band. CalculateCategories runs Profile again on each category and
 * scenario group, using only that group's actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorviTra.Models;

namespace DorviTra.Services;

/// <summary>
/// A null Score, the default, means no findings were scored, and Display then shows "Not Rated".
/// </summary>
public sealed class AssessmentRiskSummary
{
    public int? Score { get; init; }
    public string Rating { get; init; } = "Not Rated";
    public int FindingCount { get; init; }
    public int CriticalCount { get; init; }
    public int HighCount { get; init; }
    public int ModerateCount { get; init; }
    public int LowCount { get; init; }

    public string Display => Score is null ? "Not Rated" : $"{Score}/100 - {Rating}";
}

public sealed class AssessmentRiskProfile
{
    public AssessmentRiskSummary Inherent { get; init; } = new();
    public AssessmentRiskSummary CurrentResidual { get; init; } = new();
    public AssessmentRiskSummary PostRemediation { get; init; } = new();

    /// <summary>
    /// A missing score counts as 0, and an increase in risk is reported as 0 rather than a negative
    /// number; for example, inherent 80 and residual 48 give 32.
    /// </summary>
    public int ReductionPoints =>
        Math.Max(0, (Inherent.Score ?? 0) - (CurrentResidual.Score ?? 0));

    /// <summary>
    /// Percent of the inherent score that was removed, rounded half away from zero; for example, 32
    /// of 80 gives 40, and a null or zero inherent score gives 0.
    /// </summary>
    public int ReductionPercent =>
        Inherent.Score is not null and not 0
            ? (int)Math.Round(ReductionPoints * 100.0 / Inherent.Score.Value, MidpointRounding.AwayFromZero)
            : 0;
}

public sealed class RiskCategorySummary
{
    public string Category { get; init; } = "";
    public string Scenario { get; init; } = "";
    public AssessmentRiskSummary Inherent { get; init; } = new();
    public AssessmentRiskSummary CurrentResidual { get; init; } = new();
    public AssessmentRiskSummary PostRemediation { get; init; } = new();

    public string Label =>
        string.IsNullOrWhiteSpace(Scenario) ? Category : $"{Category} / {Scenario}";
}

public static class RiskScoringService
{
    public static string RatingForRawScore(int rawScore)
    {
        // Raw scores are clamped to 1–25 before banding, so 0 rates Low and 30 rates Critical.
        int bounded = Math.Clamp(rawScore, 1, 25);

        if (bounded >= 20) return "Critical";
        if (bounded >= 12) return "High";
        if (bounded >= 6) return "Moderate";
        return "Low";
    }

    private static bool IsRemediationComplete(CorrectiveAction? action)
    {
        if (action is null) return false;
        string status = action.Status ?? "";
        // Only the latest action for a finding reaches this check; a null status becomes empty and
        // counts as incomplete.
        return status.Equals("Completed", StringComparison.OrdinalIgnoreCase) ||
               status.Equals("Closed", StringComparison.OrdinalIgnoreCase) ||
               status.Equals("Verified", StringComparison.OrdinalIgnoreCase) ||
               status.Equals("Implemented", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An empty collection returns the default unrated summary, so an empty stage has a null Score
    /// rather than 0.
    /// </summary>
    private static AssessmentRiskSummary CalculateStage(IReadOnlyCollection<Finding> findings, Func<Finding, int> rawSelector)
    {
        if (findings.Count == 0)
            return new AssessmentRiskSummary();

        var scored = findings
            .Select(f => (Finding: f, Raw: Math.Clamp(rawSelector(f), 1, 25)))
            .ToList();

        var raws = scored.Select(x => x.Raw).ToList();

        // Concentration blend favours a genuine residual priority spike,
        // while the floor prevents many remediated findings averaging away
        // an unresolved Critical/High item.
        int totalWeight = raws.Sum();
        double weightedConcentration = totalWeight == 0
            ? 0
            : raws.Sum(score => (double)score * score) / totalWeight;

        // The sum of squares divided by the sum never exceeds the largest raw value, so
        // multiplying by 4 keeps the result within 100.
        double concentration = weightedConcentration * 4.0;

        int maxRaw = raws.Max();
        // For example, raws 20 and 4 give a concentration of 416/24*4 ≈ 69.3, but the floor of 80
        // lifts the score to Critical.
        int floor = maxRaw >= 20 ? 80 : maxRaw >= 12 ? 48 : maxRaw >= 6 ? 24 : 4;
        double raw = Math.Max(concentration, floor);

        int score = (int)Math.Clamp(Math.Round(raw, MidpointRounding.AwayFromZero), 0, 100);

        // These thresholds match the floor values, so the worst finding's band is always the
        // lowest rating the stage can get.
        string rating = score >= 80 ? "Critical" :
                        score >= 48 ? "High" :
                        score >= 24 ? "Moderate" :
                        "Low";

        return new AssessmentRiskSummary
        {
            Score = score,
            Rating = rating,
            FindingCount = findings.Count,
            CriticalCount = scored.Count(x => RatingForRawScore(x.Raw) == "Critical"),
            HighCount = scored.Count(x => RatingForRawScore(x.Raw) == "High"),
            ModerateCount = scored.Count(x => RatingForRawScore(x.Raw) == "Moderate"),
            LowCount = scored.Count(x => RatingForRawScore(x.Raw) == "Low")
        };
    }

    public static AssessmentRiskSummary Calculate(IEnumerable<Finding> source)
    {
        return Calculate(source, null);
    }

    public static AssessmentRiskSummary Calculate(
        IEnumerable<Finding> source,
        IEnumerable<CorrectiveAction>? actions)
    {
        // Returns only the current residual stage; without actions, no remediation counts as
        // complete, so every finding uses its ResidualScore.
        return Profile(source, actions).CurrentResidual;
    }

    public static AssessmentRiskProfile Profile(
        IEnumerable<Finding> source,
        IEnumerable<CorrectiveAction>? actions = null)
    {
        var findings = source?.ToList() ?? new List<Finding>();

        // When a finding has several actions, the one with the highest Id is kept as its latest.
        var actionMap = (actions ?? Enumerable.Empty<CorrectiveAction>())
            .GroupBy(a => a.FindingId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(a => a.Id).First());

        int RawScore(Finding finding)
        {
            return finding.Score;
        }

        int ResidualScore(Finding finding)
        {
            // The post-remediation score replaces the residual score only once the latest action
            // reaches a completed status.
            return actionMap.TryGetValue(finding.Id, out CorrectiveAction? action)
                && IsRemediationComplete(action)
                    ? finding.PostRemediationScore
                    : finding.ResidualScore;
        }

        int PostScore(Finding finding)
        {
            return finding.PostRemediationScore;
        }

        return new AssessmentRiskProfile
        {
            Inherent = CalculateStage(findings, RawScore),
            CurrentResidual = CalculateStage(findings, ResidualScore),
            PostRemediation = CalculateStage(findings, PostScore)
        };
    }

    public static List<RiskCategorySummary> CalculateCategories(
        IEnumerable<Finding> source,
        IEnumerable<CorrectiveAction>? actions = null)
    {
        var findings = source?.ToList() ?? new List<Finding>();
        var actionsList = actions?.ToList() ?? new List<CorrectiveAction>();

        // Grouping compares trimmed strings case-sensitively, so "Fire" and "fire" form separate
        // groups, while ordering ignores case.
        return findings
            .GroupBy(f => new
            {
                Category = string.IsNullOrWhiteSpace(f.Category) ? "Uncategorized" : f.Category.Trim(),
                Scenario = (f.Scenario ?? "").Trim()
            })
            .OrderBy(g => g.Key.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.Key.Scenario, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var items = g.ToList();
                var ids = items.Select(f => f.Id).ToHashSet();
                // Actions are filtered to this group's finding ids so that Profile only sees the
                // remediation records that apply to this group.
                var categoryActions = actionsList
                    .Where(a => ids.Contains(a.FindingId))
                    .ToList();

                var profile = Profile(items, categoryActions);
                return new RiskCategorySummary
                {
                    Category = g.Key.Category,
                    Scenario = g.Key.Scenario,
                    Inherent = profile.Inherent,
                    CurrentResidual = profile.CurrentResidual,
                    PostRemediation = profile.PostRemediation
                };
            })
            .ToList();
    }
}
