/*
 * Drives the analysis service end to end and checks what the analyser script reports, and also
 * what actually happened on disk. Each test writes into its own temporary folder. The cases cover
 * a misspelt command, one removal taken through all three modes, a failing cmdlet, a failing
 * external program, verification after a file is created, a script that does not parse, and the
 * environment probe.
 */
using System.Runtime.InteropServices;
using GalmeLia.Services;

namespace GalmeLia.Tests;

/// <summary>Runs through real PowerShell, which the test command installs and puts on PATH.</summary>
public class CommandAnalysisTests
{
    /// <summary>
    /// One service is shared by every test, because it keeps no state between calls.
    /// </summary>
    private static readonly CommandAnalysisService Analysis = new();
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so every test gets a fresh folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("galmelia-").FullName;

    private string NewFile(string name)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, "dane");
        return path;
    }

    [Fact]
    public async Task MisspeltCommandIsFoundAndCorrected()
    {
        // The two leading spaces push the misspelt name to column 3, which the diagnostic below
        // must report.
        var report = await Analysis.RunAsync($"  Get-ChildIten -Path '{_folder}' -Force", "Analysis");

        Assert.Equal("error", report.Status);
        Assert.False(report.CanExecute);
        var diagnostic = Assert.Single(report.Diagnostics);
        Assert.Equal(("Error", "CommandNotFound", 1, 3), (diagnostic.Severity, diagnostic.Rule, diagnostic.Line, diagnostic.Column));
        Assert.Contains("„Get-ChildIten”", diagnostic.Message);
        Assert.Equal("Get-ChildItem", report.Suggestions[0]);
        // The corrected text has no leading spaces, so the correction is built from the command
        // without its leading whitespace.
        Assert.Equal($"Get-ChildItem -Path '{_folder}' -Force", CommandCorrectionService.Create(report)?.Corrected);
    }

    [Fact]
    public async Task RemovalIsWarnedSimulatedAndOnlyExecutionRemoves()
    {
        var file = NewFile("stary.log");
        var command = $"Remove-Item -LiteralPath '{file}'";

        // The three modes run in this order because only Execution deletes the file, and the first
        // two checks need it to still exist.
        var analysis = await Analysis.RunAsync(command, "Analysis");
        Assert.Equal("warning", analysis.Status);
        Assert.Equal(("Warning", "SupportsWhatIf"), (analysis.Diagnostics[0].Severity, analysis.Diagnostics[0].Rule));
        Assert.Equal(command + " -WhatIf", analysis.Suggestions[0]);
        Assert.Equal(["Microsoft.PowerShell.Management"], analysis.Modules);
        Assert.True(File.Exists(file));

        var simulation = await Analysis.RunAsync(command, "Simulation");
        Assert.Equal("Simulation", simulation.Mode);
        Assert.True(File.Exists(file));

        var execution = await Analysis.RunAsync(command, "Execution");
        Assert.False(execution.HasRuntimeError);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task FailedRunIsReportedAndExplained()
    {
        // The first statement prints a line before the failure. The service takes only the last
        // line of output as the reply, so the report must still parse.
        var report = await Analysis.RunAsync($"Write-Output 'przed'; Get-Item -Path '{_folder}/brak.txt'", "Execution");

        Assert.False(report.RuntimeSucceeded);
        Assert.Equal($"Cannot find path '{_folder}/brak.txt' because it does not exist.", report.RuntimeErrorMessage);
        Assert.Equal("PathNotFound,Microsoft.PowerShell.Commands.GetItemCommand", report.RuntimeErrorId);
        Assert.Equal("ObjectNotFound", report.RuntimeErrorCategory);
        Assert.Equal("System.Management.Automation.ItemNotFoundException", report.RuntimeExceptionType);
        Assert.Contains("Get-Item -Path", report.RuntimePositionMessage);
        Assert.Equal("PowerShell nie znalazł wskazanego pliku, katalogu, dysku albo zasobu providera.", RuntimeErrorExplainer.Explain(report).Meaning);
    }

    [Fact]
    public async Task NativeExitCodeCountsAsAFailure()
    {
        // A non-zero exit code from a nested program must count as a runtime failure, even though
        // no PowerShell error record is raised.
        var report = await Analysis.RunAsync("& pwsh -NoProfile -Command 'exit 3'", "Execution");

        Assert.False(report.RuntimeSucceeded);
        Assert.Equal(3, report.NativeExitCode);
        Assert.Equal("Program zewnętrzny zakończył się kodem 3.", report.RuntimeErrorMessage);
    }

    [Fact]
    public async Task CreatedFileGetsAReadOnlyCheck()
    {
        var file = Path.Combine(_folder, "nowy.txt");

        var report = await Analysis.RunAsync($"New-Item -Path '{file}' -ItemType File", "Execution");

        Assert.True(report.RuntimeSucceeded);
        Assert.True(File.Exists(file));
        var verification = ResultVerificationService.Create(report, new CommandKnowledgeService().FindInCommand(report.Command));
        // The expected check quotes the path the same way the command did.
        Assert.Equal($"Test-Path -LiteralPath '{file}'", verification?.Command);
    }

    [Fact]
    public async Task ScriptWithAParseErrorRunsNothing()
    {
        var file = Path.Combine(_folder, "nie.txt");

        var report = await Analysis.RunAsync($"Get-Date\nif ($true {{\n    New-Item -Path '{file}'\n}}\n", "Execution");

        Assert.True(report.IsScript);
        Assert.False(report.CanExecute);
        Assert.Contains(report.Diagnostics, item => item is { Severity: "Error", Rule: "UnexpectedToken", Line: 2, Column: 11 });
        Assert.True(report.RuntimeSucceeded);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task EnvironmentIsReadFromThisMachine()
    {
        // The test assumes that only PowerShell 7 is on PATH. With no Desktop-edition probe,
        // Windows PowerShell reads "brak", and the module set matches the lower-case name because
        // it ignores case.
        var environment = await Analysis.CaptureEnvironmentAsync();

        Assert.Equal(RuntimeInformation.OSDescription, environment.Windows);
        Assert.Equal("7.6.10", environment.PowerShell7);
        Assert.Equal("brak", environment.WindowsPowerShell);
        Assert.Contains("microsoft.powershell.management", environment.Modules);
        Assert.StartsWith(RuntimeInformation.OSDescription + "\nWindows PS: brak  •  PS 7: 7.6.10", environment.Summary);
    }
}
