/*
 * Immutable records carrying script analysis results. Line, Priority, Level, Category and State
 * hold whatever values their producer assigns.
 */
namespace GalmeLia.Services;

public sealed record ScriptPlanStep(int Line, string Command, string Description, bool RequiresAdministrator);
public sealed record ScriptImprovement(int Line, string Priority, string Title, string Description);
public sealed record ScriptRiskFinding(int Line, string Level, string Category, string Description);
public sealed record ScriptEnvironmentRequirement(int Line, string State, string Name, string Description);
