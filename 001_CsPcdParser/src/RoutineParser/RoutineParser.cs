using System.Text;
using System.Text.RegularExpressions;

namespace CsPcdParser.RoutineParser;

/// <summary>
/// Parses Cobra routine/job files (*.PRG) binary format to extract probes and tips.
/// 
/// Structure of a PRG file:
/// - Header (~3KB): Metadata strings
/// - Body: PASCAL strings in UTF-16LE format (\xFF\xFE\xFF prefix, then 1-byte length, then UTF-16LE string)
/// - Contains patterns: LOADPROBE/NAME TIP NAME (starting from... step 1... step n)
/// - Probes are repeated throughout the file multiple times
/// </summary>
public sealed partial class RoutineParser
{
    private const string NoProbeKey = "(no data found)";
    private const int MoveAllCommandEnumId = 162;
    private const int GetProbeDataCommandEnumId = 61;
    private const int SetActiveTipCommandEnumId = 60;
    private const int AssignmentCommandEnumId = 195;
    private const int CommandEnumIdByteOffset = 6;

    [GeneratedRegex(@"(?i)LOADPROBE\s*/\s*([A-Z0-9_\-\+\.]+)|TIP\s*/\s*([A-Z0-9_\-]+)")]
    private static partial Regex SlashLoadProbeOrTipPattern();

    [GeneratedRegex(@"[\x00-\x1F]")]
    private static partial Regex ControlCharsPattern();

    [GeneratedRegex(@"LOADPROBE\s*/\s*([A-Z0-9_\-\+\.]+)", RegexOptions.IgnoreCase)]
    private static partial Regex ProbeSlashPattern();

    [GeneratedRegex(@"TIP\s*/\s*([A-Z0-9_\-]+)", RegexOptions.IgnoreCase)]
    private static partial Regex TipSlashPattern();

    [GeneratedRegex(@"^[\s\p{P}\p{S}0-9]+$")]
    private static partial Regex NoisyTokenPattern();

    [GeneratedRegex(@"^[A-Z0-9_\-\+\.]{1,60}$", RegexOptions.IgnoreCase)]
    private static partial Regex NameTokenPattern();

    [GeneratedRegex(@"[A-Z0-9]", RegexOptions.IgnoreCase)]
    private static partial Regex AlphaNumPattern();

    [GeneratedRegex(@"[A-Z]", RegexOptions.IgnoreCase)]
    private static partial Regex AlphaPattern();

    [GeneratedRegex(@"^(TIP\d+)\b", RegexOptions.IgnoreCase)]
    private static partial Regex TipPrefixPattern();

    [GeneratedRegex(@"^(T\d+A\-?\d+B\-?\d+)\b", RegexOptions.IgnoreCase)]
    private static partial Regex TipAnglePattern();

    [GeneratedRegex(@"CPCD([A-Za-z_]+)")]
    private static partial Regex CpcdCommandPattern();

    private RoutineParser() { }

    /// <summary>
    /// Parses a single PRG file and returns probe/tip data.
    /// </summary>
    public static RoutineInfo ParseFile(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        // Probe keys come from the set dictionary, while the ordered lists hold the tip order used
        // for display.
        Dictionary<string, HashSet<string>> probes = Parse(bytes, out Dictionary<string, List<string>> orderedTips);
        return new RoutineInfo
        {
            FileName = Path.GetFileName(path),
            FilePath = path,
            Probes = BuildProbeUsages(probes, orderedTips)
        };
    }

    private static Dictionary<string, ProbeUsage> BuildProbeUsages(
        Dictionary<string, HashSet<string>> probes,
        Dictionary<string, List<string>> orderedTips)
    {
        var result = new Dictionary<string, ProbeUsage>(StringComparer.OrdinalIgnoreCase);
        foreach (string probeName in probes.Keys)
        {
            // A probe with no tips gets an empty list, so IsWrist is false for it.
            List<string> tips = orderedTips.TryGetValue(probeName, out List<string>? orderedList)
                ? orderedList
                : new List<string>();
            result[probeName] = new ProbeUsage
            {
                Name = probeName,
                Tips = tips,
                IsWrist = tips.Any(IsWristTipName)
            };
        }
        return result;
    }

    /// <summary>
    /// Parses all PRG files in a folder.
    /// </summary>
    public static List<RoutineInfo> ParseFolder(string folderPath)
    {
        // Files are sorted by path, ignoring case, so the output order stays the same however the
        // file system lists them.
        return Directory.EnumerateFiles(folderPath, "*.PRG")
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Select(ParseFile)
            .ToList();
    }

    private static Dictionary<string, HashSet<string>> Parse(byte[] bytes, out Dictionary<string, List<string>> orderedTips)
    {
        List<PascalRecord> records = ExtractPascalRecords(bytes);
        if (records.Count == 0)
        {
            orderedTips = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            return new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        }

        return ParseFromRecords(records, out orderedTips);
    }

    /// <summary>
    /// Extracts Pascal-style strings from UTF-16LE binary data with command enum IDs.
    /// Enriches each string record with the command enum ID from the preceding bytes.
    /// PRG format: ... attribute_flags(2 bytes) command_enum_id(2 bytes) pascal_string(\xFF\xFE\xFF + length + UTF-16LE) ...
    /// 
    /// Known Probe/Tip Command Enum IDs:
    /// - Move_All = 162 (positions ALL probes at once)
    /// - Get_Probe_Data = 61 (loads a single probe)
    /// - Set_Active_Tip = 60 (selects a tip on a probe)
    /// </summary>
    private static List<PascalRecord> ExtractPascalRecords(byte[] bytes)
    {
        List<PascalRecord> records = new();
        int byteLength = bytes.Length;
        // Drops a trailing odd byte so the text is a whole number of UTF-16 code units; character
        // index k then maps back to byte 2*k.
        int strLength = byteLength - (byteLength % 2);
        string fullText = Encoding.Unicode.GetString(bytes, 0, strLength);
        List<(int Position, string Value)> cpcdCommands = new();

        foreach (Match match in CpcdCommandPattern().Matches(fullText))
        {
            // Regex positions are character positions, which are then normalized to byte positions.
            cpcdCommands.Add((match.Index * 2, match.Groups[1].Value));
        }

        int cpcdIndex = 0;
        int lastCpcdIndex = -1;
        // Stops four bytes short of the end because the marker is three bytes plus a one-byte
        // length; a string needing more bytes than remain is skipped, not truncated.
        for (int i = 0; i <= byteLength - 4; i++)
        {
            if (bytes[i] == 0xFF && bytes[i + 1] == 0xFE && bytes[i + 2] == 0xFF)
            {
                int lengthByte = bytes[i + 3];
                // The length byte counts UTF-16 characters, so a value of 5 means 10 data bytes
                // starting at i + 4, and at most 255 characters fit.
                int byteCount = lengthByte * 2;
                int dataOffset = i + 4;

                if (dataOffset + byteCount > byteLength)
                {
                    continue;
                }

                string s = lengthByte == 0
                    ? string.Empty
                    : Encoding.Unicode.GetString(bytes, dataOffset, byteCount);

                // Attach the nearest preceding CPCD-prefixed command to the pascal string.
                // This is more robust across firmware variants than fixed offsets.
                while (cpcdIndex < cpcdCommands.Count - 1 && cpcdCommands[cpcdIndex + 1].Position < i)
                {
                    cpcdIndex++;
                }

                string commandName = string.Empty;
                // A CPCD command is attached to at most one record, the first one after it, so
                // later strings in the same block fall through to the enum-ID fallback or stay
                // unnamed.
                if (cpcdIndex < cpcdCommands.Count && cpcdCommands[cpcdIndex].Position < i && cpcdIndex != lastCpcdIndex)
                {
                    commandName = cpcdCommands[cpcdIndex].Value;
                    lastCpcdIndex = cpcdIndex;
                }

                // Fallback only for string commands that are kept in neighboring parameter bytes.
                if (commandName.Length == 0 && i >= CommandEnumIdByteOffset)
                {
                    // Reads a little-endian 16-bit value six bytes before the marker; for example,
                    // bytes 0xA2 0x00 give 162, which maps to move_all.
                    int commandEnumId = bytes[i - CommandEnumIdByteOffset] | (bytes[i - CommandEnumIdByteOffset + 1] << 8);

                    if (commandEnumId == MoveAllCommandEnumId)
                    {
                        commandName = "move_all";
                    }
                    else if (commandEnumId == GetProbeDataCommandEnumId)
                    {
                        commandName = "load_probes";
                    }
                    else if (commandEnumId == SetActiveTipCommandEnumId)
                    {
                        commandName = "set_active_tip";
                    }
                    else if (commandEnumId == AssignmentCommandEnumId)
                    {
                        commandName = "assignment";
                    }
                }

                // Every record is kept, including empty strings, because the assignment lookahead
                // in ParseChunks expects an empty separator record at a fixed place.
                records.Add(new PascalRecord(i, s, commandName));
            }
        }

        return records;
    }

    /// <summary>
    /// Parses probe/tip data from Pascal records.
    /// Handles both LOADPROBE/PROBE/NAME/TIP patterns and TIP/NAME slash patterns.
    /// </summary>
    private static Dictionary<string, HashSet<string>> ParseFromRecords(
        List<PascalRecord> records,
        out Dictionary<string, List<string>> orderedTips)
    {
        Dictionary<string, HashSet<string>> result = ParseChunks(records, out orderedTips);

        // An empty result, or probes that have no tips, adds a placeholder key so the file still
        // shows up as read; that key can sit next to probes that have no tips.
        if (result.Count == 0 || result.All(kvp => kvp.Value.Count == 0))
        {
            // PRG was opened but no probes/tips detected.
            // Still add as "found file" with an empty no-probe entry.
            result[NoProbeKey] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        return result;
    }

    /// <summary>
    /// Walks Pascal records to extract probe/tip assignments (including slash patterns).
    /// </summary>
    private static Dictionary<string, HashSet<string>> ParseChunks(
        List<PascalRecord> records,
        out Dictionary<string, List<string>> orderedTips)
    {
        Dictionary<string, HashSet<string>> result = new(StringComparer.OrdinalIgnoreCase);
        orderedTips = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // Tips found before any probe is named are filed under the placeholder key.
        string currentProbe = NoProbeKey;
        bool expectProbeName = false;
        bool expectTipName = false;
        int tokenLookahead = 0;
        string pendingProbeName = string.Empty;
        int pendingProbeNameLength = 0;
        Dictionary<string, string> variableValues = new(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < records.Count; i++)
        {
            PascalRecord record = records[i];
            string value = ControlCharsPattern().Replace(record.Value, string.Empty).Trim();

            // Assignment layout in PRG records (Pascal strings):
            // command, separator, variable_expr, expression_payload
            // Keep variable values available for expression-based tip assignments.
            if (IsAssignmentCmd(record.CommandName) &&
                i + 3 < records.Count &&
                records[i + 1].Value.Length == 0 &&
                IsAssignmentVariableName(records[i + 2].Value))
            {
                string variableName = records[i + 2].Value;
                string assigned = NormalizeAssignmentValue(records[i + 3].Value);
                UpdateVariableValue(variableValues, variableName, assigned);
            }

            // Empty strings are skipped only after the assignment check, since that check needs
            // the empty separator records.
            if (value.Length == 0)
            {
                continue;
            }

            // An explicit LOADPROBE/NAME always wins and cancels any pending heuristic name or tip
            // wait.
            Match probeSlashMatch = ProbeSlashPattern().Match(value);
            if (probeSlashMatch.Success)
            {
                currentProbe = probeSlashMatch.Groups[1].Value.ToUpperInvariant();
                EnsureProbe(result, currentProbe);
                expectProbeName = false;
                expectTipName = false;
                pendingProbeName = string.Empty;
                pendingProbeNameLength = 0;
                continue;
            }

            Match tipSlashMatch = TipSlashPattern().Match(value);
            if (tipSlashMatch.Success)
            {
                EnsureProbe(result, currentProbe);
                AddTip(result, orderedTips, currentProbe, tipSlashMatch.Groups[1].Value.ToUpperInvariant());
                expectTipName = false;
                continue;
            }

            bool isProbeCommand = IsProbeCmd(record.CommandName);
            bool isTipContextCommand = IsTipCmd(record.CommandName) || IsMoveAllCmd(record.CommandName);

            // Protect LOADPROBE name/TIP sequence.
            if (expectProbeName)
            {
                // While waiting for a probe name, the longest name-like token seen so far is kept;
                // for example, after "W" then "WPDP8" the pending name is "WPDP8".
                if (IsNameToken(value))
                {
                    if (value.Length > pendingProbeNameLength)
                    {
                        pendingProbeName = value.ToUpperInvariant();
                        pendingProbeNameLength = value.Length;
                    }
                    continue;
                }

                if (IsNoisyToken(value))
                {
                    continue;
                }

                // The pending name is committed only when a tip or move-all command closes the
                // load block; a second load command or running out of lookahead drops it.
                if (isTipContextCommand)
                {
                    if (pendingProbeName.Length > 0 &&
                        ShouldAcceptProbeCandidate(pendingProbeName, currentProbe, result.Count))
                    {
                        currentProbe = pendingProbeName;
                        EnsureProbe(result, currentProbe);
                    }

                    expectProbeName = false;
                    pendingProbeName = string.Empty;
                    pendingProbeNameLength = 0;
                }
                else if (isProbeCommand)
                {
                    expectProbeName = false;
                    pendingProbeName = string.Empty;
                    pendingProbeNameLength = 0;
                }
                else
                {
                    // Any other token counts against the lookahead of 20 set when the load command
                    // was seen.
                    tokenLookahead--;
                    if (tokenLookahead > 0)
                    {
                        continue;
                    }

                    expectProbeName = false;
                    pendingProbeName = string.Empty;
                    pendingProbeNameLength = 0;
                    continue;
                }
            }

            // A load command reached with no pending state starts collecting a probe name; a load
            // command that ended an earlier wait also lands here and starts a new one.
            if (isProbeCommand)
            {
                expectProbeName = true;
                expectTipName = false;
                tokenLookahead = 20;
                pendingProbeName = string.Empty;
                pendingProbeNameLength = 0;
                continue;
            }

            if (isTipContextCommand)
            {
                expectTipName = true;
                continue;
            }

            // Only the single record right after a tip command is examined; if it does not give a
            // tip name, the wait ends anyway.
            if (expectTipName)
            {
                string tipName = ExtractTipName(value);
                // A token that is a variable name is resolved through the most recent assignment
                // seen before it in file order.
                if (tipName.Length == 0 && IsAssignmentVariableName(value) && variableValues.TryGetValue(value, out string? variableValue))
                {
                    tipName = ExtractTipName(variableValue);
                }

                if (tipName.Length > 0)
                {
                    EnsureProbe(result, currentProbe);
                    AddTip(result, orderedTips, currentProbe, tipName);
                }
                expectTipName = false;
                continue;
            }
        }

        return result;
    }

    private static void EnsureProbe(
        Dictionary<string, HashSet<string>> result,
        string probeName)
    {
        if (!result.ContainsKey(probeName))
        {
            result[probeName] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static void AddTip(
        Dictionary<string, HashSet<string>> result,
        Dictionary<string, List<string>> orderedTips,
        string probeName,
        string tipName)
    {
        if (string.IsNullOrWhiteSpace(tipName))
        {
            return;
        }

        // Keep programming order for display.
        if (!result.TryGetValue(probeName, out HashSet<string>? tips))
        {
            tips = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            result[probeName] = tips;
        }

        if (!orderedTips.TryGetValue(probeName, out List<string>? orderedList))
        {
            orderedList = new List<string>();
            orderedTips[probeName] = orderedList;
        }

        // The set removes duplicates case-insensitively and the list keeps the first-seen order,
        // so both stay the same length for each probe.
        if (tips.Add(tipName))
        {
            orderedList.Add(tipName);
        }
    }

    private static bool ShouldAcceptProbeCandidate(string candidate, string currentProbe, int probeCount)
    {
        // A one-character name is accepted only when no probe is known yet or the current probe is
        // still the placeholder, which keeps single letters from replacing a real probe.
        if (candidate.Length != 1)
        {
            return true;
        }

        if (probeCount == 0 || currentProbe.Equals(NoProbeKey, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    private static bool IsProbeCmd(string commandName)
    {
        return commandName.Equals("load_probes", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTipCmd(string commandName)
    {
        return commandName.Equals("set_active_tip", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMoveAllCmd(string commandName)
    {
        return commandName.Equals("move_all", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsNoisyToken(string token)
    {
        // Tokens of two characters or fewer count as noise, so a name token of that length is
        // accepted earlier only because the name check runs first.
        if (token.Length <= 2)
        {
            return true;
        }

        if (NoisyTokenPattern().IsMatch(token))
        {
            return true;
        }

        return false;
    }

    private static bool IsNameToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        if (!NameTokenPattern().IsMatch(token))
        {
            return false;
        }

        if (!AlphaNumPattern().IsMatch(token))
        {
            return false;
        }

        // Rejects names written in all lowercase with more than one character, such as "abc"; a
        // single letter passes.
        if (AlphaPattern().IsMatch(token) && token.Length > 1 && token.Equals(token.ToLowerInvariant(), StringComparison.Ordinal))
        {
            return false;
        }

        return true;
    }

    private static bool IsLikelyNonProbeName(string token)
    {
        return token.ToUpperInvariant() switch
        {
            "START" or "STARTUP" or "END" or "ALIGNMENT" or "MANUAL" or "FORMAT" or "MOVE" or "MODE" or "TEMPCOMP" => true,
            _ => false
        };
    }

    private static bool IsAssignmentCmd(string commandName)
    {
        return commandName.Equals("assignment", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Heuristic for assignment targets such as X and A20B2.
    /// Prevents treating normal UI labels/enums as variable names.
    /// </summary>
    private static bool IsAssignmentVariableName(string token)
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length < 2 || token.Length > 64)
        {
            return false;
        }

        if (token.Equals("ASSIGN", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("ASSIGNMENT", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Uppercase Latin identifiers for CPCD variables (A20B2).
        char first = token[0];
        if (!IsLatinUpper(first) && first != '_')
        {
            return false;
        }

        for (int i = 1; i < token.Length; i++)
        {
            char ch = token[i];
            if (!IsLatinUpper(ch) && !char.IsDigit(ch) && ch != '_')
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsLatinUpper(char ch)
    {
        // Also accepts the German uppercase umlauts and capital sharp s as letters, beyond A to Z.
        return ch is >= 'A' and <= 'Z' or 'Ä' or 'Ö' or 'Ü' or 'ẞ';
    }

    private static string NormalizeAssignmentValue(string rawValue)
    {
        if (string.IsNullOrEmpty(rawValue))
        {
            return string.Empty;
        }

        // Pascal-strings are usually quoted in source expressions: "A20B2", "X", etc.
        if (rawValue.Length >= 2 && rawValue[0] == '"' && rawValue[rawValue.Length - 1] == '"')
        {
            return rawValue.Substring(1, rawValue.Length - 2);
        }

        return rawValue;
    }

    private static void UpdateVariableValue(
        Dictionary<string, string> variableValues,
        string name,
        string value)
    {
        string normalizedName = name.ToUpperInvariant();
        // An empty assignment never wipes out a value already stored, so the last non-empty value
        // is kept.
        if (variableValues.TryGetValue(normalizedName, out string? existing) &&
            !string.IsNullOrEmpty(existing) &&
            string.IsNullOrEmpty(value))
        {
            return;
        }

        variableValues[normalizedName] = value;
    }

    // Tip tokens frequently include numbers (e.g. T1A0B0, T3A-20B-20).
    private static bool IsTipToken(string token)
    {
        return ExtractTipName(token).Length > 0;
    }

    private static string ExtractTipName(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return string.Empty;
        }

        // The TIPn form is tried first; for example, "TIP3 X" gives "TIP3", and "T1A0B0" falls
        // through to the angle form.
        Match tipPrefix = TipPrefixPattern().Match(token);
        if (tipPrefix.Success)
        {
            return tipPrefix.Groups[1].Value.ToUpperInvariant();
        }

        Match tipAngle = TipAnglePattern().Match(token);
        if (tipAngle.Success)
        {
            return tipAngle.Groups[1].Value.ToUpperInvariant();
        }

        return string.Empty;
    }

    internal static bool IsWristTipName(string tipName)
    {
        // A tip counts as wrist only in the T-A-B angle form, such as "T3A-20B-20"; "TIP1" never
        // does.
        return !string.IsNullOrWhiteSpace(tipName) &&
               TipAnglePattern().IsMatch(tipName);
    }
}

/// <summary>
/// Result record for a parsed routine/job file (PRG).
/// </summary>
public sealed class RoutineInfo
{
    /// <summary>File name (e.g., "RT_12_1_LONG_FORM01.PRG")</summary>
    public string FileName { get; init; } = string.Empty;

    /// <summary>Full path to the file (e.g., "D:/COBRA95A/JOBS/RT_12_1_LONG_FORM01.PRG")</summary>
    public string FilePath { get; init; } = string.Empty;

    /// <summary>All probes found in this routine, with their assigned tips (e.g., "WPDP8", {"TIP_1", "TIP_2", ...})</summary>
    public Dictionary<string, ProbeUsage> Probes { get; init; } = new Dictionary<string, ProbeUsage>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Number of distinct probes found</summary>
    public int ProbeCount => Probes.Count;

    /// <summary>Total number of tips found across all probes</summary>
    public int TipCount => Probes.Values.Sum(usage => usage.Tips.Count);

    /// <summary>
    /// Gets whether any probe/tip data was found in this file.
    /// </summary>
    public bool HasData => TipCount > 0;

    public override string ToString() => $"{FileName} ({ProbeCount} probes, {TipCount} tips)";
}

/// <summary>
/// Probe configuration extracted from a routine's PRG file.
/// Contains the probe name and all its tips in programming order.
/// </summary>
public sealed class ProbeUsage
{
    /// <summary>Probe name (e.g., "WPDP8", "WPSP", "KA60-45-50")</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Ordered list of tips applied to this probe in the routine programming order.
    /// Contains the actual tip name only (for example, "WP8_F01_TIP").
    /// </summary>
    public List<string> Tips { get; init; } = new List<string>();

    /// <summary>True if any used tip matches the wrist-tip naming pattern.</summary>
    public bool IsWrist { get; init; }

    public override string ToString() => $"{Name} ({Tips.Count} tips, {(IsWrist ? "Wrist" : "Fix")})";
}

internal sealed record PascalRecord(int Position, string Value, string CommandName = "")
{
}
