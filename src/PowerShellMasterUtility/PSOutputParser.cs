/*
 * Source-generated regular expressions that pull command names, messages, FullyQualifiedErrorId
 * and CategoryInfo values, and quoted module names out of PowerShell error text.
 */
using System.Text.RegularExpressions;

namespace PowerShellMasterUtility;

internal sealed partial class PSOutputParser
{
    /// <summary>
    /// Multiline makes ^ and $ match per line; the lookahead skips "+ ~~~" marker lines and "+
    /// CategoryInfo" or "+ FullyQualifiedErrorId" detail lines.
    /// </summary>
    [GeneratedRegex(@"^\+\s+(?![~]|CategoryInfo|FullyQualifiedErrorId)(?<command>[A-Za-z][^\r\n]*)$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex PlusCommandLine();

    /// <summary>
    /// Matches only at a line start, such as "Get-Item : Cannot find path", capturing "Get-Item"
    /// and the rest.
    /// </summary>
    [GeneratedRegex(@"^(?<command>[A-Za-z][A-Za-z0-9_.-]*)\s*:\s*(?<message>[^\r\n]+)", RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex CommandMessageLine();

    [GeneratedRegex(@"FullyQualifiedErrorId\s*:\s*(?<value>[^\r\n]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FullyQualifiedErrorIdLine();

    [GeneratedRegex(@"CategoryInfo\s*:\s*(?<value>[^\r\n]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CategoryInfoLine();

    /// <summary>
    /// Allows an optional call operator "&amp;" and an opening quote, so "&amp; 'Foo.exe'" yields
    /// "Foo.exe".
    /// </summary>
    [GeneratedRegex(@"^\s*(?:&\s*)?['\""]?([A-Za-z][A-Za-z0-9_.-]*)", RegexOptions.CultureInvariant)]
    private static partial Regex LeadingCommandName();

    /// <summary>
    /// Matches "module" or "modułu" followed by a quoted name.
    /// </summary>
    [GeneratedRegex(@"(?:module|modułu)\s+['\""](?<value>[A-Za-z0-9_.-]+)['\""]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ModuleNameLine();
}
