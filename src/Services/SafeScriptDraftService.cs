using System.Text;
using System.Text.RegularExpressions;

namespace GalmeLia.Services;

public sealed record SafeScriptDraft(string Code, IReadOnlyList<string> Changes);

public sealed class SafeScriptDraftService
{
    /// <summary>
    /// Matches a line that ends in @" or @' (trailing whitespace allowed) and captures the quote.
    /// The lookbehind rejects an @ directly after a word character, quote or @, so "$t = @'"
    /// matches and "a@'" does not.
    /// </summary>
    private static readonly Regex HereStringStart = new(@"(?<![\w""'@])@([""'])\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Builds a draft that keeps the leading header lines verbatim and indents everything after
    /// them, here-string text aside, into a try block. Only the returned text is produced; nothing
    /// is executed here.
    /// </summary>
    public SafeScriptDraft Generate(string originalCode, ScriptInsight insight)
    {
        // An empty input becomes a single empty line. FindBodyStart then treats it as header, so
        // the body is empty.
        string[] lines = originalCode.Replace("\r\n", "\n", StringComparison.Ordinal).TrimEnd().Split('\n');
        int bodyStart = FindBodyStart(lines);
        string[] header = lines.Take(bodyStart).ToArray();
        string[] body = lines.Skip(bodyStart).ToArray();

        List<string> changes =
        [
            "Domyślnie zatrzymuje wykonanie do chwili wpisania dokładnego potwierdzenia URUCHOM.",
            "Włącza Set-StrictMode oraz kończy działanie na nieobsłużonym błędzie.",
            "Dodaje try/catch/finally, czytelny komunikat awarii oraz lokalny dziennik transkrypcji."
        ];

        // This test is repeated before the exit-code check is emitted; both copies must stay
        // identical or the note and the code disagree.
        if (insight.Risks.Any(item => item.Category is "Instalacja programu" or "Program zewnętrzny"))
            changes.Add("Po uruchomieniu programu zewnętrznego sprawdza $LASTEXITCODE.");

        if (insight.Improvements.Any(item => item.Title.Contains("pobrany plik", StringComparison.OrdinalIgnoreCase)))
            changes.Add("Dodaje wyraźne TODO dotyczące oczekiwanego SHA-256 lub podpisu pobieranego pliku.");

        StringBuilder builder = new();
        builder.AppendLine("# ============================================================================");
        builder.AppendLine("# PS MASTER SOFT — BEZPIECZNIEJSZY WARIANT ROBOCZY");
        builder.AppendLine("# Wygenerowano lokalnie. Przeczytaj cały kod przed uruchomieniem.");
        builder.AppendLine("# Kod nie został wykonany przez PS Master Soft.");
        builder.AppendLine("# ============================================================================");

        // The line numbers refer to the original script, not to the draft, which has more lines
        // above the body.
        foreach (ScriptImprovement improvement in insight.Improvements)
            builder.AppendLine($"# TODO [{improvement.Priority.ToUpperInvariant()}] wiersz {improvement.Line}: {improvement.Title}");

        builder.AppendLine();
        // The header goes before the preamble because PowerShell only accepts using statements and
        // a param block at the top of a script.
        foreach (string line in header)
            builder.AppendLine(line);
        if (header.Length > 0)
            builder.AppendLine();

        builder.AppendLine("Set-StrictMode -Version Latest");
        builder.AppendLine("$ErrorActionPreference = 'Stop'");
        builder.AppendLine("$CallaTorLogPath = Join-Path $env:TEMP ('CallaTor-' + (Get-Date -Format 'yyyyMMdd-HHmmss') + '.log')");
        builder.AppendLine("$CallaTorConfirmation = Read-Host 'Tryb ochronny PS Master. Wpisz dokładnie URUCHOM, aby kontynuować'");
        // -cne is case-sensitive, so "uruchom" cancels. The return at script scope ends the run
        // before any body line.
        builder.AppendLine("if ($CallaTorConfirmation -cne 'URUCHOM') {");
        builder.AppendLine("    Write-Warning 'Anulowano. Nie wykonano żadnej instrukcji oryginalnego skryptu.'");
        builder.AppendLine("    return");
        builder.AppendLine("}");
        builder.AppendLine();
        // The flag becomes true only if Start-Transcript succeeds, so finally stops only a
        // transcript that this draft started. A failed start only warns.
        builder.AppendLine("$CallaTorTranscriptStarted = $false");
        builder.AppendLine("try {");
        builder.AppendLine("    Start-Transcript -LiteralPath $CallaTorLogPath -Force | Out-Null");
        builder.AppendLine("    $CallaTorTranscriptStarted = $true");
        builder.AppendLine("} catch {");
        builder.AppendLine("    Write-Warning ('Nie udało się uruchomić transkrypcji: ' + $_.Exception.Message)");
        builder.AppendLine("}");
        builder.AppendLine();
        builder.AppendLine("try {");
        builder.AppendLine("    # --- Początek oryginalnej logiki ---");
        // A here-string's lines and its closing marker stay unindented: the marker must open its
        // line and the indent would become part of the text.
        string? hereStringEnd = null;
        foreach (string line in body)
        {
            // The state is checked before this append, so the line that opens a here-string is
            // still indented.
            builder.AppendLine(hereStringEnd is null ? "    " + line : line);
            // Example: "$t = @'" sets the end marker to "'@". Following lines are written as-is
            // until one starts with "'@" at column 0, untrimmed. That line is also written
            // unindented and clears the state.
            if (hereStringEnd is null && HereStringStart.Match(line) is { Success: true } start)
                hereStringEnd = start.Groups[1].Value + "@";
            else if (hereStringEnd is not null && line.StartsWith(hereStringEnd, StringComparison.Ordinal))
                hereStringEnd = null;
        }
        builder.AppendLine("    # --- Koniec oryginalnej logiki ---");

        if (insight.Risks.Any(item => item.Category is "Instalacja programu" or "Program zewnętrzny"))
        {
            builder.AppendLine();
            // Checked once after the whole body, so it sees only the exit code of the last native
            // program that ran. Until one runs the variable is unset, and strict mode forbids
            // reading it.
            builder.AppendLine("    if ((Test-Path -LiteralPath 'Variable:LASTEXITCODE') -and $LASTEXITCODE -ne 0) {");
            builder.AppendLine("        throw ('Program zewnętrzny zakończył się kodem: ' + $LASTEXITCODE)");
            builder.AppendLine("    }");
        }

        // Rethrowing after Write-Error lets the caller still see the failure. finally prints the
        // log path even when no transcript started.
        builder.AppendLine("} catch {");
        builder.AppendLine("    Write-Error ('PS Master: wykonanie przerwane. ' + $_.Exception.Message)");
        builder.AppendLine("    throw");
        builder.AppendLine("} finally {");
        builder.AppendLine("    if ($CallaTorTranscriptStarted) {");
        builder.AppendLine("        try { Stop-Transcript | Out-Null } catch { }");
        builder.AppendLine("    }");
        builder.AppendLine("    Write-Host ('Raport sesji: ' + $CallaTorLogPath)");
        builder.AppendLine("}");

        // AppendLine uses Environment.NewLine, so the draft ends lines in the platform's style
        // whatever the input used.
        return new SafeScriptDraft(builder.ToString().TrimEnd() + Environment.NewLine, changes);
    }

    /// <summary>
    /// Returns the index of the first body line. Blank lines, line and block comments and "using"
    /// lines are skipped, then one [CmdletBinding...] block and one param(...) block. Brackets are
    /// counted naively, including ones inside strings or comments.
    /// </summary>
    private static int FindBodyStart(IReadOnlyList<string> lines)
    {
        int index = 0;
        bool inBlockComment = false;
        while (index < lines.Count)
        {
            string trimmed = lines[index].Trim();
            // A line holding both <# and #> sets the flag here and clears it at the end of this
            // iteration.
            inBlockComment |= trimmed.StartsWith("<#", StringComparison.Ordinal);
            // The loop stops at the first line outside a block comment that is not blank, a #
            // comment or a using line.
            if (!inBlockComment && !string.IsNullOrWhiteSpace(trimmed) && !trimmed.StartsWith('#') && !trimmed.StartsWith("using ", StringComparison.OrdinalIgnoreCase))
                break;
            inBlockComment &= !trimmed.Contains("#>", StringComparison.Ordinal);
            index++;
        }

        // The do-while consumes at least one line. "[CmdletBinding()]" gives 1 - 1 = 0, so only
        // that line is taken. A multi-line attribute runs until its brackets balance.
        if (index < lines.Count && lines[index].TrimStart().StartsWith("[CmdletBinding", StringComparison.OrdinalIgnoreCase))
        {
            int depth = 0;
            do
            {
                depth += Count(lines[index], '[') - Count(lines[index], ']');
                index++;
            } while (index < lines.Count && depth > 0);

            // Only blank lines are skipped here. A comment between the attribute and param means
            // the param block is not recognized.
            while (index < lines.Count && string.IsNullOrWhiteSpace(lines[index]))
                index++;
        }

        if (index < lines.Count && lines[index].TrimStart().StartsWith("param", StringComparison.OrdinalIgnoreCase))
        {
            int depth = 0;
            bool sawBracket = false;
            // sawBracket keeps consuming when "param" stands alone and "(" comes on a later line.
            // For "param(", "[string]$Name", ")" the depth goes 1, 1, 0, and the index lands after
            // ")".
            do
            {
                int open = Count(lines[index], '(');
                depth += open - Count(lines[index], ')');
                sawBracket |= open > 0;
                index++;
            } while (index < lines.Count && (!sawBracket || depth > 0));
        }

        // This equals lines.Count when the whole script is header, which leaves the body empty.
        return index;
    }

    private static int Count(string value, char character) => value.Count(item => item == character);
}
