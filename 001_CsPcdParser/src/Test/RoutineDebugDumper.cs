/*
 * Writes a text debug dump of a routine (.PRG) file and checks that each probe's tip names agree.
 * DumpRoutineFile reads the raw bytes and parses them with RoutineParser. It then scans the bytes
 * for length-prefixed UTF-16 strings and labels each one with the nearest preceding CPCD command
 * name, and writes the result to a text file. DumpRoutineFolder runs that dump for every *.PRG
 * file in a folder. CheckTipItemNamesConsistency resolves the probes through RoutineProbeResolver
 * and compares their tip-position names with their declared tip item names;
 * AssertTipItemNamesConsistency turns a failed check into an exception.
 */
using System.Text;
using System.Text.RegularExpressions;
using CsPcdParser.ProbeParser;
using CsPcdParser.RoutineParser;

namespace CsPcdParser.Test;

public static partial class RoutineDebugDumper
{
    public static string DumpRoutineFile(string prgFilePath, string? outputFilePath = null)
    {
        if (string.IsNullOrWhiteSpace(prgFilePath)) throw new ArgumentException("PRG file path must not be null or empty.", nameof(prgFilePath));
        byte[] bytes = File.ReadAllBytes(prgFilePath);
        var routineInfo = RoutineParser.RoutineParser.ParseFile(prgFilePath);
        var records = ExtractPascalRecords(bytes);
        string output = BuildDumpText(prgFilePath, bytes, routineInfo, records);
        // With no output path given, the dump goes beside the input, for example C:\r\A.PRG
        // becomes C:\r\A_routine_debug.txt; WriteAllText overwrites any existing file.
        string resolvedOutputPath = outputFilePath ?? Path.Combine(Path.GetDirectoryName(prgFilePath) ?? string.Empty, Path.GetFileNameWithoutExtension(prgFilePath) + "_routine_debug.txt");
        File.WriteAllText(resolvedOutputPath, output, Encoding.UTF8);
        return resolvedOutputPath;
    }

    public static IReadOnlyList<string> DumpRoutineFolder(string folderPath, string? outputFolderPath = null)
    {
        if (string.IsNullOrWhiteSpace(folderPath)) throw new ArgumentException("Folder path must not be null or empty.", nameof(folderPath));
        if (!Directory.Exists(folderPath)) throw new DirectoryNotFoundException($"Folder not found: {folderPath}");
        // The output folder is created once here. When none is given, outputPath stays null and
        // each dump is written beside its own PRG.
        if (!string.IsNullOrWhiteSpace(outputFolderPath)) Directory.CreateDirectory(outputFolderPath);
        var outputFiles = new List<string>();
        // Sorting ordinal and case-insensitively keeps the returned list in a stable order
        // whatever order the file system enumerates in.
        foreach (var prgPath in Directory.EnumerateFiles(folderPath, "*.PRG").OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            string? outputPath = null;
            if (!string.IsNullOrWhiteSpace(outputFolderPath)) outputPath = Path.Combine(outputFolderPath, Path.GetFileNameWithoutExtension(prgPath) + "_routine_debug.txt");
            outputFiles.Add(DumpRoutineFile(prgPath, outputPath));
        }
        return outputFiles;
    }

    public static RoutineTipItemNamesCheckResult CheckTipItemNamesConsistency(string pcdRoutinePath, string pcdProbesPath, int pcdSearchOrder, int calibDeltaDaysInSeconds = -1, int calibDeltaHoursInSeconds = -1)
    {
        if (string.IsNullOrWhiteSpace(pcdRoutinePath)) throw new ArgumentException("Routine file path must not be null or empty.", nameof(pcdRoutinePath));
        var probes = RoutineProbeResolver.GetProbesFromRoutine(pcdRoutinePath, pcdProbesPath, pcdSearchOrder, calibDeltaDaysInSeconds, calibDeltaHoursInSeconds);
        var mismatchedProbeNames = new List<string>();
        foreach (var probe in probes)
        {
            // A probe with no tip positions is skipped, so it never counts as a mismatch even if
            // it declares tip item names.
            if (probe.TipPositions.Count == 0) continue;
            // Both sides become case-insensitive sets with blanks dropped, so order and duplicates
            // are ignored: {"T1","t1"} equals {"T1"}.
            var tipNamesFromPositions = new HashSet<string>(probe.TipPositions.Select(tp => tp.Name).Where(n => !string.IsNullOrWhiteSpace(n)), StringComparer.OrdinalIgnoreCase);
            var declaredTipNames = new HashSet<string>(probe.TipItemNames.Where(n => !string.IsNullOrWhiteSpace(n)), StringComparer.OrdinalIgnoreCase);
            if (!tipNamesFromPositions.SetEquals(declaredTipNames)) mismatchedProbeNames.Add(probe.ProbeName);
        }
        bool isSuccess = mismatchedProbeNames.Count == 0;
        // Message is "OK" on success; otherwise it lists the mismatched probe names,
        // comma-separated and formatted with the invariant culture.
        return new RoutineTipItemNamesCheckResult
        {
            RoutineFilePath = pcdRoutinePath,
            MismatchedProbeNames = mismatchedProbeNames,
            IsSuccess = isSuccess,
            Message = isSuccess ? "OK" : FormattableString.Invariant($"TipItemNames does not match TipPositions for probe(s): {string.Join(", ", mismatchedProbeNames)}")
        };
    }

    public static void AssertTipItemNamesConsistency(string pcdRoutinePath, string pcdProbesPath, int pcdSearchOrder, int calibDeltaDaysInSeconds = -1, int calibDeltaHoursInSeconds = -1)
    {
        var checkResult = CheckTipItemNamesConsistency(pcdRoutinePath, pcdProbesPath, pcdSearchOrder, calibDeltaDaysInSeconds, calibDeltaHoursInSeconds);
        if (!checkResult.IsSuccess) throw new InvalidOperationException(checkResult.Message);
    }

    private static string BuildDumpText(string prgFilePath, byte[] bytes, RoutineInfo routineInfo, List<PascalRecord> records)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Debug Dump for: {prgFilePath}");
        sb.AppendLine($"File size: {bytes.Length} bytes");
        sb.AppendLine($"Probe count: {routineInfo.ProbeCount}");
        sb.AppendLine($"Tip count: {routineInfo.TipCount}");
        sb.AppendLine($"Pascal records found: {records.Count}");
        sb.AppendLine();
        sb.AppendLine("--- Parsed Probe/Tip Mapping ---");
        foreach (var kv in routineInfo.Probes) sb.AppendLine($"Probe='{kv.Key}' Wrist={kv.Value.IsWrist} Tips=[{string.Join(", ", kv.Value.Tips)}]");
        sb.AppendLine();
        sb.AppendLine("--- Pascal Records ---");
        foreach (var record in records) sb.AppendLine($"Pos={record.Position} Command='{EscapeForDisplay(record.CommandName)}' Value='{EscapeForDisplay(record.Value)}'");
        return sb.ToString();
    }

    private static string EscapeForDisplay(string value)
    {
        // Null and empty both produce an empty string.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var sb = new StringBuilder(value.Length);
        foreach (char ch in value)
        {
            // Each character is handled once in a single pass, so the backslash inserted by an
            // escape is never escaped again.
            switch (ch)
            {
                case '\r': sb.Append("\\r"); break;
                case '\n': sb.Append("\\n"); break;
                case '\t': sb.Append("\\t"); break;
                case '\\': sb.Append("\\\\"); break;
                case '"': sb.Append("\\\""); break;
                default: sb.Append(ch); break;
            }
        }
        return sb.ToString();
    }

    private static List<PascalRecord> ExtractPascalRecords(byte[] bytes)
    {
        var records = new List<PascalRecord>();
        // Decodes the whole file as UTF-16 little-endian, dropping a trailing odd byte so the
        // length passed stays even.
        string fullText = Encoding.Unicode.GetString(bytes, 0, bytes.Length - (bytes.Length % 2));
        var commandMatches = new List<(int ByteOffset, string CommandName)>();
        // match.Index counts UTF-16 chars, so doubling it gives the byte offset that is compared
        // with the marker positions below.
        foreach (Match match in CpcdCommandPattern().Matches(fullText)) commandMatches.Add((match.Index * 2, match.Groups[1].Value));
        int nextCommandIdx = 0;
        int lastCommandIndex = -1;
        // The loop stops four bytes before the end so that bytes[i + 3] stays in range.
        for (int i = 0; i <= bytes.Length - 4; i++)
        {
            // A record is the marker FF FE FF followed by one length byte that counts UTF-16
            // chars. For example, length 5 means 10 value bytes starting at i + 4, so a value
            // holds at most 255 chars.
            if (bytes[i] != 0xFF || bytes[i + 1] != 0xFE || bytes[i + 2] != 0xFF) continue;
            int length = bytes[i + 3];
            int totalByteLen = length * 2;
            int valueStart = i + 4;
            // A string that would run past the end of the file is skipped rather than truncated.
            if (valueStart + totalByteLen > bytes.Length) continue;
            string value = length == 0 ? string.Empty : Encoding.Unicode.GetString(bytes, valueStart, totalByteLen);
            while (nextCommandIdx < commandMatches.Count - 1 && commandMatches[nextCommandIdx + 1].ByteOffset < i) nextCommandIdx++;
            string commandName = string.Empty;
            // lastCommandIndex attaches a command name only to the first record after that
            // command; later records before the next command get an empty name.
            if (nextCommandIdx < commandMatches.Count && commandMatches[nextCommandIdx].ByteOffset < i && nextCommandIdx != lastCommandIndex)
            {
                commandName = commandMatches[nextCommandIdx].CommandName;
                lastCommandIndex = nextCommandIdx;
            }
            // Control characters U+0000 to U+001F are removed from the value before it is stored.
            records.Add(new PascalRecord(i, ControlCharsPattern().Replace(value, string.Empty), commandName));
        }
        return records;
    }

    /// <summary>
    /// Group 1 captures the letters and underscores after "CPCD", so "CPCDProbe_Tip" yields
    /// "Probe_Tip".
    /// </summary>
    [GeneratedRegex("CPCD([A-Za-z_]+)")]
    private static partial Regex CpcdCommandPattern();

    [GeneratedRegex(@"[\x00-\x1F]")]
    private static partial Regex ControlCharsPattern();

    /// <summary>
    /// Position is the byte offset of the FF FE FF marker in the file.
    /// </summary>
    private sealed record PascalRecord(int Position, string Value, string CommandName);
}

/// <summary>
/// Holds the outcome of CheckTipItemNamesConsistency. IsSuccess is true only when
/// MismatchedProbeNames is empty.
/// </summary>
public sealed class RoutineTipItemNamesCheckResult
{
    public bool IsSuccess { get; set; }
    public string RoutineFilePath { get; set; } = string.Empty;
    public List<string> MismatchedProbeNames { get; set; } = [];
    public string Message { get; set; } = string.Empty;
}
