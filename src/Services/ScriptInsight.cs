using System.Collections.Generic;

namespace GalmeLia.Services;

/// <summary>
/// Script insight: the action plan, the rights assessment, risks, improvements and requirements.
/// </summary>
public sealed record ScriptInsight(
    string Headline,
    string Summary,
    IReadOnlyList<ScriptPlanStep> Steps,
    string PermissionLevel,
    IReadOnlyList<string> PermissionReasons,
    bool RequiresAdministrator,
    IReadOnlyList<ScriptImprovement> Improvements,
    IReadOnlyList<ScriptRiskFinding> Risks,
    IReadOnlyList<ScriptEnvironmentRequirement> Requirements);
