using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using GalmeLia.Models;

namespace GalmeLia.Services;

/// <summary>
/// Checks, simulates or runs a command in a hidden PowerShell child process through the program's own
/// analyser script, and probes this machine's environment the same way.
/// </summary>
public sealed class CommandAnalysisService
{
    private static readonly string ScriptPath = Path.Combine(AppContext.BaseDirectory, "CommandAnalyzer.ps1");
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>In order of preference: PowerShell 7, then Windows PowerShell.</summary>
    private static readonly string[] Shells = ["pwsh", "powershell"];
    private const string NoPowerShell = "Nie znaleziono PowerShell: ani pwsh, ani powershell.exe nie jest dostępny w PATH.";

    /// <summary>
    /// Mode is Analysis, Simulation or Execution. Runs in pwsh where it is found, else in Windows
    /// PowerShell; throws with a Polish message when neither starts or the reply is not a report.
    /// </summary>
    public Task<CommandReport> RunAsync(string command, string mode, CancellationToken cancellationToken = default)
    {
        var shell = Shells.Select(FindExecutable).FirstOrDefault(path => path != null) ?? throw Fail(NoPowerShell);
        return RunScriptAsync<CommandReport>(shell, mode, command, cancellationToken);
    }

    /// <summary>
    /// Asks each installed shell for its version and modules. A shell that is absent is "brak".
    /// </summary>
    public async Task<EnvironmentSnapshot> CaptureEnvironmentAsync(CancellationToken cancellationToken = default)
    {
        var probes = new List<EnvironmentProbe>();
        foreach (var name in Shells)
        {
            var shell = FindExecutable(name);
            if (shell != null)
                probes.Add(await RunScriptAsync<EnvironmentProbe>(shell, "Environment", string.Empty, cancellationToken));
        }

        if (probes.Count == 0)
            throw Fail(NoPowerShell);

        return new EnvironmentSnapshot(
            probes[0].Windows,
            probes.FirstOrDefault(probe => probe.Edition == "Desktop")?.PowerShell ?? "brak",
            probes.FirstOrDefault(probe => probe.Edition == "Core")?.PowerShell ?? "brak",
            probes[0].IsAdministrator,
            probes[0].IsDomainContext,
            new HashSet<string>(probes.SelectMany(probe => probe.Modules), StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The text goes in on standard input, so no quoting can break it; the reply is the last line of
    /// standard output, whatever the text itself printed before it.
    /// </summary>
    private static async Task<T> RunScriptAsync<T>(string shell, string mode, string input, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo(shell)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // Loaded as a script block rather than with -File: the execution policy then still governs the
        // scripts that the user's text calls, and does not block the analyser itself.
        var invocation = $"& ([scriptblock]::Create([IO.File]::ReadAllText('{Quote(ScriptPath)}'))) -Mode '{Quote(mode)}'";
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-Command", invocation })
            startInfo.ArgumentList.Add(argument);

        using var process = new Process { StartInfo = startInfo };
        try
        {
            process.Start();
        }
        catch (Win32Exception exception)
        {
            throw Fail($"Nie udało się uruchomić PowerShell ({shell}).", exception);
        }

        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var errors = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.StandardInput.WriteAsync(input);
            process.StandardInput.Close();
        }
        catch (IOException)
        {
            // PowerShell ended before reading the text; its missing reply is reported below.
        }

        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }

        var reply = (await output).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        try
        {
            return JsonSerializer.Deserialize<T>(reply ?? string.Empty, JsonOptions) ?? throw new JsonException("Pusta odpowiedź.");
        }
        catch (JsonException exception)
        {
            throw Fail($"PowerShell nie zwrócił raportu analizy (kod wyjścia {process.ExitCode}). {(await errors).Trim()}", exception);
        }
    }

    private static string Quote(string value) => value.Replace("'", "''");

    private static string? FindExecutable(string name)
    {
        var fileName = OperatingSystem.IsWindows() ? name + ".exe" : name;
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(folder => Path.Combine(folder.Trim('"'), fileName))
            .FirstOrDefault(File.Exists);
    }

    private static InvalidOperationException Fail(string message, Exception? inner = null)
    {
        AppDiagnostics.Write("ANALYSIS " + message + (inner is null ? string.Empty : " | " + inner.Message));
        return new InvalidOperationException(message, inner);
    }

    private sealed class EnvironmentProbe
    {
        public string Windows { get; set; } = string.Empty;
        public string PowerShell { get; set; } = string.Empty;
        public string Edition { get; set; } = string.Empty;
        public bool IsAdministrator { get; set; }
        public bool IsDomainContext { get; set; }
        public List<string> Modules { get; set; } = [];
    }
}
