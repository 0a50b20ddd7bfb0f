using System;
using System.Linq;
using System.Text.RegularExpressions;
using GalmeLia.Models;

namespace GalmeLia.Services;

/// <summary>
/// Diff holds two lines: "− " plus the original, then "+ " plus the corrected command.
/// </summary>
public sealed record CommandCorrection(
    string Original,
    string Corrected,
    string Diff,
    string Explanation);

/// <summary>
/// Buduje konserwatywną, płytką kopię komendy. Nie znajduje i nie sugeruje nazw spoza
/// lokalnej wiedzy oraz bogatego analizatora; interpretuje wyłącznie istniejące wskazania.
/// </summary>
public static class CommandCorrectionService
{
    /// <summary>
    /// Returns null when there is nothing to propose: a blank command, no usable suggestion, or a
    /// result identical to the input.
    /// </summary>
    public static CommandCorrection? Create(CommandReport report)
    {
        var original = (report.Command ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(original))
            return null;

        // Only the first non-blank suggestion is considered.
        var suggestion = report.Suggestions.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item)) ?? string.Empty;

        // Wariant błędu wykonania powstaje z tej samej prawdziwej metadanej, która opisuje
        // przyczynę. Nie dopisuję nazwy, której analizator nie potwierdził.
        if (string.IsNullOrWhiteSpace(suggestion) && report.HasRuntimeError)
        {
            var example = RuntimeErrorExplainer.Explain(report).Example.Trim();
            var originalCommandName = FirstCommandName(original);
            var suggestedName = FirstCommandName(example);

            // The runtime-error example is used only when it starts with the same command name as
            // the input, compared case-insensitively, so a different command is never substituted.
            if (!string.IsNullOrWhiteSpace(example)
                && string.Equals(originalCommandName, suggestedName,
                    StringComparison.OrdinalIgnoreCase))
            {
                suggestion = example;
            }
        }

        if (string.IsNullOrWhiteSpace(suggestion))
            return null;

        // Fragmentu spoza komendy nie doklejam w ciemno.
        // Jeżeli brakuje parametry, bierzemy pełny wariant wskazany przez analizator.
        var corrected = suggestion.Contains(' ')
            ? suggestion.Trim()
            : Regex.Replace(original, @"^(\s*)(?:&\s*)?[^\s|;]+", "$1" + suggestion.Trim(), RegexOptions.CultureInvariant);

        // An ordinal comparison, so a change of letter case alone still counts as a correction.
        if (string.Equals(original, corrected, StringComparison.Ordinal))
            return null;

        var originalName = FirstCommandName(original);
        var correctedName = FirstCommandName(corrected);

        var explanation = !string.Equals(originalName, correctedName, StringComparison.OrdinalIgnoreCase)
            ? $"Zamieniłem nierozpoznaną nazwę „{originalName}” na „{correctedName}” i zachowałem pozostałe argumenty."
            : suggestion.Contains(' ')
                ? "Uzupełniłem komendę o parametry wymagane przez ten wariant polecenia."
                : "Poprawiłem fragment wskazany przez analizator i zachowałem sens wpisanej komendy.";

        return new CommandCorrection(original, corrected, "− " + original + "\n+ " + corrected, explanation);
    }

    /// <summary>
    /// Skips leading whitespace, the &amp; operator and one opening quote. The name must start with
    /// an ASCII letter, e.g. "&amp; 'Get-Item' x" gives "Get-Item". Otherwise the result is empty.
    /// </summary>
    private static string FirstCommandName(string? command)
    {
        var match = Regex.Match(command ?? string.Empty, @"^\s*(?:&\s*)?['\""]?([A-Za-z][A-Za-z0-9_.-]*)", RegexOptions.CultureInvariant);
        return match.Success ? match.Groups[1].Value : string.Empty;
    }
}
