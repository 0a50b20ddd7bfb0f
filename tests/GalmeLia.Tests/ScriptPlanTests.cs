/*
 * Checks the plan that ScriptInsightService builds for a script and the safer draft that
 * SafeScriptDraftService generates from that plan. A single download, unpack and install script
 * drives most assertions, and an environment snapshot shows how requirements become ready. The
 * last test writes a generated draft to disk and runs it in pwsh, confirming that it still binds
 * its parameters and produces the original output once the confirmation word is given.
 */
using System.Diagnostics;
using GalmeLia.Models;
using GalmeLia.Services;

namespace GalmeLia.Tests;

public class ScriptPlanTests
{
    private const string InstallScript =
        "[CmdletBinding()]\n" +
        "param(\n" +
        "    [string]$Target = 'C:\\Temp\\Sysmon'\n" +
        ")\n" +
        "New-Item -ItemType Directory -Path $Target -Force\n" +
        "Invoke-WebRequest -Uri 'https://pliki.firma.local/Sysmon.zip' -OutFile \"$Target\\Sysmon.zip\"\n" +
        "Expand-Archive -Path \"$Target\\Sysmon.zip\" -DestinationPath $Target -Force\n" +
        "& \"$Target\\Sysmon64.exe\" -accepteula -i\n";

    /// <summary>
    /// One shared analyser is enough, because each call takes all of its input as arguments.
    /// </summary>
    private static readonly ScriptInsightService Insights = new(new CommandKnowledgeService());

    /// <summary>
    /// No environment is passed, so module and administrator requirements cannot be confirmed as
    /// ready.
    /// </summary>
    private static ScriptInsight Analyze(string code) => Insights.Analyze(code, new CommandReport { Command = code, Status = "warning" });

    [Fact]
    public void DownloadUnpackAndInstallScriptIsPlanned()
    {
        var insight = Analyze(InstallScript);

        Assert.Equal("Skrypt pobiera, rozpakowuje i instaluje pakiety administracyjne.", insight.Headline);
        Assert.Equal(
            [
                "5 New-Item: Tworzy nowy plik, folder lub inny element providera.",
                "6 Invoke-WebRequest: Wysyła żądanie HTTP i pobiera odpowiedź lub plik.",
                "7 Expand-Archive: Rozpakowuje archiwum ZIP do wskazanego folderu.",
                "8 \"$Target\\Sysmon64.exe\": Uruchamia program zewnętrzny w trybie instalacji lub rejestracji usługi."
            ],
            insight.Steps.Select(step => $"{step.Line} {step.Command}: {step.Description}"));
        // Administrator rights are inferred from the installer call, and the EULA switch is listed
        // as a separate reason.
        Assert.True(insight.RequiresAdministrator);
        Assert.Equal("Administrator lokalny — prawdopodobnie wymagany", insight.PermissionLevel);
        Assert.Equal(
            ["Skrypt uruchamia instalator lub narzędzie rejestrujące usługę systemową.", "Uruchamiane narzędzie automatycznie akceptuje warunki EULA."],
            insight.PermissionReasons);
        Assert.Equal(["8 Wysokie Instalacja programu", "6 Średnie Pobieranie danych"],
            insight.Risks.Select(risk => $"{risk.Line} {risk.Level} {risk.Category}"));
        Assert.Equal(
            [
                "8 Wysoki Dodaj obsługę błędów try/catch",
                "6 Wysoki Zweryfikuj pobrany plik",
                "8 Wysoki Sprawdź kod wyjścia instalatora",
                "3 Niski Posprzątaj pliki tymczasowe"
            ],
            insight.Improvements.Select(item => $"{item.Line} {item.Priority} {item.Title}"));
        // Built-in modules are marked WBUDOWANE, while the archive module and disk space, which
        // cannot be confirmed here, are marked SPRAWDŹ.
        Assert.Equal(
            [
                "8 WYMAGANE Uprawnienia administratora",
                "5 WBUDOWANE Moduł Microsoft.PowerShell.Management",
                "6 WBUDOWANE Moduł Microsoft.PowerShell.Utility",
                "7 SPRAWDŹ Moduł Microsoft.PowerShell.Archive",
                "1 ZGODNOŚĆ Wersja PowerShell",
                "6 WYMAGANE Połączenie internetowe lub intranetowe",
                "7 SPRAWDŹ Wolne miejsce na dysku"
            ],
            insight.Requirements.Select(item => $"{item.Line} {item.State} {item.Name}"));
        // Index 4 is the PowerShell version entry, whose description joins the version
        // requirements of the detected commands.
        Assert.Equal("Wymagania wykrytych poleceń: Windows PowerShell 5.1 i PowerShell 7, PowerShell 5.0 i nowszy.", insight.Requirements[4].Description);
    }

    [Fact]
    public void ModuleFoundOnThisMachineIsReady()
    {
        // The snapshot says the user is an administrator and has the archive module. Its set
        // ignores case, so both of those requirements become GOTOWE.
        var environment = new EnvironmentSnapshot("Windows 11", "5.1", "7.6.10", true, false,
            new HashSet<string>(["Microsoft.PowerShell.Archive"], StringComparer.OrdinalIgnoreCase));

        var insight = Insights.Analyze(InstallScript, new CommandReport { Status = "ok" }, environment);

        Assert.Contains(insight.Requirements, item => item is { Name: "Moduł Microsoft.PowerShell.Archive", State: "GOTOWE" });
        Assert.Contains(insight.Requirements, item => item is { Name: "Uprawnienia administratora", State: "GOTOWE" });
    }

    [Fact]
    public void ActiveDirectoryIsRequiredOnlyByItsCommands()
    {
        const string requirement = "Łączność z Active Directory";

        // A network-adapter cmdlet does not require Active Directory. An AD cmdlet does, and the
        // requirement points at its line.
        Assert.DoesNotContain(Analyze("Enable-NetAdapter -Name Ethernet\n").Requirements, item => item.Name == requirement);
        Assert.Contains(Analyze("New-ADUser -Name jkowalski\n").Requirements, item => item is { Name: requirement, Line: 1 });
    }

    [Fact]
    public void SaferDraftKeepsTheHeaderAndGuardsTheBody()
    {
        var draft = new SafeScriptDraftService().Generate(InstallScript, Analyze(InstallScript));
        // Line endings are normalised so the assertions can use "\n" only.
        var code = draft.Code.Replace("\r\n", "\n");

        // The header must stay first, ahead of Set-StrictMode, so the parameter binding is not
        // broken.
        Assert.Contains("\n[CmdletBinding()]\nparam(\n    [string]$Target = 'C:\\Temp\\Sysmon'\n)\n\nSet-StrictMode -Version Latest\n", code);
        Assert.Contains("# TODO [WYSOKI] wiersz 6: Zweryfikuj pobrany plik\n", code);
        // -cne compares case-sensitively, so only the exact upper-case word lets the original body
        // run.
        Assert.Contains("if ($CallaTorConfirmation -cne 'URUCHOM') {\n    Write-Warning 'Anulowano. Nie wykonano żadnej instrukcji oryginalnego skryptu.'\n    return\n}", code);
        Assert.Contains("try {\n    # --- Początek oryginalnej logiki ---\n    New-Item -ItemType Directory -Path $Target -Force\n", code);
        // The exit-code check follows the end of the original body, because the script calls an
        // external program.
        Assert.Contains("    & \"$Target\\Sysmon64.exe\" -accepteula -i\n    # --- Koniec oryginalnej logiki ---\n\n    if ((Test-Path -LiteralPath 'Variable:LASTEXITCODE') -and $LASTEXITCODE -ne 0) {", code);
        Assert.True(code.IndexOf("-cne 'URUCHOM'", StringComparison.Ordinal) < code.IndexOf("# --- Początek", StringComparison.Ordinal));
        Assert.Contains("Po uruchomieniu programu zewnętrznego sprawdza $LASTEXITCODE.", draft.Changes);
        Assert.Contains("Dodaje wyraźne TODO dotyczące oczekiwanego SHA-256 lub podpisu pobieranego pliku.", draft.Changes);
    }

    [Fact]
    public void DraftWithoutAnExternalProgramHasNoExitCodeCheck()
    {
        const string script = "Remove-Item -Path C:\\Temp\\stary.log\n";
        var draft = new SafeScriptDraftService().Generate(script, Analyze(script));

        Assert.DoesNotContain("$LASTEXITCODE", draft.Code);
        // With no external program and no header to keep, the draft opens with its banner and
        // lists three changes.
        Assert.Equal(3, draft.Changes.Count);
        Assert.StartsWith("# ====", draft.Code);
    }

    [Fact]
    public void DraftOfAHelpedScriptWithAHereStringRuns()
    {
        // The here-string's closing delimiter must start its own line, so the draft has to leave
        // the here-string's lines unindented.
        const string script =
            "<#\n.SYNOPSIS\nWypisuje powitanie.\n#>\n" +
            "param([string]$Name = 'świat')\n" +
            "$text = @\"\nWitaj $Name\n  drugi wiersz\n\"@\n" +
            "if ($false) {\n    & git --version\n}\n" +
            "Write-Output $text\n";
        var insight = Analyze(script);
        // The git call sits inside "if ($false)", so it is reported as an external program but
        // never runs.
        Assert.Contains(insight.Risks, risk => risk.Category == "Program zewnętrzny");
        var folder = Directory.CreateTempSubdirectory("galmelia-").FullName;
        var path = Path.Combine(folder, "wariant.ps1");
        File.WriteAllText(path, new SafeScriptDraftService().Generate(script, insight).Code);

        // -File with -Name only works if the param block is still the first statement of the
        // draft.
        var start = new ProcessStartInfo("pwsh", ["-NoProfile", "-File", path, "-Name", "Ala"])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment = { ["TEMP"] = folder }
        };
        using var process = Process.Start(start)!;
        // The confirmation word is typed on standard input before it is closed.
        process.StandardInput.WriteLine("URUCHOM");
        process.StandardInput.Close();
        // Standard error is read asynchronously while standard output is read to its end, so
        // neither full pipe can stall the child process.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        // Empty standard error means the draft raised no warning or error on the way.
        Assert.Equal("", error.Result);
        Assert.Equal(0, process.ExitCode);
        Assert.Contains("\nWitaj Ala\n  drugi wiersz\n", output.Replace("\r\n", "\n"));
    }
}
