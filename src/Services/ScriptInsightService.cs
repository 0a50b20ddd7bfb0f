using System.Text.RegularExpressions;
using GalmeLia.Models;

namespace GalmeLia.Services;

/// <summary>Creates a practical deployment plan from the currently edited script.</summary>
public sealed class ScriptInsightService
{
    /// <summary>
    /// Module names treated as shipped with PowerShell, compared case-insensitively. In
    /// BuildRequirements these get the WBUDOWANE status without consulting the environment
    /// snapshot.
    /// </summary>
    private static readonly IReadOnlySet<string> BuiltInModules = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft.PowerShell.Core",
        "Microsoft.PowerShell.Management",
        "Microsoft.PowerShell.Utility",
        "Microsoft.PowerShell.Security",
        "Microsoft.PowerShell.Diagnostics",
        "Microsoft.WSMan.Management",
        "CimCmdlets"
    };

    /// <summary>
    /// Matches a line that starts with &amp; after optional whitespace. The target is a
    /// double-quoted string, a single-quoted string (quotes kept) or a run of non-whitespace, and
    /// anything after further whitespace is captured as arguments. For example, &amp; "setup.exe"
    /// -i cfg.xml gives target "setup.exe" (with quotes) and arguments -i cfg.xml.
    /// </summary>
    private static readonly Regex NativeInvocation = new(
        @"^\s*&\s*(?<target>(?:""[^""]+""|'[^']+'|\S+))(?:\s+(?<arguments>.*))?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches C:\ (any case) when no word character precedes it, unless it is directly followed by
    /// Users\, Temp\ or Windows\Temp\. So C:\Tools\ matches, while C:\Users\x and C:\Windows\Temp\x
    /// do not.
    /// </summary>
    private static readonly Regex RootSystemPath = new(
        @"(?i)(?<![\w])C:\\(?!Users\\|Temp\\|Windows\\Temp\\)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Counts as installation: the whole word install (Install-Module matches because the hyphen is
    /// a boundary; installer does not), a standalone -i bounded by whitespace or line ends, or two
    /// specific executable names. It is applied to single trimmed lines and also to the whole
    /// script.
    /// </summary>
    private static readonly Regex InstallationIntent = new(
        @"(?i)(?:\binstall\b|(?:^|\s)-i(?:\s|$)|sysmon(?:64)?\.exe|elastic-agent(?:\.exe)?)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a UNC path: two backslashes, a server segment free of backslashes, whitespace and
    /// quotes, another backslash, then non-whitespace, non-quote text. \\srv\share matches; \\srv
    /// alone does not. Because whitespace is excluded, a match never crosses a line break.
    /// </summary>
    private static readonly Regex NetworkShare = new(
        @"\\\\[^\\\s'""]+\\[^\s'""]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Supplies FindInCommand for per-line step detection in Analyze, and All for module and
    /// compatibility lookups in BuildRequirements.
    /// </summary>
    private readonly CommandKnowledgeService _knowledge;

    public ScriptInsightService(CommandKnowledgeService knowledge)
    {
        _knowledge = knowledge;
    }

    /// <summary>
    /// report provides the status text for the summary and extra module names. When environment is
    /// null, administrator, domain and module availability are all treated as unconfirmed.
    /// </summary>
    public ScriptInsight Analyze(string code, CommandReport report, EnvironmentSnapshot? environment = null)
    {
        // CRLF is normalised first so that array index + 1 is the line number shown to the user.
        // Empty code still yields one empty line, so the summary reports 1 line.
        var lines = code.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var steps = new List<ScriptPlanStep>();
        // Case-insensitive so the same note produced by several lines, such as the same admin
        // command used twice, is kept only once.
        var riskSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var requiresAdmin = false;

        for (var index = 0; index < lines.Length; index++)
        {
            var sourceLine = lines[index];
            var trimmed = sourceLine.Trim();
            // Blank lines and lines whose trimmed text starts with # produce no steps. The later
            // C:\ scan applies its own comment filter.
            if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith('#'))
                continue;

            // The untrimmed line is passed on. Each returned entry becomes a step, and an Admin
            // entry both sets the admin flag and adds a note keyed by the command name.
            foreach (var knowledge in _knowledge.FindInCommand(sourceLine))
            {
                steps.Add(new ScriptPlanStep(index + 1, knowledge.Name, knowledge.Summary.Trim(), knowledge.Admin));
                if (knowledge.Admin)
                {
                    requiresAdmin = true;
                    riskSet.Add($"Polecenie {knowledge.Name} zwykle wymaga podwyższonych uprawnień.");
                }
            }

            // Must run after the knowledge steps for this line are added, because AddFallbackStep
            // skips the line when a Start-BitsTransfer step already exists there. Without this
            // order the same line would get two steps.
            AddFallbackStep(sourceLine, index + 1, steps, "Start-BitsTransfer", "Pobiera plik w tle z podanego źródła do wskazanego katalogu.");

            var nativeMatch = NativeInvocation.Match(trimmed);
            if (nativeMatch.Success)
            {
                var target = nativeMatch.Groups["target"].Value.Trim();
                var arguments = nativeMatch.Groups["arguments"].Value.Trim();
                // Tested on the whole trimmed line, so the word install inside the target path
                // also marks the call as an installation.
                var installLike = InstallationIntent.IsMatch(trimmed);
                var description = installLike
                    ? "Uruchamia program zewnętrzny w trybie instalacji lub rejestracji usługi."
                    : "Uruchamia program zewnętrzny wskazany przez skrypt.";
                // The step's command is the invocation target cut to 42 characters, and the step
                // counts as needing administrator rights only when it looks like an installation.
                steps.Add(new ScriptPlanStep(index + 1, Shorten(target, 42), description, installLike));

                if (installLike)
                {
                    requiresAdmin = true;
                    riskSet.Add("Skrypt uruchamia instalator lub narzędzie rejestrujące usługę systemową.");
                }

                // A case-insensitive substring check, so -AcceptEula or -accepteula:true also
                // count.
                if (!string.IsNullOrWhiteSpace(arguments) &&
                    arguments.Contains("-accepteula", StringComparison.OrdinalIgnoreCase))
                {
                    riskSet.Add("Uruchamiane narzędzie automatycznie akceptuje warunki EULA.");
                }
            }
        }

        // Unlike the step loop, this scans every line with TrimStart only and skips just lines
        // starting with #. Any unexcluded C:\ path forces the admin verdict even when no step
        // requires it.
        if (lines.Any(line => !line.TrimStart().StartsWith('#') && RootSystemPath.IsMatch(line)))
        {
            requiresAdmin = true;
            riskSet.Add("Skrypt zapisuje bezpośrednio w katalogu na dysku systemowym C:\\.");
        }

        // Whole-script checks. These can add notes without any step on the matching line.
        if (NetworkShare.IsMatch(code))
            riskSet.Add("Konto uruchamiające musi mieć dostęp do odczytu używanego udziału sieciowego.");

        // Both conditions are checked on the entire script, so Get-Service on one line and install
        // on another are enough.
        if (code.Contains("Get-Service", StringComparison.OrdinalIgnoreCase) &&
            InstallationIntent.IsMatch(code))
        {
            riskSet.Add("Skrypt sprawdza usługę, a następnie może instalować jej składniki.");
        }

        // Steps are ordered by line, then by command name. Only the first 30 are kept, and every
        // builder below sees only these, so steps from late lines in a long script drop out of the
        // headline, summary, requirements and improvements.
        var orderedSteps = steps
            .OrderBy(step => step.Line)
            .ThenBy(step => step.Command, StringComparer.OrdinalIgnoreCase)
            .Take(30)
            .ToList();

        // The builders receive the capped steps but the full code and all lines, so the text-based
        // checks still cover the whole script.
        var improvements = BuildImprovements(code, lines, orderedSteps);
        var risks = BuildRisks(code, lines, orderedSteps);
        var requirements = BuildRequirements(code, lines, orderedSteps, report, environment, requiresAdmin);
        var headline = BuildHeadline(orderedSteps, code);
        var summary = BuildSummary(orderedSteps, improvements, lines.Length, report);
        // Three outcomes. Needing admin wins; otherwise any collected note (share access, EULA,
        // service-then-install) gives the standard-user-plus-resources text; otherwise plain
        // standard rights.
        var adminStatus = requiresAdmin
            ? "Administrator lokalny — prawdopodobnie wymagany"
            : riskSet.Count > 0
                ? "Standardowy użytkownik oraz dostęp do wskazanych zasobów"
                : "Standardowe uprawnienia użytkownika";

        // Must stay after adminStatus is computed: adding this default note first would make the
        // count never zero and hide the plain-rights outcome.
        if (riskSet.Count == 0)
            riskSet.Add("Nie wykryto operacji, która jednoznacznie wymaga podwyższonych uprawnień.");

        return new ScriptInsight(
            headline,
            summary,
            orderedSteps,
            adminStatus,
            riskSet.ToList(),
            requiresAdmin,
            improvements,
            risks,
            requirements);
    }

    /// <summary>
    /// Returns the first matching case in priority order. Install intent comes from the whole code,
    /// not from steps. Service work means any step command containing Service. Example:
    /// Start-BitsTransfer and Expand-Archive steps plus the word install anywhere gives the first
    /// headline.
    /// </summary>
    private static string BuildHeadline(IReadOnlyList<ScriptPlanStep> steps, string code)
    {
        var hasDownload = HasCommand(steps, "Start-BitsTransfer") || HasCommand(steps, "Invoke-WebRequest");
        var hasArchive = HasCommand(steps, "Expand-Archive");
        var hasInstall = InstallationIntent.IsMatch(code);
        var hasServiceWork = steps.Any(step => step.Command.Contains("Service", StringComparison.OrdinalIgnoreCase));

        if (hasDownload && hasArchive && hasInstall)
            return "Skrypt pobiera, rozpakowuje i instaluje pakiety administracyjne.";
        if (hasDownload && hasArchive)
            return "Skrypt pobiera pliki i przygotowuje ich rozpakowaną zawartość.";
        if (hasInstall && hasServiceWork)
            return "Skrypt sprawdza usługi i uruchamia instalację ich składników.";
        if (hasServiceWork)
            return "Skrypt odczytuje lub zmienia stan usług systemowych.";

        return steps.Count == 0
            ? "Skrypt zawiera logikę PowerShell bez rozpoznanych operacji administracyjnych."
            : "Skrypt wykonuje zestaw operacji administracyjnych PowerShell.";
    }

    private static string BuildSummary(
        IReadOnlyList<ScriptPlanStep> steps,
        IReadOnlyList<ScriptImprovement> improvements,
        int lineCount,
        CommandReport report)
    {
        // Trailing periods are removed before de-duplication so that descriptions differing only
        // by the final dot merge. At most four distinct descriptions are kept.
        var actions = steps
            .Select(step => step.Description.TrimEnd('.'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4)
            .ToArray();

        // Joined with "; " and ended with a single period. For example, descriptions "A." and "B."
        // become "A; B.".
        var actionText = actions.Length == 0
            ? "Nie znaleziono poleceń wymagających opisu."
            : string.Join("; ", actions) + ".";

        var improvementText = improvements.Count == 0
            ? "Nie mam dodatkowych sugestii ulepszeń."
            : $"Przygotowałem {improvements.Count} sugestii ulepszeń.";

        // lineCount counts every line, including blank and comment lines, while steps.Count is the
        // value after the 30-step cap.
        return $"Przeanalizowano {lineCount} wierszy i rozpoznano {steps.Count} kroków. {actionText} " +
               $"Wynik kontroli technicznej: {PolishStatus(report.Status)}. {improvementText}";
    }

    /// <summary>
    /// Checks each non-blank, non-comment line against fixed command and pattern groups and records
    /// at most one finding per line and category. One share finding is added for the whole script.
    /// </summary>
    private static IReadOnlyList<ScriptRiskFinding> BuildRisks(
        string code,
        IReadOnlyList<string> lines,
        IReadOnlyList<ScriptPlanStep> steps)
    {
        var findings = new List<ScriptRiskFinding>();

        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            var trimmed = line.Trim();
            if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith('#'))
                continue;

            var lineNumber = index + 1;

            // else-if: a disk-formatting command on a line suppresses the data-deletion finding
            // for that same line.
            if (ContainsCommand(line, "Format-Volume", "Clear-Disk", "Initialize-Disk"))
            {
                AddRisk(findings, lineNumber, "Krytyczne", "Dyski i woluminy",
                    "Polecenie może sformatować, wyczyścić albo ponownie zainicjalizować nośnik danych.");
            }
            else if (ContainsCommand(line, "Remove-Item", "Clear-Content", "Remove-SmbShare"))
            {
                AddRisk(findings, lineNumber, "Wysokie", "Usuwanie danych",
                    "Operacja może nieodwracalnie usunąć pliki, zawartość lub udostępniony zasób. Sprawdź zakres, kopię zapasową i działanie -WhatIf.");
            }

            // Needs both a registry hive prefix and a writing command on the same line.
            // Remove-Item on HKLM: therefore yields both a deletion finding and a registry
            // finding.
            if (Regex.IsMatch(line, @"(?i)(?:HKLM:|HKCU:|Registry::)") &&
                ContainsCommand(line, "Set-ItemProperty", "New-ItemProperty", "Remove-ItemProperty", "Remove-Item"))
            {
                AddRisk(findings, lineNumber, "Wysokie", "Rejestr Windows",
                    "Skrypt zmienia rejestr. Błędna ścieżka lub wartość może wpłynąć na system albo aplikacje.");
            }

            if (ContainsCommand(line, "Stop-Service", "Restart-Service", "Set-Service", "New-Service", "Remove-Service"))
            {
                AddRisk(findings, lineNumber, "Wysokie", "Usługi systemowe",
                    "Zmiana lub zatrzymanie usługi może przerwać działanie systemu albo programu zależnego.");
            }

            if (Regex.IsMatch(line, @"(?i)(?:New|Set|Remove|Enable|Disable)-NetFirewallRule"))
            {
                AddRisk(findings, lineNumber, "Wysokie", "Zapora sieciowa",
                    "Skrypt zmienia reguły zapory, co może otworzyć dostęp do hosta albo odciąć połączenie administracyjne.");
            }

            // Matches, for example, New-LocalUser, Set-ADUser, Disable-User and Add-ADGroupMember.
            // There are no token boundaries here, unlike ContainsCommand.
            if (Regex.IsMatch(line, @"(?i)(?:New|Set|Remove|Disable|Enable|Unlock)-(?:AD|Local)?User|(?:Add|Remove)-ADGroupMember"))
            {
                AddRisk(findings, lineNumber, "Wysokie", "Konta i grupy",
                    "Operacja zmienia konto użytkownika lub członkostwo grupy. Zweryfikuj tożsamość, zakres oraz możliwość cofnięcia.");
            }

            // Any command that uses a -ComputerName parameter counts as remote execution, not only
            // the session cmdlets.
            if (ContainsCommand(line, "Invoke-Command", "Enter-PSSession", "New-PSSession") ||
                line.Contains("-ComputerName", StringComparison.OrdinalIgnoreCase))
            {
                AddRisk(findings, lineNumber, "Średnie", "Wykonanie zdalne",
                    "Polecenie działa na innym komputerze. Potwierdź nazwę hosta, poświadczenia i zakres zmian.");
            }

            if (ContainsCommand(line, "Set-ExecutionPolicy"))
            {
                AddRisk(findings, lineNumber, "Wysokie", "Polityka wykonywania",
                    "Zmiana ExecutionPolicy wpływa na zasady uruchamiania skryptów. Ogranicz zakres i nie obniżaj ochrony bez potrzeby.");
            }

            if (Regex.IsMatch(line, @"(?i)(?:Register|Set|Unregister)-ScheduledTask"))
            {
                AddRisk(findings, lineNumber, "Wysokie", "Zadania cykliczne",
                    "Skrypt tworzy lub zmienia zadanie, które może później uruchamiać kod automatycznie.");
            }

            // Same native-call test as in Analyze. An installation-like call is rated Wysokie, any
            // other external program Średnie.
            var nativeMatch = NativeInvocation.Match(trimmed);
            if (nativeMatch.Success)
            {
                var installLike = InstallationIntent.IsMatch(trimmed);
                AddRisk(
                    findings,
                    lineNumber,
                    installLike ? "Wysokie" : "Średnie",
                    installLike ? "Instalacja programu" : "Program zewnętrzny",
                    installLike
                        ? "Uruchamiany plik może instalować komponenty lub rejestrować usługę. Zweryfikuj źródło, podpis i kod wyjścia."
                        : "PowerShell przekazuje sterowanie do programu zewnętrznego, którego zachowanie nie jest w pełni widoczne w analizie skryptu.");
            }

            if (ContainsCommand(line, "Start-BitsTransfer", "Invoke-WebRequest", "Invoke-RestMethod"))
            {
                AddRisk(findings, lineNumber, "Średnie", "Pobieranie danych",
                    "Skrypt pobiera zawartość. Przed użyciem pliku sprawdź źródło, integralność i podpis cyfrowy.");
            }
        }

        if (NetworkShare.IsMatch(code))
        {
            // The finding is placed on the first line containing a UNC path. Since a match cannot
            // span lines, this is never 0.
            var line = FindLine(lines, candidate => NetworkShare.IsMatch(candidate));
            AddRisk(findings, line, "Średnie", "Udział sieciowy",
                "Treść pochodzi z zasobu UNC. Uprawnienia lub zawartość udziału mogą zmienić się niezależnie od skryptu.");
        }

        // Sorted by severity rank, then by line, and capped at 16. When there are more findings,
        // the lowest-severity ones are dropped first.
        return findings
            .OrderBy(item => RiskOrder(item.Level))
            .ThenBy(item => item.Line)
            .Take(16)
            .ToList();
    }

    /// <summary>
    /// Builds environment checks in a fixed order: admin, modules, PowerShell version, share, web,
    /// BITS, disk space, AD, remoting. Duplicates are removed by name and the list is capped.
    /// </summary>
    private IReadOnlyList<ScriptEnvironmentRequirement> BuildRequirements(
        string code,
        IReadOnlyList<string> lines,
        IReadOnlyList<ScriptPlanStep> steps,
        CommandReport report,
        EnvironmentSnapshot? environment,
        bool requiresAdministrator)
    {
        var requirements = new List<ScriptEnvironmentRequirement>();
        // Knowledge entries whose Name equals the command of a kept step, case-insensitively.
        // Native-call steps named after a path usually match nothing.
        var commandMatches = _knowledge.All
            .Where(item => steps.Any(step => step.Command.Equals(item.Name, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        if (requiresAdministrator)
        {
            requirements.Add(new ScriptEnvironmentRequirement(
                steps.FirstOrDefault(step => step.RequiresAdministrator)?.Line ?? 1,
                environment?.IsAdministrator == true ? "GOTOWE" : "WYMAGANE",
                "Uprawnienia administratora",
                environment?.IsAdministrator == true
                    ? "Aplikacja działa obecnie jako administrator, ale skrypt należy uruchomić w równie podwyższonej konsoli."
                    : "Uruchom PowerShell jako administrator dopiero po sprawdzeniu planu i wykonaniu kopii zapasowej."));
        }

        // Module names come from matched knowledge entries plus the report's list. Blanks are
        // dropped and duplicates are merged case-insensitively.
        var modules = commandMatches
            .Select(item => item.Module)
            .Concat(report.Modules)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var module in modules)
        {
            var builtIn = BuiltInModules.Contains(module);
            // With a null environment, `null == true` is false, so any non-built-in module gets
            // SPRAWDŹ.
            var localAvailable = builtIn || environment?.Modules.Contains(module) == true;
            var lineForModule = steps.FirstOrDefault(step => _knowledge.All.Any(item =>
                item.Name.Equals(step.Command, StringComparison.OrdinalIgnoreCase) &&
                item.Module.Equals(module, StringComparison.OrdinalIgnoreCase)))?.Line ?? 1;
            requirements.Add(new ScriptEnvironmentRequirement(
                lineForModule,
                builtIn ? "WBUDOWANE" : localAvailable ? "GOTOWE" : "SPRAWDŹ",
                $"Moduł {module}",
                builtIn
                    ? "Moduł jest składnikiem standardowej instalacji PowerShell."
                    : localAvailable
                        ? "Moduł znaleziono w typowych lokalizacjach tego komputera."
                        : $"Nie potwierdziłem modułu lokalnie. Sprawdź: Get-Module -ListAvailable -Name {module}."));
        }

        var compat = commandMatches
            .Select(item => item.Compat)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        requirements.Add(new ScriptEnvironmentRequirement(
            1,
            "ZGODNOŚĆ",
            "Wersja PowerShell",
            compat.Length == 0
                ? "Sprawdź działanie zarówno w Windows PowerShell 5.1, jak i PowerShell 7, jeśli skrypt ma obsługiwać oba środowiska."
                : $"Wymagania wykrytych poleceń: {string.Join(", ", compat)}."));

        if (NetworkShare.IsMatch(code))
        {
            requirements.Add(new ScriptEnvironmentRequirement(
                FindLine(lines, line => NetworkShare.IsMatch(line)),
                "WYMAGANE",
                "Dostęp do udziału sieciowego",
                "Konto uruchamiające potrzebuje prawa odczytu zasobu UNC oraz aktywnego połączenia z siecią firmową lub VPN."));
        }

        if (Regex.IsMatch(code, @"(?i)https?://"))
        {
            requirements.Add(new ScriptEnvironmentRequirement(
                FindLine(lines, line => Regex.IsMatch(line, @"(?i)https?://")),
                "WYMAGANE",
                "Połączenie internetowe lub intranetowe",
                "Host docelowy, DNS, proxy i zapora muszą zezwalać na połączenie używane przez skrypt."));
        }

        if (HasCommand(steps, "Start-BitsTransfer"))
        {
            requirements.Add(new ScriptEnvironmentRequirement(
                steps.First(step => step.Command.Equals("Start-BitsTransfer", StringComparison.OrdinalIgnoreCase)).Line,
                "SPRAWDŹ",
                "Usługa BITS",
                "Usługa Background Intelligent Transfer Service musi być dostępna i nie może być zablokowana przez zasady systemowe."));
        }

        if (HasCommand(steps, "Expand-Archive") || HasCommand(steps, "Start-BitsTransfer"))
        {
            requirements.Add(new ScriptEnvironmentRequirement(
                steps.First(step => step.Command.Equals("Expand-Archive", StringComparison.OrdinalIgnoreCase) ||
                                    step.Command.Equals("Start-BitsTransfer", StringComparison.OrdinalIgnoreCase)).Line,
                "SPRAWDŹ",
                "Wolne miejsce na dysku",
                "Zarezerwuj miejsce na pobrany pakiet, rozpakowaną kopię i pliki tymczasowe; skrypt nie podaje ich rozmiaru."));
        }

        if (steps.Any(step => step.Command.Contains("-AD", StringComparison.Ordinal)) ||
            code.Contains("ActiveDirectory", StringComparison.OrdinalIgnoreCase))
        {
            requirements.Add(new ScriptEnvironmentRequirement(
                steps.FirstOrDefault(step => step.Command.Contains("-AD", StringComparison.Ordinal))?.Line ?? 1,
                environment?.IsDomainContext == true ? "GOTOWE" : "SPRAWDŹ",
                "Łączność z Active Directory",
                "Wymagane są DNS domeny, dostęp do kontrolera domeny oraz delegowane prawa do wskazanego obiektu."));
        }

        // The is/or pattern compares exactly and case-sensitively, unlike HasCommand, so a step
        // named invoke-command does not trigger this check.
        if (steps.Any(step => step.Command is "Invoke-Command" or "Enter-PSSession" or "New-PSSession"))
        {
            requirements.Add(new ScriptEnvironmentRequirement(
                steps.First(step => step.Command is "Invoke-Command" or "Enter-PSSession" or "New-PSSession").Line,
                "SPRAWDŹ",
                "PowerShell Remoting / WinRM",
                "Host docelowy musi odpowiadać przez WinRM, a konto powinno mieć prawo utworzenia sesji zdalnej."));
        }

        // Keeps the first entry per name, then at most 14. With many modules, the version check
        // and later entries can be cut off.
        return requirements
            .GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Take(14)
            .ToList();
    }

    /// <summary>
    /// Suggestions come from text heuristics over the whole code combined with the capped steps.
    /// The result holds at most 8, in the order the checks run.
    /// </summary>
    private static IReadOnlyList<ScriptImprovement> BuildImprovements(
        string code,
        IReadOnlyList<string> lines,
        IReadOnlyList<ScriptPlanStep> steps)
    {
        var items = new List<ScriptImprovement>();
        // A step counts as writing when it requires admin or its command starts with New-, Set-,
        // Remove-, Start- or Expand-.
        var hasWrite = steps.Any(step =>
            step.RequiresAdministrator ||
            step.Command.StartsWith("New-", StringComparison.OrdinalIgnoreCase) ||
            step.Command.StartsWith("Set-", StringComparison.OrdinalIgnoreCase) ||
            step.Command.StartsWith("Remove-", StringComparison.OrdinalIgnoreCase) ||
            step.Command.StartsWith("Start-", StringComparison.OrdinalIgnoreCase) ||
            step.Command.StartsWith("Expand-", StringComparison.OrdinalIgnoreCase));

        // Commands that appear in more than one step, up to four of them.
        var repeatedCommands = steps
            .GroupBy(step => step.Command, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .Take(4)
            .ToArray();

        // At least two different repeated commands are needed. Copy-Item twice alone gives
        // nothing, while Copy-Item twice plus Expand-Archive twice gives one suggestion at the
        // first of those steps.
        if (repeatedCommands.Length >= 2)
        {
            var line = steps.First(step => repeatedCommands.Contains(step.Command, StringComparer.OrdinalIgnoreCase)).Line;
            items.Add(new ScriptImprovement(
                line,
                "Średni",
                "Wydziel powtarzający się kod do funkcji",
                $"Operacje {string.Join(", ", repeatedCommands)} powtarzają się. Jedna funkcja z parametrami uprości utrzymanie i zmniejszy ryzyko różnych poprawek w podobnych blokach."));
        }

        // try and catch are plain case-insensitive substrings anywhere in the code, not parsed
        // blocks. The suggestion appears when either one is absent.
        if (hasWrite && (!code.Contains("try", StringComparison.OrdinalIgnoreCase) ||
                         !code.Contains("catch", StringComparison.OrdinalIgnoreCase)))
        {
            // The line is the first admin step, otherwise the first step, otherwise 1.
            var line = steps.FirstOrDefault(step => step.RequiresAdministrator)?.Line
                       ?? steps.FirstOrDefault()?.Line
                       ?? 1;
            items.Add(new ScriptImprovement(
                line,
                "Wysoki",
                "Dodaj obsługę błędów try/catch",
                "Skrypt wykonuje operacje zmieniające system, ale nie ma pełnej obsługi wyjątków. Użyj try/catch/finally i zakończ działanie czytelnym komunikatem przy awarii."));
        }

        // An exact substring with a single space, so other spellings of the parameter are not
        // caught.
        var suppressedErrorLine = FindLine(lines, line =>
            line.Contains("-ErrorAction SilentlyContinue", StringComparison.OrdinalIgnoreCase));
        if (suppressedErrorLine > 0)
        {
            items.Add(new ScriptImprovement(
                suppressedErrorLine,
                "Średni",
                "Nie ukrywaj wszystkich błędów",
                "-ErrorAction SilentlyContinue może zamaskować awarię. Preferuj Stop wewnątrz try/catch albo zapisz błąd do logu i obsłuż oczekiwany brak obiektu osobno."));
        }

        var hasDownload = HasCommand(steps, "Start-BitsTransfer") || HasCommand(steps, "Invoke-WebRequest");
        // Any mention of these three names anywhere in the script counts as verification, whether
        // or not it applies to the download.
        var hasVerification = code.Contains("Get-FileHash", StringComparison.OrdinalIgnoreCase) ||
                              code.Contains("Get-AuthenticodeSignature", StringComparison.OrdinalIgnoreCase) ||
                              code.Contains("certutil", StringComparison.OrdinalIgnoreCase);
        if (hasDownload && !hasVerification)
        {
            var line = steps.First(step =>
                step.Command.Equals("Start-BitsTransfer", StringComparison.OrdinalIgnoreCase) ||
                step.Command.Equals("Invoke-WebRequest", StringComparison.OrdinalIgnoreCase)).Line;
            items.Add(new ScriptImprovement(
                line,
                "Wysoki",
                "Zweryfikuj pobrany plik",
                "Po pobraniu sprawdź oczekiwany SHA-256 lub podpis Authenticode przed rozpakowaniem i uruchomieniem pliku."));
        }

        // Uses untrimmed lines; NativeInvocation's leading \s* still allows indentation.
        var installerExecutionLine = FindLine(lines, line =>
            NativeInvocation.IsMatch(line) && InstallationIntent.IsMatch(line));
        // An exit-code review counts when $LASTEXITCODE or .ExitCode appears, or when
        // Start-Process, -Wait and -PassThru all appear somewhere in the code.
        var reviewsExitCode = code.Contains("$LASTEXITCODE", StringComparison.OrdinalIgnoreCase) ||
                              code.Contains(".ExitCode", StringComparison.OrdinalIgnoreCase) ||
                              (code.Contains("Start-Process", StringComparison.OrdinalIgnoreCase) &&
                               code.Contains("-Wait", StringComparison.OrdinalIgnoreCase) &&
                               code.Contains("-PassThru", StringComparison.OrdinalIgnoreCase));
        if (installerExecutionLine > 0 && !reviewsExitCode)
        {
            items.Add(new ScriptImprovement(
                installerExecutionLine,
                "Wysoki",
                "Sprawdź kod wyjścia instalatora",
                "Samo uruchomienie pliku .exe nie potwierdza sukcesu. Poczekaj na zakończenie procesu i sprawdź ExitCode albo $LASTEXITCODE."));
        }

        // Case-insensitive substring tests, so any text containing Temp, or the Polish stem
        // Tymczasow, marks the line.
        var temporaryLine = FindLine(lines, line =>
            line.Contains("Temp", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("Tymczasow", StringComparison.OrdinalIgnoreCase));
        // Any Remove-Item anywhere in the script suppresses the cleanup suggestion.
        if (temporaryLine > 0 && !code.Contains("Remove-Item", StringComparison.OrdinalIgnoreCase))
        {
            items.Add(new ScriptImprovement(
                temporaryLine,
                "Niski",
                "Posprzątaj pliki tymczasowe",
                "Skrypt używa katalogu tymczasowego, ale go nie usuwa. Dodaj bezpieczne sprzątanie w bloku finally po zakończeniu pracy."));
        }

        // A variable assigned a quoted string that starts with a drive path or \\, or that
        // contains .zip or .exe. For example, $pkg = "agent.zip" matches, but $name = "abc" does
        // not.
        var hardcodedPathLine = FindLine(lines, line =>
            Regex.IsMatch(line, @"^\s*\$[\w:]+\s*=\s*[""'](?:[A-Za-z]:\\|\\\\|[^""']+\.(?:zip|exe))",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase));
        // Suppressed when any line begins with param( (multiline, case-insensitive).
        if (hardcodedPathLine > 0 && !Regex.IsMatch(code, @"(?im)^\s*param\s*\("))
        {
            items.Add(new ScriptImprovement(
                hardcodedPathLine,
                "Średni",
                "Przenieś stałe wartości do parametrów",
                "Ścieżki, serwery i nazwy pakietów zapisane na stałe utrudniają ponowne użycie. Dodaj blok param(...) z walidacją i rozsądnymi wartościami domyślnymi."));
        }

        return items
            .Take(8)
            .ToList();
    }

    private static bool HasCommand(IEnumerable<ScriptPlanStep> steps, string name)
    {
        // Exact command-name match, case-insensitive.
        return steps.Any(step => string.Equals(step.Command, name, StringComparison.OrdinalIgnoreCase));
    }

    private static bool ContainsCommand(string source, params string[] names)
    {
        // The name must not be bordered by word characters or hyphens. For example, Remove-Item
        // does not match inside Remove-ItemProperty, and Set-Service does not match inside
        // Reset-Service.
        return names.Any(name => Regex.IsMatch(
            source,
            $@"(?<![\w-]){Regex.Escape(name)}(?![\w-])",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase));
    }

    private static void AddRisk(
        ICollection<ScriptRiskFinding> target,
        int line,
        string level,
        string category,
        string description)
    {
        // The first finding for a given line and category wins; later ones with other levels or
        // texts are ignored.
        if (target.Any(item => item.Line == line && item.Category.Equals(category, StringComparison.OrdinalIgnoreCase)))
            return;
        target.Add(new ScriptRiskFinding(line, level, category, description));
    }

    private static int RiskOrder(string level)
    {
        // Lower values sort first. Unknown levels rank last, after Średnie.
        return level.ToLowerInvariant() switch
        {
            "krytyczne" => 0,
            "wysokie" => 1,
            "średnie" => 2,
            _ => 3
        };
    }

    /// <summary>
    /// Returns the 1-based number of the first line satisfying predicate, or 0 when none does.
    /// Callers test &gt; 0 where absence is possible.
    /// </summary>
    private static int FindLine(IReadOnlyList<string> lines, Func<string, bool> predicate)
    {
        for (var index = 0; index < lines.Count; index++)
        {
            if (predicate(lines[index]))
                return index + 1;
        }

        return 0;
    }

    private static void AddFallbackStep(
        string sourceLine,
        int line,
        ICollection<ScriptPlanStep> steps,
        string command,
        string description)
    {
        // Skips when the line already has a step for this command, such as one from the knowledge
        // service.
        if (steps.Any(step => step.Line == line && step.Command.Equals(command, StringComparison.OrdinalIgnoreCase)))
            return;

        // Uses the same token rule as ContainsCommand, so longer command names containing this one
        // do not count.
        if (!Regex.IsMatch(sourceLine, $@"(?<![\w-]){Regex.Escape(command)}(?![\w-])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return;
        }

        // Fallback steps never mark the script as needing administrator rights.
        steps.Add(new ScriptPlanStep(line, command, description, false));
    }

    private static string PolishStatus(string status)
    {
        // Maps the report status case-insensitively. Any value other than error, warning or ok
        // gets the generic completion text.
        return status.ToLowerInvariant() switch
        {
            "error" => "są błędy wymagające poprawy",
            "warning" => "są ostrzeżenia do sprawdzenia",
            "ok" => "nie wykryto błędów składni",
            _ => "analiza została zakończona"
        };
    }

    private static string Shorten(string value, int maximum)
    {
        // Keeps maximum - 1 characters plus an ellipsis, so the result is exactly maximum long. A
        // 50-character target with maximum 42 becomes 41 characters plus "…".
        return value.Length <= maximum ? value : value[..(maximum - 1)] + "…";
    }
}
