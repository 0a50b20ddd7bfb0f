/*
 * Pins the plain-language text that CommandReportViewModel builds from a report: the headline,
 * lead, badge and status, and the problem, reason, fix and details texts. The cases show that a
 * runtime error overrides an "ok" status, that the problem list is filtered and capped, and that
 * the fix text depends on the suggestions and the status.
 */
using GalmeLia.Models;

namespace GalmeLia.Tests;

public class ReportTextTests
{
    private static Diagnostic Warning(string message) =>
        new() { Severity = "Warning", Rule = "SupportsWhatIf", Message = message, Line = 1, Column = 1 };

    [Fact]
    public void WarningReportReadsInPlainPolish()
    {
        var view = new CommandReportViewModel(new CommandReport
        {
            Command = "Remove-Item -Path C:\\Temp\\a.log",
            Status = "warning",
            Mode = "Analysis",
            Analyzer = "PowerShell Parser",
            Diagnostics = [Warning("Polecenie Remove-Item może zmienić system.")],
            Suggestions = ["Remove-Item -Path C:\\Temp\\a.log -WhatIf"],
            Modules = ["Microsoft.PowerShell.Management"],
            PowerShellVersion = "7.6.10"
        });

        Assert.Equal("Zatrzymajmy się na chwilę", view.FriendlyHeadline);
        Assert.Equal("Komenda może zadziałać, ale przed uruchomieniem dobrze sprawdzić kilka rzeczy.", view.FriendlyLead);
        Assert.Equal("Sprawdź", view.FriendlyBadge);
        Assert.Equal("Ostrzeżenie", view.StatusText);
        Assert.Equal("• Polecenie Remove-Item może zmienić system.", view.BuildProblemText());
        Assert.StartsWith("Polecenie może wprowadzić zmianę w systemie.", view.BuildWhyText());
        Assert.Equal("Użyj bezpieczniejszej wersji: Remove-Item -Path C:\\Temp\\a.log -WhatIf", view.BuildFixText());
        var details = view.BuildFriendlyDetails();
        // Each warning in the details starts with "!" and two spaces, and the place where it
        // occurs follows on an indented line of its own.
        Assert.Contains("!  Polecenie Remove-Item może zmienić system.", details);
        Assert.Contains("   Miejsce: wiersz 1, kolumna 1", details);
        Assert.Contains("• Moduły: Microsoft.PowerShell.Management.", details);
        Assert.Contains("• Sprawdzono w PowerShell 7.6.10.", details);
    }

    [Fact]
    public void RuntimeErrorWinsOverAnOkStatus()
    {
        // The status is "ok" and a warning is present, yet the failed run decides the headline and
        // badge, and the problem text is the raw runtime message rather than a list of bullets.
        var view = new CommandReportViewModel(new CommandReport
        {
            Command = "Get-Item C:\\brak",
            Status = "ok",
            Diagnostics = [Warning("Ostrzeżenie analizy.")],
            RuntimeSucceeded = false,
            RuntimeErrorMessage = "Cannot find path 'C:\\brak' because it does not exist."
        });

        Assert.Equal("PowerShell zgłosił błąd wykonania", view.FriendlyHeadline);
        Assert.StartsWith("Sama komenda może być rozpoznana poprawnie", view.FriendlyLead);
        Assert.Equal("Błąd wykonania", view.FriendlyBadge);
        Assert.Equal("Cannot find path 'C:\\brak' because it does not exist.", view.BuildProblemText());
    }

    [Fact]
    public void ProblemTextListsAtMostThreeErrorsOrWarnings()
    {
        // Of five diagnostics, the Information one is dropped and the lower-case "error" still
        // counts. Only the first three remaining ones are listed, one bullet per line joined by
        // Environment.NewLine, so "czwarty" is left out.
        var view = new CommandReportViewModel(new CommandReport
        {
            Status = "error",
            Diagnostics =
            [
                new Diagnostic { Severity = "Information", Message = "info" },
                new Diagnostic { Severity = "error", Message = "pierwszy" },
                Warning("drugi"),
                new Diagnostic { Severity = "Error", Message = "trzeci" },
                new Diagnostic { Severity = "Error", Message = "czwarty" }
            ]
        });

        Assert.Equal("• pierwszy" + Environment.NewLine + "• drugi" + Environment.NewLine + "• trzeci", view.BuildProblemText());
    }

    [Fact]
    public void FixTextNamesACorrectedWordAndFallsBackByStatus()
    {
        // A single-word suggestion is named as the most likely fix. With no suggestions, the text
        // falls back to one chosen by the "error" status.
        var word = new CommandReportViewModel(new CommandReport { Status = "error", Suggestions = ["Get-ChildItem"] });
        var none = new CommandReportViewModel(new CommandReport { Status = "error" });

        Assert.Equal("Najbardziej prawdopodobna poprawka to: Get-ChildItem", word.BuildFixText());
        Assert.Equal("Popraw nazwę polecenia lub parametr wskazany powyżej, a następnie sprawdź komendę ponownie.", none.BuildFixText());
    }
}
