/*
 * Holds one command-analysis report and turns it into the texts, badge and colours a WPF view
 * shows. CommandReport and Diagnostic carry the raw fields. CommandReportViewModel wraps a single
 * report and fixes TimeText once in its constructor. Every other value is computed on each read,
 * so later changes to the wrapped report show up in those outputs. Status, Mode and Severity are
 * matched case-insensitively against a few known words. A runtime error takes precedence over
 * Status in the headline, lead and badge, and, when it carries a message, in the problem text.
 */
using System.Windows.Media;

namespace GalmeLia.Models;

/// <summary>
/// Status, Mode and Analyzer are free strings. The view model recognises the Status values error,
/// warning, ok and info and the Mode value Simulation, and any other value gets a generic wording.
/// </summary>
public sealed class CommandReport
{
    public int Version { get; set; }
    public string EventType { get; set; } = "Command";
    public string EventId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public int ProcessId { get; set; }
    public string Timestamp { get; set; } = string.Empty;
    public string Shell { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public bool CanExecute { get; set; }
    public bool IsScript { get; set; }
    public string Analyzer { get; set; } = string.Empty;
    public List<Diagnostic> Diagnostics { get; set; } = [];
    public List<string> Suggestions { get; set; } = [];
    public List<string> Modules { get; set; } = [];
    public string Permission { get; set; } = string.Empty;
    public string PowerShellVersion { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a report that never sets the runtime fields reads as having no runtime
    /// error.
    /// </summary>
    public bool RuntimeSucceeded { get; set; } = true;
    public string RuntimeErrorMessage { get; set; } = string.Empty;
    public string RuntimeErrorId { get; set; } = string.Empty;
    public string RuntimeErrorCategory { get; set; } = string.Empty;
    public string RuntimeExceptionType { get; set; } = string.Empty;
    public string RuntimePositionMessage { get; set; } = string.Empty;
    public int NativeExitCode { get; set; }
    /// <summary>
    /// Either signal is enough: RuntimeSucceeded true together with a non-blank RuntimeErrorMessage
    /// still counts as a runtime error.
    /// </summary>
    public bool HasRuntimeError => !RuntimeSucceeded || !string.IsNullOrWhiteSpace(RuntimeErrorMessage);
}

public sealed class Diagnostic
{
    public string Severity { get; set; } = string.Empty;
    public string Rule { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public int Line { get; set; }
    public int Column { get; set; }

    /// <summary>
    /// Matching is case-insensitive, and an empty or unknown severity falls to the information
    /// label, so only error and warning get their own text.
    /// </summary>
    public string SeverityText => Severity.ToLowerInvariant() switch
    {
        "error" => "Błąd",
        "warning" => "Uwaga",
        _ => "Informacja"
    };
}

public sealed class CommandReportViewModel
{
    public CommandReportViewModel(CommandReport report)
    {
        Report = report;
        // A timestamp without an offset parses with unspecified kind, and ToLocalTime treats it as
        // UTC. An unparseable or empty timestamp shows the current clock time instead of failing.
        TimeText = DateTime.TryParse(report.Timestamp, out var parsed)
            ? parsed.ToLocalTime().ToString("HH:mm:ss")
            : DateTime.Now.ToString("HH:mm:ss");
    }

    public CommandReport Report { get; }
    public string TimeText { get; }
    public string Shell => string.IsNullOrWhiteSpace(Report.Shell) ? "PowerShell" : Report.Shell;
    /// <summary>
    /// Flattens the command onto one line, so "\r\n" becomes two spaces.
    /// </summary>
    public string Command => Report.Command.Replace('\r', ' ').Replace('\n', ' ');
    public string StatusText => PolishStatus(Report.Status);
    /// <summary>
    /// A runtime error overrides Status here, and also in FriendlyLead and FriendlyBadge. A report
    /// with status ok and RuntimeSucceeded false therefore shows the runtime-error headline.
    /// </summary>
    public string FriendlyHeadline => Report.HasRuntimeError ? "PowerShell zgłosił błąd wykonania" : Report.Status.ToLowerInvariant() switch
    {
        "error" => "Tu coś wymaga poprawki",
        "warning" => "Zatrzymajmy się na chwilę",
        "ok" => "Wygląda dobrze",
        _ => "Mam dla Ciebie informację"
    };

    public string FriendlyLead => Report.HasRuntimeError
        ? "Sama komenda może być rozpoznana poprawnie, ale podczas wykonania zabrakło parametru, uprawnienia albo wskazanego zasobu. Wyjaśniam to poniżej."
        : Report.Status.ToLowerInvariant() switch
    {
        "error" => "PowerShell prawdopodobnie nie wykona tej komendy tak, jak oczekujesz. Poniżej pokazuję, co warto poprawić.",
        "warning" => "Komenda może zadziałać, ale przed uruchomieniem dobrze sprawdzić kilka rzeczy.",
        "ok" => "Podstawowa kontrola nie znalazła błędów składni ani nieznanych poleceń.",
        _ => "Sprawdziłem komendę i zebrałem najważniejsze informacje w jednym miejscu."
    };

    public string FriendlyBadge => Report.HasRuntimeError ? "Błąd wykonania" : Report.Status.ToLowerInvariant() switch
    {
        "error" => "Do poprawy",
        "warning" => "Sprawdź",
        "ok" => "W porządku",
        _ => "Informacja"
    };

    /// <summary>
    /// The brushes follow Status alone and ignore HasRuntimeError, so an ok report with a runtime
    /// error keeps the ok colours beside the runtime-error badge. A new brush is created on every
    /// read.
    /// </summary>
    public Brush StatusBrush => Report.Status.ToLowerInvariant() switch
    {
        "error" => new SolidColorBrush(Color.FromRgb(244, 99, 99)),
        "warning" => new SolidColorBrush(Color.FromRgb(245, 181, 66)),
        "ok" => new SolidColorBrush(Color.FromRgb(73, 207, 145)),
        _ => new SolidColorBrush(Color.FromRgb(75, 205, 255))
    };

    /// <summary>
    /// Uses the same four keys as StatusBrush, so the foreground and background colours stay paired
    /// per status.
    /// </summary>
    public Brush StatusBackgroundBrush => Report.Status.ToLowerInvariant() switch
    {
        "error" => new SolidColorBrush(Color.FromRgb(65, 32, 43)),
        "warning" => new SolidColorBrush(Color.FromRgb(66, 52, 25)),
        "ok" => new SolidColorBrush(Color.FromRgb(22, 61, 49)),
        _ => new SolidColorBrush(Color.FromRgb(17, 57, 80))
    };

    public string BuildProblemText()
    {
        // HasRuntimeError is already true whenever the message has text, so this branch runs
        // exactly when RuntimeErrorMessage is non-blank. A run marked failed but without a message
        // falls through to the diagnostics.
        if (Report.HasRuntimeError && !string.IsNullOrWhiteSpace(Report.RuntimeErrorMessage))
        {
            return Report.RuntimeErrorMessage;
        }

        // Keeps the list order rather than sorting by severity, and stops at three. For example,
        // [Info, Warning, Error, Warning, Error] yields the messages of the first Warning, the
        // Error and the second Warning.
        var diagnostics = Report.Diagnostics
            .Where(item => string.Equals(item.Severity, "Error", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(item.Severity, "Warning", StringComparison.OrdinalIgnoreCase))
            .Take(3)
            .ToList();

        if (diagnostics.Count > 0)
        {
            return string.Join(
                Environment.NewLine,
                diagnostics.Select(item => "• " + item.Message));
        }

        // Reached only when there is no runtime message and no error or warning diagnostic; Mode
        // alone picks the reassurance text.
        return string.Equals(Report.Mode, "Simulation", StringComparison.OrdinalIgnoreCase)
            ? "Nie widzę błędu. Komenda działa w trybie próbnym -WhatIf."
            : "Nie wykryłem błędu składni ani nieznanego polecenia.";
    }

    /// <summary>
    /// Ignores runtime errors. The guarded ok arm must stay above the plain ok arm because switch
    /// arms are tried from top to bottom.
    /// </summary>
    public string BuildWhyText() => Report.Status.ToLowerInvariant() switch
    {
        "error" => "Bez poprawki PowerShell może odrzucić polecenie albo wykonać inne działanie, niż zamierzasz.",
        "warning" => "Polecenie może wprowadzić zmianę w systemie. Przed uruchomieniem sprawdź cel, uprawnienia i możliwość cofnięcia.",
        "ok" when string.Equals(Report.Mode, "Simulation", StringComparison.OrdinalIgnoreCase) => "Tryb -WhatIf pozwala najpierw zobaczyć planowaną operację bez wprowadzania zmiany.",
        "ok" => "Poprawna składnia i rozpoznane polecenie zmniejszają ryzyko pomyłki, ale nadal warto sprawdzić wskazany zasób.",
        _ => "Ta informacja pomaga świadomie zdecydować, czy komenda jest gotowa do uruchomienia."
    };

    public string BuildFixText()
    {
        if (Report.Suggestions.Count > 0)
        {
            var first = Report.Suggestions[0];
            // Only the first suggestion is used. A value containing a space, such as "Remove-Item
            // x -WhatIf", is presented as a whole replacement command, while a single token such
            // as "Get-ChildItem" is presented as the likely correction.
            return first.Contains(' ')
                ? "Użyj bezpieczniejszej wersji: " + first
                : "Najbardziej prawdopodobna poprawka to: " + first;
        }

        return Report.Status.ToLowerInvariant() switch
        {
            "error" => "Popraw nazwę polecenia lub parametr wskazany powyżej, a następnie sprawdź komendę ponownie.",
            "warning" => "Przeczytaj ostrzeżenie. Jeśli polecenie obsługuje -WhatIf, wykonaj najpierw symulację.",
            "ok" => "Nie trzeba nic poprawiać. Możesz przejść do uruchomienia albo zachować komendę na później.",
            _ => "Sprawdź szczegóły techniczne poniżej."
        };
    }

    public string BuildFriendlyDetails()
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("Co warto wiedzieć");
        if (Report.Diagnostics.Count == 0)
        {
            builder.AppendLine("• Nie mam dodatkowych uwag.");
        }
        else
        {
            // Unlike BuildProblemText, this lists every diagnostic, and any severity other than
            // error or warning gets the check-mark icon.
            foreach (var item in Report.Diagnostics)
            {
                var icon = item.Severity.ToLowerInvariant() switch
                {
                    "error" => "✕",
                    "warning" => "!",
                    _ => "✓"
                };
                builder.AppendLine($"{icon}  {item.Message}");
                // The location line appears only for a positive line number; the column is printed
                // as stored, even when it is 0.
                if (item.Line > 0)
                {
                    builder.AppendLine($"   Miejsce: wiersz {item.Line}, kolumna {item.Column}");
                }
            }
        }

        builder.AppendLine();
        builder.AppendLine("Jak uruchamiasz tę komendę");
        builder.AppendLine(string.Equals(Report.Mode, "Simulation", StringComparison.OrdinalIgnoreCase)
            ? "• To symulacja z -WhatIf — PowerShell powinien tylko pokazać planowaną zmianę."
            : "• To zwykłe wykonanie — komenda może wprowadzić zmiany, jeśli ma taki charakter.");

        builder.AppendLine();
        builder.AppendLine("Co zostało sprawdzone");
        // An empty Analyzer does not contain the name, so it gets the basic description.
        builder.AppendLine(Report.Analyzer.Contains("PSScriptAnalyzer", StringComparison.OrdinalIgnoreCase)
            ? "• Składnia, dostępność poleceń i dodatkowe reguły PSScriptAnalyzer."
            : "• Składnia i dostępność poleceń w bieżącej sesji PowerShell.");
        // Optional facts are added only when present, so a report with no permission, modules or
        // version yields just the fixed analyzer line in this section.
        if (!string.IsNullOrWhiteSpace(Report.Permission))
        {
            builder.AppendLine($"• Uprawnienia: {Report.Permission}.");
        }
        if (Report.Modules.Count > 0)
        {
            builder.AppendLine($"• Moduły: {string.Join(", ", Report.Modules)}.");
        }
        if (!string.IsNullOrWhiteSpace(Report.PowerShellVersion))
        {
            builder.AppendLine($"• Sprawdzono w PowerShell {Report.PowerShellVersion}.");
        }
        builder.AppendLine();
        builder.AppendLine("Sama analiza niczego nie wykonuje. Komenda uruchamia się dopiero po świadomym użyciu przycisku wykonania.");

        return builder.ToString();
    }

    /// <summary>
    /// Unlike Diagnostic.SeverityText, this recognises info and ok. An unknown non-blank status is
    /// shown unchanged, and a blank one becomes the information label.
    /// </summary>
    private static string PolishStatus(string status) => status.ToLowerInvariant() switch
    {
        "error" => "Błąd",
        "warning" => "Ostrzeżenie",
        "info" => "Informacja",
        "ok" => "Poprawne",
        _ => string.IsNullOrWhiteSpace(status) ? "Informacja" : status
    };
}
