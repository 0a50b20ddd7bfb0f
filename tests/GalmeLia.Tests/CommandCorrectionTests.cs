/*
 * Checks which correction CommandCorrectionService.Create proposes for hand-built reports, without
 * starting PowerShell. A bare name replaces only the command's first word, a full-command
 * suggestion is taken whole, and a runtime error leads to a correction only for a command it has a
 * known answer for. Null comes back when the result would not differ from the input.
 */
using GalmeLia.Models;
using GalmeLia.Services;

namespace GalmeLia.Tests;

public class CommandCorrectionTests
{
    [Fact]
    public void SingleNameSuggestionReplacesTheNameAndKeepsTheArguments()
    {
        // A one-word suggestion replaces only the unrecognised name, and the arguments after it
        // are kept unchanged.
        var correction = CommandCorrectionService.Create(new CommandReport
        {
            Command = "Get-ChildIten -Path C:\\Temp -Recurse",
            Status = "error",
            Suggestions = ["Get-ChildItem"]
        });

        Assert.NotNull(correction);
        Assert.Equal("Get-ChildItem -Path C:\\Temp -Recurse", correction.Corrected);
        // The diff has exactly two lines, joined by "\n": the old command after a minus sign and
        // the new one after a plus sign.
        Assert.Equal("− Get-ChildIten -Path C:\\Temp -Recurse\n+ Get-ChildItem -Path C:\\Temp -Recurse", correction.Diff);
        Assert.Equal("Zamieniłem nierozpoznaną nazwę „Get-ChildIten” na „Get-ChildItem” i zachowałem pozostałe argumenty.", correction.Explanation);
    }

    [Fact]
    public void FullCommandSuggestionIsTakenAsItStands()
    {
        // The empty first suggestion is skipped, and the next one, a complete command, is used
        // exactly as written.
        var correction = CommandCorrectionService.Create(new CommandReport
        {
            Command = "Remove-Item -Path C:\\Temp\\a.log",
            Status = "warning",
            Suggestions = ["", "Remove-Item -Path C:\\Temp\\a.log -WhatIf"]
        });

        Assert.NotNull(correction);
        Assert.Equal("Remove-Item -Path C:\\Temp\\a.log -WhatIf", correction.Corrected);
        Assert.Equal("Uzupełniłem komendę o parametry wymagane przez ten wariant polecenia.", correction.Explanation);
    }

    [Fact]
    public void RuntimeErrorExampleIsUsedOnlyForTheSameCommand()
    {
        // Neither report has suggestions. Only the parameter-set message for Search-ADAccount maps
        // to a ready example, so the Get-Item path error gets no correction.
        var sameCommand = CommandCorrectionService.Create(new CommandReport
        {
            Command = "Search-ADAccount -UsersOnly",
            RuntimeSucceeded = false,
            RuntimeErrorMessage = "Parameter set cannot be resolved using the specified named parameters."
        });
        var otherCommand = CommandCorrectionService.Create(new CommandReport
        {
            Command = "Get-Item C:\\brak",
            RuntimeSucceeded = false,
            RuntimeErrorMessage = "Cannot find path 'C:\\brak' because it does not exist."
        });

        Assert.Equal("Search-ADAccount -LockedOut -UsersOnly", sameCommand?.Corrected);
        Assert.Null(otherCommand);
    }

    [Fact]
    public void NothingIsProposedWhenNothingChanges()
    {
        // A suggestion equal to the command, and a report with no suggestions at all, both give
        // null.
        Assert.Null(CommandCorrectionService.Create(new CommandReport { Command = "Get-Date", Suggestions = ["Get-Date"] }));
        Assert.Null(CommandCorrectionService.Create(new CommandReport { Command = "Get-Date" }));
    }
}
