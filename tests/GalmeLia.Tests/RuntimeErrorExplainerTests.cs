/*
 * RuntimeErrorExplainer.Explain picks an explanation from the error message, identifier, category
 * and command text. These cases pin the order in which overlapping rules are tried, and how a
 * host, module or command name is carried into the example. The Explain helper builds a failed
 * report in which only those four values are set.
 */
using GalmeLia.Models;
using GalmeLia.Services;

namespace GalmeLia.Tests;

public class RuntimeErrorExplainerTests
{
    private static RuntimeErrorExplanation Explain(string command, string message, string identifier = "", string category = "") =>
        RuntimeErrorExplainer.Explain(new CommandReport
        {
            Command = command,
            RuntimeSucceeded = false,
            RuntimeErrorMessage = message,
            RuntimeErrorId = identifier,
            RuntimeErrorCategory = category
        });

    [Fact]
    public void ExecutionPolicyIsTestedBeforeAccessDenied()
    {
        // Both errors carry the same UnauthorizedAccess identifier, so the execution-policy
        // wording in the message must be checked before the generic access-denied rule.
        var policy = Explain(".\\skrypt.ps1", "File C:\\skrypt.ps1 cannot be loaded because running scripts is disabled on this system.", "UnauthorizedAccess");
        var denied = Explain("Stop-Service -Name Spooler", "Service 'Spooler' cannot be stopped.", "UnauthorizedAccess");

        Assert.Equal("Get-ExecutionPolicy -List", policy.Example);
        Assert.Equal("whoami /all", denied.Example);
        // The explanation names the command taken from the report's text.
        Assert.Equal("PowerShell rozpoznał Stop-Service, ale bieżące konto nie ma prawa do wykonania tej operacji.", denied.Meaning);
    }

    [Fact]
    public void ActiveDirectoryIsTestedBeforeTheNetwork()
    {
        // The message mentions both Active Directory and a timeout, and the directory rule is
        // expected to win. A timeout on its own falls through to a network check against a
        // placeholder host.
        var explanation = Explain("Get-ADUser jkowalski",
            "Unable to contact the server. It may not have the Active Directory Web Services running. The operation has timed out.");

        Assert.Equal("Get-ADDomainController -Discover", explanation.Example);
        Assert.Equal("Test-NetConnection -ComputerName 'SERVER01' -Port 443", Explain("Invoke-RestMethod https://x", "The operation has timed out.").Example);
    }

    [Fact]
    public void SearchAdAccountGetsItsOwnParameterSetAnswer()
    {
        const string message = "Parameter set cannot be resolved using the specified named parameters.";

        // The same parameter-set message gets a ready example only for Search-ADAccount. Any other
        // command gets full help for its own name.
        Assert.Equal("Search-ADAccount -LockedOut -UsersOnly", Explain("Search-ADAccount -UsersOnly", message).Example);
        Assert.Equal("Get-Help Get-Process -Full", Explain("Get-Process -Id 4 -Name x", message).Example);
    }

    [Fact]
    public void FallbackShowsTheCategoryOnlyWhenThereIsOne()
    {
        // With a category, the cause names it and the example asks for help on the first word. "$x
        // = 1" starts with no command name and has no category, so both fall back to generic text.
        var withCategory = Explain("Get-Thing -Value 3", "Something odd happened.", category: "InvalidOperation");
        var withoutCategory = Explain("$x = 1", "Something odd happened.");

        Assert.Equal("Kategoria błędu: InvalidOperation.", withCategory.Cause);
        Assert.Equal("Get-Help Get-Thing -Examples", withCategory.Example);
        Assert.Equal("Szczegół techniczny znajduje się w oryginalnym komunikacie poniżej.", withoutCategory.Cause);
        Assert.Equal("Get-Help polecenie -Examples", withoutCategory.Example);
    }

    [Fact]
    public void HostAndModuleAreTakenIntoTheExample()
    {
        // A host given with -ComputerName in the command is preferred over the one in the message.
        // When the command passes only a variable, the host is taken from the message instead.
        Assert.Equal("Test-WSMan -ComputerName 'SRV01'",
            Explain("Invoke-Command -ComputerName 'SRV01' -ScriptBlock { hostname }", "Connecting to remote server SRV09 failed with the following error message").Example);
        Assert.Equal("Test-WSMan -ComputerName 'SRV09'",
            Explain("Enter-PSSession $serwer", "Connecting to remote server SRV09 failed with the following error message").Example);
        // The module name is taken from the error, so the example checks whether that module is
        // installed.
        Assert.Equal("Get-Module -ListAvailable -Name 'ActiveDirectory'",
            Explain("Import-Module ActiveDirectory", "The specified module 'ActiveDirectory' was not loaded because no valid module file was found in any module directory.").Example);
    }
}
