/*
 * Loads command descriptions from a JSON resource embedded in the assembly and finds which of them
 * are named in a piece of script text. FindInCommand matches each known name as a whole word. It
 * then keeps one entry per first word of the name, at most six in all, ordered by where each one
 * first appears in the text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalmeLia.Services;

/// <summary>
/// Properties bind to JSON fields by name, ignoring case, and fields absent from the JSON keep
/// these defaults.
/// </summary>
public sealed class CommandKnowledge
{
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string Syntax { get; set; } = string.Empty;
    public string Example { get; set; } = string.Empty;
    public string Explanation { get; set; } = string.Empty;
    public string Module { get; set; } = string.Empty;
    public bool Admin { get; set; }
    public bool WhatIf { get; set; }
    public string Risk { get; set; } = "Niskie";
    public string Compat { get; set; } = string.Empty;
}

public sealed class CommandKnowledgeService
{
    private readonly IReadOnlyList<CommandKnowledge> _commands;
    public IReadOnlyList<CommandKnowledge> All => _commands;
    public int Count => _commands.Count;

    /// <summary>
    /// A missing resource leaves an empty list, so FindInCommand then returns nothing. Malformed
    /// JSON is not caught and propagates out of the constructor.
    /// </summary>
    public CommandKnowledgeService()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("GalmeLia.CommandLibrary.json");
        if (stream == null)
        {
            _commands = Array.Empty<CommandKnowledge>();
            AppDiagnostics.Write("KNOWLEDGE embedded command library not found");
            return;
        }

        // A resource holding the JSON literal null deserializes to null and is replaced by an
        // empty list.
        _commands = JsonSerializer.Deserialize<List<CommandKnowledge>>(stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<CommandKnowledge>();
        AppDiagnostics.Write($"KNOWLEDGE loaded {_commands.Count} commands");
    }

    public IReadOnlyList<CommandKnowledge> FindInCommand(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
            return Array.Empty<CommandKnowledge>();

        // Each match keeps its first position in the text. The final order comes from re-sorting
        // by that index, then by longer name, not from the length order of this loop.
        var found = new List<(CommandKnowledge Command, int Index)>();
        // Dłuższe nazwy są sprawdzane najpierw.
        foreach (var item in _commands.OrderByDescending(item => item.Name.Length))
        {
            // The lookarounds reject a word character or hyphen on either side, so Get-Item does
            // not match inside Get-ItemProperty. Regex.Escape makes the dots and spaces in names
            // literal.
            var match = Regex.Match(source,
                @"(?<![\w-])" + Regex.Escape(item.Name) + @"(?![\w-])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (match.Success)
                found.Add((item, match.Index));
        }

        // Z nazw o tym samym pierwszym słowie zostaje ta, która występuje najwcześniej (przy remisie dłuższa).
        return found.OrderBy(item => item.Index).ThenByDescending(item => item.Command.Name.Length)
            .GroupBy(item => NormalizeBaseName(item.Command.Name), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First().Command)
            .Take(6)
            .ToList();
    }

    /// <summary>
    /// Returns the text before the first space, so "git commit" becomes "git". A name with no
    /// space, or one starting with a space (index 0), is returned whole. GroupBy keeps the sorted
    /// order, so of "git" and "git commit" at the same index, the longer name survives.
    /// </summary>
    private static string NormalizeBaseName(string name)
    {
        var index = name.IndexOf(' ');
        return index <= 0 ? name : name[..index];
    }
}
