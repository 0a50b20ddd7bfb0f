/*
 * Holds the Windows and PowerShell versions, privilege and domain context, and module names, and
 * formats all but the modules into three summary lines.
 */
using System.Collections.Generic;

namespace GalmeLia.Services;

public sealed record EnvironmentSnapshot(
    string Windows,
    string WindowsPowerShell,
    string PowerShell7,
    bool IsAdministrator,
    bool IsDomainContext,
    IReadOnlySet<string> Modules)
{
    /// <summary>
    /// The Modules set is left out of the text, and the two flags become fixed labels.
    /// </summary>
    public string Summary =>
        $"{Windows}\nWindows PS: {WindowsPowerShell}  •  PS 7: {PowerShell7}\n" +
        $"Aplikacja: {(IsAdministrator ? "administrator" : "zwykłe uprawnienia")}  •  " +
        $"Kontekst: {(IsDomainContext ? "domena" : "komputer lokalny")}";
}
