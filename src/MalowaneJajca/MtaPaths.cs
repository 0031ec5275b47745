/*
 * Turns a typed MTA folder path into a full path and finds its logs folder. Normalize trims spaces
 * and quotes, expands environment variables and rejects blank or relative input. LogsDirectory
 * normalizes first, then picks the logs folder from the folder's name and which subfolders exist.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;

namespace MalowaneJajca;

public static class MtaPaths
{
    public const string DefaultDirectory = @"C:\Program Files (x86)\MTA San Andreas 1.6";

    public static string Normalize(string directory)
    {
        var expanded = Environment.ExpandEnvironmentVariables(directory.Trim().Trim('"'));
        if (string.IsNullOrWhiteSpace(expanded) || !Path.IsPathFullyQualified(expanded))
            throw new InvalidDataException("Podaj pełną ścieżkę do folderu MTA lub wybierz go przyciskiem obok.");
        return Path.GetFullPath(expanded);
    }

    public static string LogsDirectory(string directory)
    {
        var normalized = Normalize(directory);
        // Trimming the trailing separator lets "C:\Games\MTA\logs\" still yield the name "logs".
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(normalized));
        if (name.Equals("logs", StringComparison.OrdinalIgnoreCase)) return normalized;
        if (Directory.Exists(Path.Combine(normalized, "MTA"))) return Path.Combine(normalized, "MTA", "logs");
        if (name.Equals("MTA", StringComparison.OrdinalIgnoreCase) || Directory.Exists(Path.Combine(normalized, "logs")))
            return Path.Combine(normalized, "logs");
        // Falls back to MTA\logs even when that folder does not exist.
        return Path.Combine(normalized, "MTA", "logs");
    }
}
