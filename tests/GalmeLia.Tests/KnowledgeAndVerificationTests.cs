/*
 * Looks up commands in the knowledge base and checks the follow-up command that
 * ResultVerificationService proposes after a run. The Verify helper builds an Execution report
 * with a given status and passes the knowledge entries found in the same text. The cases pin which
 * argument the check reads, including the destination for copies and moves and the identity for
 * directory commands, and when no check is offered at all.
 */
using GalmeLia.Models;
using GalmeLia.Services;

namespace GalmeLia.Tests;

public class KnowledgeAndVerificationTests
{
    private static readonly CommandKnowledgeService Knowledge = new();

    /// <summary>
    /// The status defaults to "ok", so a successful run is assumed unless a test passes another
    /// status.
    /// </summary>
    private static ResultVerification? Verify(string command, string status = "ok") =>
        ResultVerificationService.Create(new CommandReport { Command = command, Status = status, Mode = "Execution" }, Knowledge.FindInCommand(command));

    [Fact]
    public void KnownCommandsAreFoundInTheOrderOfTheText()
    {
        // Get-ChildItem appears in the text but not in the expected list, so only commands that
        // have a knowledge entry come back, in the order they appear in the text.
        var found = Knowledge.FindInCommand("Get-ChildItem C:\\Temp | Remove-Item -WhatIf; Stop-Service -Name Spooler; Remove-ItemProperty -Path HKCU:\\X -Name Y");

        Assert.Equal(["Remove-Item", "Stop-Service", "Remove-ItemProperty"], found.Select(item => item.Name));
        Assert.Equal("Usuwa pliki, foldery lub inne elementy.", found[0].Summary);
        Assert.Equal("Wysokie", found[0].Risk);
        Assert.Equal("Microsoft.PowerShell.Management", found[1].Module);
        Assert.True(found[1].Admin);
    }

    [Fact]
    public void SuccessfulNewItemIsConfirmedWithTestPath()
    {
        var verification = Verify("New-Item -Path C:\\Temp\\raport.txt -ItemType File");

        // The path is copied as written, here without quotes.
        Assert.Equal("Test-Path -LiteralPath C:\\Temp\\raport.txt", verification?.Command);
        Assert.Equal("Po utworzeniu lub zmianie zasobu oczekiwany wynik to True.", verification?.Explanation);
    }

    [Fact]
    public void NothingIsVerifiedAfterAFailure()
    {
        // No check is proposed for an "ERROR" status, or for an "ok" status whose RuntimeSucceeded
        // is false.
        Assert.Null(Verify("New-Item -Path C:\\Temp\\raport.txt", "ERROR"));
        Assert.Null(ResultVerificationService.Create(
            new CommandReport { Command = "Stop-Service -Name Spooler", Status = "ok", RuntimeSucceeded = false },
            Knowledge.FindInCommand("Stop-Service -Name Spooler")));
    }

    [Fact]
    public void KnowledgeNameWinsOverTheTextsFirstWord()
    {
        // The text starts with a variable assignment, so the check comes from the Stop-Service
        // knowledge entry. With an empty knowledge list, the same text gives null.
        Assert.Equal("Get-Service -Name Spooler", Verify("$nazwa = 'Spooler'; Stop-Service -Name Spooler")?.Command);
        Assert.Null(ResultVerificationService.Create(new CommandReport { Command = "$nazwa = 'Spooler'; Stop-Service -Name Spooler" }, []));
    }

    [Fact]
    public void CopyAndMoveAreCheckedAtTheirDestination()
    {
        // The destination keeps its quotes as written. Positional arguments without -Destination
        // give no check.
        Assert.Equal("Test-Path -LiteralPath 'D:\\Kopia'", Verify("Copy-Item -Path C:\\Temp\\a.txt -Destination 'D:\\Kopia'")?.Command);
        Assert.Equal("Test-Path -LiteralPath D:\\Archiwum", Verify("Move-Item -Path C:\\Temp\\a.txt -Destination D:\\Archiwum")?.Command);
        Assert.Null(Verify("Copy-Item C:\\Temp\\a.txt D:\\Kopia"));
    }

    [Fact]
    public void ActiveDirectoryChecksFollowTheIdentity()
    {
        // The identity argument is copied into a read-back of the account's state. A piped
        // Get-ADUser source is used as the start of the check instead.
        Assert.Equal("Get-ADUser -Identity jkowalski -Properties Enabled,LockedOut | Select-Object Name,Enabled,LockedOut",
            Verify("Unlock-ADAccount -Identity jkowalski")?.Command);
        Assert.StartsWith("Get-ADUser -Filter *", Verify("Get-ADUser -Filter * | Disable-ADAccount")?.Command);
        Assert.Equal("Get-ADGroupMember -Identity Ksiegowosc", Verify("Add-ADGroupMember -Identity Ksiegowosc -Members jkowalski")?.Command);
        // Without a named -Identity there is nothing to verify against, so the result is null.
        Assert.Null(Verify("Add-ADGroupMember Ksiegowosc jkowalski"));
    }
}
