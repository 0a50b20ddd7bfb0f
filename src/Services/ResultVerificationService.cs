/*
 * Builds a read-only PowerShell command that lets the user confirm a reported command had the
 * intended effect. Create skips failed commands and takes the cmdlet name from the first knowledge
 * entry, or else parses it from the command text. It then pulls parameter values out of the
 * command with Parameter and maps the lowercased name to a matching query. Verification adds the
 * extracted value as a named parameter, or falls back to the bare query plus a hint. The result is
 * null when there is no name, no mapping, or a required value is missing.
 */
using System.Text.RegularExpressions;
using GalmeLia.Models;

namespace GalmeLia.Services;

/// <summary>
/// Command is a read-only PowerShell command; Explanation says what its result should show.
/// </summary>
public sealed record ResultVerification(string Command, string Explanation);

public static class ResultVerificationService
{
    public static ResultVerification? Create(CommandReport report, IReadOnlyList<CommandKnowledge> knowledge)
    {
        // A command that reported a runtime error or an "Error" status (compared
        // case-insensitively) has no state worth checking, so no verification is offered.
        if (report.HasRuntimeError || string.Equals(report.Status, "Error", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var command = report.Command ?? string.Empty;
        // The first knowledge entry takes precedence over the parsed name. A null command becomes
        // an empty string, so the parse yields an empty name and Create returns null.
        var name = knowledge.FirstOrDefault()?.Name ?? FirstCommandName(command);
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // The names are tried in order and the first one present wins. For example, "Start-Service
        // -Name Spooler" gives target "Spooler". For identity, -Identity is preferred over -Name.
        var target = Parameter(command, "Name", "Identity", "LiteralPath", "Path", "Destination", "TaskName", "VMName");
        var identity = Parameter(command, "Identity", "Name");

        // Lowercasing makes the match case-insensitive. Entries that need a value return null when
        // it is missing, except where Verification can fall back to an unfiltered query. The AD
        // user entries instead list the first 20 accounts.
        return name.ToLowerInvariant() switch
        {
            "start-service" => Verification("Get-Service", "Name", target, "Oczekiwany stan usługi: Running."),
            "restart-service" => Verification("Get-Service", "Name", target, "Po restarcie oczekiwany stan usługi: Running."),
            "stop-service" => Verification("Get-Service", "Name", target, "Oczekiwany stan usługi: Stopped."),
            "set-service" => Verification("Get-Service", "Name", target, "Pokaże bieżący stan usługi; konfigurację startu sprawdzisz w jej właściwości StartType."),
            "enable-localuser" => Verification("Get-LocalUser", "Name", target, "W wyniku właściwość Enabled powinna mieć wartość True."),
            "disable-localuser" => Verification("Get-LocalUser", "Name", target, "W wyniku właściwość Enabled powinna mieć wartość False."),
            "new-localuser" => Verification("Get-LocalUser", "Name", target, "Potwierdzi, że konto zostało utworzone."),
            "enable-adaccount" or "unlock-adaccount" or "disable-adaccount" or "set-aduser" or "new-aduser" => string.IsNullOrWhiteSpace(identity)
                ? new ResultVerification("Get-ADUser -Filter * -Properties Enabled,LockedOut | Select-Object -First 20 Name,Enabled,LockedOut", "Pokaże stan kont AD; zawęź wynik do właściwego użytkownika.")
                : new ResultVerification($"Get-ADUser -Identity {identity} -Properties Enabled,LockedOut | Select-Object Name,Enabled,LockedOut", "Sprawdzi dokładnie konto zmienione w Active Directory."),
            "add-adgroupmember" or "remove-adgroupmember" => string.IsNullOrWhiteSpace(identity) ? null : new ResultVerification($"Get-ADGroupMember -Identity {identity}", "Wyświetli aktualnych członków zmienionej grupy."),
            "new-item" or "set-item" => string.IsNullOrWhiteSpace(target) ? null : new ResultVerification($"Test-Path -LiteralPath {target}", "Po utworzeniu lub zmianie zasobu oczekiwany wynik to True."),
            "remove-item" => string.IsNullOrWhiteSpace(target) ? null : new ResultVerification($"Test-Path -LiteralPath {target}", "Po usunięciu zasobu oczekiwany wynik to False."),
            "copy-item" or "move-item" => string.IsNullOrWhiteSpace(Parameter(command, "Destination")) ? null : new ResultVerification($"Test-Path -LiteralPath {Parameter(command, "Destination")}", "Sprawdzi, czy element pojawił się w miejscu docelowym."),
            "set-dnsclientserveraddress" => Verification("Get-DnsClientServerAddress", "InterfaceAlias", Parameter(command, "InterfaceAlias"), "Pokaże serwery DNS przypisane do interfejsu."),
            "new-netipaddress" or "remove-netipaddress" => Verification("Get-NetIPAddress", "InterfaceAlias", Parameter(command, "InterfaceAlias"), "Pokaże aktualne adresy IP interfejsu."),
            "set-timezone" => new ResultVerification("Get-TimeZone", "Potwierdzi aktywną strefę czasową."),
            "set-executionpolicy" => new ResultVerification("Get-ExecutionPolicy -List", "Pokaże politykę wykonywania we wszystkich zakresach."),
            "import-module" or "install-module" => Verification("Get-Module -ListAvailable", "Name", target, "Sprawdzi, czy moduł jest dostępny dla PowerShell."),
            "start-scheduledtask" or "stop-scheduledtask" => Verification("Get-ScheduledTaskInfo", "TaskName", Parameter(command, "TaskName"), "Pokaże stan i ostatni wynik zadania."),
            "checkpoint-vm" => Verification("Get-VMSnapshot", "VMName", Parameter(command, "VMName"), "Wyświetli punkty kontrolne wskazanej maszyny wirtualnej."),
            "enable-netadapter" or "disable-netadapter" => Verification("Get-NetAdapter", "Name", target, "Pokaże aktualny stan interfejsu sieciowego."),
            _ => null
        };
    }

    /// <summary>
    /// With a value, ("Get-Service", "Name", "Spooler") becomes "Get-Service -Name Spooler". With a
    /// blank value, the bare command is returned and the explanation gets an extra hint to narrow
    /// the output.
    /// </summary>
    private static ResultVerification Verification(string command, string parameter, string value, string explanation)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return new ResultVerification($"{command} -{parameter} {value}", explanation);
        }

        return new ResultVerification(command, explanation + " W razie potrzeby dodaj parametr zawężający wynik.");
    }

    /// <summary>
    /// Returns the value of the first listed parameter found, or an empty string. The lookbehind
    /// rejects a dash that follows a word character or another dash, and \s+ stops "-Names" from
    /// matching "-Name". Matching ignores case. A quoted value keeps its quotes, so "-Path 'C:\a b'
    /// | x" yields "'C:\a b'". An unquoted value ends at whitespace, a pipe or a semicolon.
    /// </summary>
    private static string Parameter(string source, params string[] names)
    {
        foreach (var name in names)
        {
            var match = Regex.Match(source, @"(?i)(?<![\w-])-" + Regex.Escape(name) + @"\s+(?<value>'[^']*'|""[^""]*""|[^\s|;]+)", RegexOptions.CultureInvariant);
            if (match.Success)
            {
                return match.Groups["value"].Value;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Skips leading whitespace, an optional &amp; call operator and an opening quote, then
    /// captures a name that starts with a letter. For example, "&amp; 'Get-Foo' -X" gives
    /// "Get-Foo". An empty string means nothing matched.
    /// </summary>
    private static string FirstCommandName(string source)
    {
        var match = Regex.Match(source, @"^\s*(?:&\s*)?['\""]?([A-Za-z][A-Za-z0-9_.-]*)", RegexOptions.CultureInvariant);
        return match.Success ? match.Groups[1].Value : string.Empty;
    }
}
