using System.Collections.Generic;

namespace GalmeLia.Services;

/// <summary>
/// 脚本洞察：行动计划、权限评估、风险提示等信息。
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
