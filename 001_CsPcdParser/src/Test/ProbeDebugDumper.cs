/*
 * Produces a plain-text debug report for probe definition files and checks parsed tips against
 * expected values. Each dump reads the raw bytes once, scans them for token strings and UTF-16
 * text, parses the same file through ProbeParser.ParseFile, and writes all of it into one report.
 * The folder dump repeats the single-file dump for each matching file in sorted order.
 * CheckExpectedTips parses without scanning bytes and returns a result object. AssertExpectedTips
 * turns a failed result into an exception, for use in tests.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CsPcdParser.ProbeParser;

namespace CsPcdParser.Test;

/// <summary>
/// Outcome of one tip regression check; the expected indices are stored after duplicates are
/// removed and they are sorted, and the list is empty when the caller gave none.
/// </summary>
public sealed class ProbeRegressionCheckResult
{
    public string ProbeFilePath { get; set; } = string.Empty;
    public int ExpectedTipCount { get; set; }
    public int ActualTipCount { get; set; }
    public List<int> ExpectedTipIndices { get; set; } = [];
    public List<int> ActualTipIndices { get; set; } = [];
    public bool IsSuccess { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Writes debug evidence from a single .prb file into a text file.
/// </summary>
public static class ProbeDebugDumper
{
    /// <summary>
    /// A token string found in the raw bytes, paired with the byte offset where TryReadTokenString
    /// accepted it; every report section that looks around a token measures from that offset.
    /// </summary>
    private sealed class DebugTokenString
    {
        public int Offset { get; set; }
        public string Value { get; set; } = string.Empty;
    }

    /// <summary>
    /// Returns the report path, which by default sits next to the input as its base name plus
    /// "_debug.txt". An existing report at that path is overwritten. The two calibration delta
    /// arguments are passed through to the parser unchanged.
    /// </summary>
    public static string DumpProbeFile(string prbFilePath, string? outputFilePath = null, int calibDeltaDaysInSeconds = -1, int calibDeltaHoursInSeconds = -1)
    {
        if (string.IsNullOrWhiteSpace(prbFilePath))
        {
            throw new ArgumentException("PRB file path must not be null or empty.", nameof(prbFilePath));
        }

        // The bytes are scanned directly so that the report can show raw evidence beside what the
        // parser produced from the same file.
        var bytes = File.ReadAllBytes(prbFilePath);
        var tokenStrings = ExtractTokenStrings(bytes);
        var unicodeStrings = ExtractUnicodeStrings(bytes);
        var probe = ProbeParser.ProbeParser.ParseFile(prbFilePath, calibDeltaDaysInSeconds, calibDeltaHoursInSeconds);

        var reportText = BuildDumpText(prbFilePath, bytes, tokenStrings, unicodeStrings, probe);
        var targetPath = outputFilePath ?? Path.Combine(Path.GetDirectoryName(prbFilePath) ?? string.Empty, Path.GetFileNameWithoutExtension(prbFilePath) + "_debug.txt");
        File.WriteAllText(targetPath, reportText, Encoding.UTF8);

        return targetPath;
    }

    /// <summary>
    /// Returns report paths in the order the files were processed. When no output folder is given,
    /// each report is written beside its source file.
    /// </summary>
    public static IReadOnlyList<string> DumpProbeFolder(string folderPath, string? outputFolderPath = null, int calibDeltaDaysInSeconds = -1, int calibDeltaHoursInSeconds = -1)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            throw new ArgumentException("Folder path must not be null or empty.", nameof(folderPath));
        }

        if (!Directory.Exists(folderPath))
        {
            throw new DirectoryNotFoundException($"Folder not found: {folderPath}");
        }

        // The output folder is created before the loop so that every File.WriteAllText call has an
        // existing directory to write into.
        if (!string.IsNullOrWhiteSpace(outputFolderPath))
        {
            Directory.CreateDirectory(outputFolderPath);
        }

        var outputFiles = new List<string>();
        // Paths are sorted case-insensitively so that repeated runs process and return files in
        // the same order.
        foreach (var prbFilePath in Directory.EnumerateFiles(folderPath, "*.PRB").OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            string? targetPath = null;
            if (!string.IsNullOrWhiteSpace(outputFolderPath))
            {
                targetPath = Path.Combine(outputFolderPath, Path.GetFileNameWithoutExtension(prbFilePath) + "_debug.txt");
            }

            outputFiles.Add(DumpProbeFile(prbFilePath, targetPath, calibDeltaDaysInSeconds, calibDeltaHoursInSeconds));
        }

        return outputFiles;
    }

    /// <summary>
    /// Throws for an empty path or a negative count; any other mismatch comes back in the result
    /// instead of an exception.
    /// </summary>
    public static ProbeRegressionCheckResult CheckExpectedTips(string prbFilePath, int expectedTipCount, IEnumerable<int>? expectedTipIndices = null, int calibDeltaDaysInSeconds = -1, int calibDeltaHoursInSeconds = -1)
    {
        if (string.IsNullOrWhiteSpace(prbFilePath))
        {
            throw new ArgumentException("PRB file path must not be null or empty.", nameof(prbFilePath));
        }

        if (expectedTipCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedTipCount), "Expected tip count must be >= 0.");
        }

        var probe = ProbeParser.ProbeParser.ParseFile(prbFilePath, calibDeltaDaysInSeconds, calibDeltaHoursInSeconds);
        // Tips without an index are dropped here but still counted in TipPositions.Count. For
        // example, indices 3, 1, 1 and null give a count of 4 and actual indices [1,3].
        var actualIndices = probe.TipPositions
            .Where(tip => tip.TipIndex.HasValue)
            .Select(tip => tip.TipIndex!.Value)
            .Distinct()
            .OrderBy(index => index)
            .ToList();

        // Normalising the expected list the same way means that order and repeats do not matter:
        // an expected list of 3, 1, 3 becomes [1,3] and matches the example above.
        var normalizedExpectedIndices = expectedTipIndices?
            .Distinct()
            .OrderBy(index => index)
            .ToList() ?? [];

        var countMatches = probe.TipPositions.Count == expectedTipCount;
        // An empty or null expected list skips the index comparison, so only the count is checked.
        var indicesMatch = normalizedExpectedIndices.Count == 0
            || actualIndices.SequenceEqual(normalizedExpectedIndices);

        // The failure text uses the invariant culture and lists both counts and both index lists,
        // so one line explains the mismatch.
        var message = countMatches && indicesMatch
            ? "OK"
            : FormattableString.Invariant($"ExpectedCount={expectedTipCount} ActualCount={probe.TipPositions.Count} ExpectedIndices=[{string.Join(",", normalizedExpectedIndices)}] ActualIndices=[{string.Join(",", actualIndices)}]");

        return new ProbeRegressionCheckResult
        {
            ProbeFilePath = prbFilePath,
            ExpectedTipCount = expectedTipCount,
            ActualTipCount = probe.TipPositions.Count,
            ExpectedTipIndices = normalizedExpectedIndices,
            ActualTipIndices = actualIndices,
            IsSuccess = countMatches && indicesMatch,
            Message = message
        };
    }

    /// <summary>
    /// Throws InvalidOperationException carrying the check's message, which makes a mismatch fail a
    /// test.
    /// </summary>
    public static void AssertExpectedTips(string prbFilePath, int expectedTipCount, IEnumerable<int>? expectedTipIndices = null, int calibDeltaDaysInSeconds = -1, int calibDeltaHoursInSeconds = -1)
    {
        var result = CheckExpectedTips(prbFilePath, expectedTipCount, expectedTipIndices, calibDeltaDaysInSeconds, calibDeltaHoursInSeconds);
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(result.Message);
        }
    }

    /// <summary>
    /// Sections always appear in a fixed order: header, parsed tips, TIP-prefixed tokens,
    /// calibration slots, binary angle candidates, every token, then distinct UTF-16 strings.
    /// </summary>
    private static string BuildDumpText(string prbFilePath, byte[] bytes, List<DebugTokenString> tokenStrings, List<string> unicodeStrings, PrbProbeInfo probe)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"Debug Dump for: {prbFilePath}");
        builder.AppendLine($"File size: {bytes.Length} bytes");
        builder.AppendLine($"ProbeName: {probe.ProbeName}");
        builder.AppendLine($"IsValid: {probe.IsValid}");
        builder.AppendLine($"IsWristProbe: {probe.IsWristProbe}");
        builder.AppendLine($"TipCount: {probe.TipPositions.Count}");
        builder.AppendLine();

        builder.AppendLine("--- Parsed TipPositions ---");
        // The four sort keys give a stable order, so reports from different runs can be compared
        // line by line.
        foreach (var tip in probe.TipPositions.OrderBy(t => t.SortIndex).ThenBy(t => t.SortA).ThenBy(t => t.SortB).ThenBy(t => t.SortC))
        {
            var angleText = BuildAngleText(tip);
            builder.AppendLine(FormattableString.Invariant($"Name={tip.Name} TipIndex={tip.TipIndex} ConnectionIndex={tip.ConnectionIndex} Stylus='{tip.StylusName}' {angleText} Diameter={tip.Diameter} OffsetX={tip.Offset.X} OffsetY={tip.Offset.Y} OffsetZ={tip.Offset.Z} Date='{tip.DateText}' Time='{tip.TimeText}' Formatted='{tip.FormattedDateTime}' Status={tip.CalibrationStatus} Nickname='{tip.Nickname}'"));
        }

        builder.AppendLine();
        builder.AppendLine("--- Stylus Tokens ---");
        // Each token that starts with "TIP" is probed at fixed byte distances before its offset.
        // Each probe returns null when nothing plausible is found.
        foreach (var token in tokenStrings.Where(t => t.Value.StartsWith("TIP", StringComparison.OrdinalIgnoreCase)).OrderBy(t => t.Offset))
        {
            // A token counts as followed by geometry when a begin-tip token starts within the next
            // 64 bytes.
            var followedByGeometry = tokenStrings.Any(next => next.Offset > token.Offset && next.Offset <= token.Offset + 64 && IsBeginTipToken(next.Value));
            var tipIndex = TryReadTipIndex(bytes, token.Offset);
            var connectionIndex = TryReadConnectionIndex(bytes, token.Offset);
            var diameter = TryReadDiameterBeforeTip(bytes, token.Offset);
            builder.AppendLine(FormattableString.Invariant($"Offset={token.Offset} Value='{token.Value}' TipIndex={tipIndex} ConnectionIndex={connectionIndex} Diameter={diameter} FollowedByGeometry={followedByGeometry}"));
        }

        builder.AppendLine();
        builder.AppendLine("--- Calibration Slots ---");
        // A calibration slot is either a token in MM/dd/yy form or the literal "Unknown", taken in
        // file order.
        var calibrationTokens = tokenStrings
            .Where(token => IsDateToken(token.Value) || string.Equals(token.Value, "Unknown", StringComparison.OrdinalIgnoreCase))
            .OrderBy(token => token.Offset)
            .ToList();
        for (var index = 0; index < calibrationTokens.Count; index++)
        {
            var token = calibrationTokens[index];
            var kind = IsDateToken(token.Value) ? "DATE" : "UNKNOWN";
            // A time is looked for only after date tokens, because an "Unknown" slot has no time
            // beside it.
            var timeToken = IsDateToken(token.Value) ? FindAdjacentTimeToken(tokenStrings, token.Offset) : null;
            var calibrationTipIndex = TryReadCalibrationTipIndex(bytes, token.Offset);
            var wrist = TryReadWristAngles(bytes, token.Offset);
            // Slot numbers are one-based positions in the offset-sorted slot list, not values read
            // from the file.
            builder.AppendLine(FormattableString.Invariant($"Slot={index + 1} Offset={token.Offset} Kind={kind} Value='{token.Value}' Time='{timeToken}' CalibrationTipIndex={calibrationTipIndex} WristA={wrist.A} WristB={wrist.B} WristC={wrist.C}"));
        }

        builder.AppendLine();
        builder.AppendLine("--- Raw ABC Angle Candidates (binary scan) ---");
        foreach (var candidate in ExtractRawAbcCandidates(bytes))
        {
            builder.AppendLine(FormattableString.Invariant($"Offset={candidate.Offset} A={candidate.A} B={candidate.B} C={candidate.C}"));
        }

        builder.AppendLine();
        builder.AppendLine("--- TokenStrings ---");
        foreach (var token in tokenStrings.OrderBy(t => t.Offset))
        {
            builder.AppendLine($"Offset={token.Offset} Value='{token.Value}'");
        }

        builder.AppendLine("--- Unicode Strings (summary) ---");
        foreach (var text in unicodeStrings)
        {
            builder.AppendLine(text);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Accepts "begintip" anywhere in the first three characters, ignoring case. For example,
    /// "x_BeginTip1" matches at position 2, but a value with three leading characters does not.
    /// </summary>
    private static bool IsBeginTipToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var position = value.IndexOf("begintip", StringComparison.OrdinalIgnoreCase);
        return position >= 0 && position <= 2;
    }

    /// <summary>
    /// Builds only the angle fields the tip has, so a tip with no angles adds nothing to its report
    /// line.
    /// </summary>
    private static string BuildAngleText(PrbTipPosition tip)
    {
        var hasA = tip.AngleA.HasValue;
        var hasB = tip.AngleB.HasValue;
        var hasC = tip.AngleC.HasValue;
        if (hasA && hasB && hasC)
        {
            return FormattableString.Invariant($"A={tip.AngleA} B={tip.AngleB} C={tip.AngleC}");
        }

        if (hasA && hasB)
        {
            return FormattableString.Invariant($"A={tip.AngleA} B={tip.AngleB}");
        }

        if (hasA && hasC)
        {
            return FormattableString.Invariant($"A={tip.AngleA} C={tip.AngleC}");
        }

        if (hasB && hasC)
        {
            return FormattableString.Invariant($"B={tip.AngleB} C={tip.AngleC}");
        }

        if (hasA)
        {
            return FormattableString.Invariant($"A={tip.AngleA}");
        }

        if (hasB)
        {
            return FormattableString.Invariant($"B={tip.AngleB}");
        }

        if (hasC)
        {
            return FormattableString.Invariant($"C={tip.AngleC}");
        }

        return string.Empty;
    }

    /// <summary>
    /// Every byte offset that leaves at least four bytes is tried, so tokens are found at any
    /// alignment. A file shorter than four bytes yields an empty list.
    /// </summary>
    private static List<DebugTokenString> ExtractTokenStrings(byte[] bytes)
    {
        var tokens = new List<DebugTokenString>();
        for (var offset = 0; offset <= bytes.Length - 4; offset++)
        {
            if (ProbeParser.ProbeParser.TryReadTokenString(bytes, offset, out var tokenString))
            {
                tokens.Add(new DebugTokenString { Offset = offset, Value = tokenString });
            }
        }

        return tokens;
    }

    /// <summary>
    /// The whole file is decoded as UTF-16 little-endian, so only text that starts on an even byte
    /// offset comes out readable. Runs of at least four printable ASCII characters are kept, each
    /// one once regardless of case.
    /// </summary>
    private static List<string> ExtractUnicodeStrings(byte[] bytes)
    {
        var unicodeText = Encoding.Unicode.GetString(bytes);
        return Regex.Matches(unicodeText, @"[ -~]{4,}")
            .Cast<Match>()
            .Select(match => match.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The match must be exact, with two digits in each field, so a one-digit month fails.
    /// </summary>
    private static bool IsDateToken(string value)
    {
        return DateTime.TryParseExact(value, "MM/dd/yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }

    private static bool IsTimeToken(string value)
    {
        return DateTime.TryParseExact(value, "HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }

    /// <summary>
    /// Returns the first HH:mm:ss token within 32 bytes after the date, or null when there is none.
    /// </summary>
    private static string? FindAdjacentTimeToken(List<DebugTokenString> tokenStrings, int dateOffset)
    {
        return tokenStrings
            .Where(token => token.Offset > dateOffset && token.Offset <= dateOffset + 32 && IsTimeToken(token.Value))
            .Select(token => token.Value)
            .FirstOrDefault();
    }

    /// <summary>
    /// Reads up to three doubles starting 340 bytes before the calibration token. A and B must both
    /// pass or all three are null. C is read only when 24 bytes fit, and an implausible C becomes
    /// null while A and B are kept.
    /// </summary>
    private static (double? A, double? B, double? C) TryReadWristAngles(byte[] bytes, int calibrationTokenOffset)
    {
        var abcOffset = calibrationTokenOffset - 340;
        if (abcOffset < 0 || abcOffset + 16 > bytes.Length)
        {
            return (null, null, null);
        }

        var a = BitConverter.ToDouble(bytes, abcOffset);
        var b = BitConverter.ToDouble(bytes, abcOffset + 8);
        if (!IsPlausibleAngle(a, -105, 105) || !IsPlausibleAngle(b, -180, 180))
        {
            return (null, null, null);
        }

        double? c = null;
        if (abcOffset + 24 <= bytes.Length)
        {
            var rawC = BitConverter.ToDouble(bytes, abcOffset + 16);
            if (IsPlausibleAngle(rawC, -180, 180))
            {
                c = rawC;
            }
        }

        return (a, b, c);
    }

    /// <summary>
    /// A value must be finite, within the range give or take 0.01, and within 0.0001 of a multiple
    /// of 2.5. For example, 7.5 gives 3 steps and passes, while 7.4 gives 2.96 steps and fails.
    /// </summary>
    private static bool IsPlausibleAngle(double value, double minimum, double maximum)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return false;
        }

        if (value < minimum - 0.01 || value > maximum + 0.01)
        {
            return false;
        }

        var steps = value / 2.5;
        return Math.Abs(steps - Math.Round(steps)) < 0.0001;
    }

    /// <summary>
    /// Looser than IsPlausibleAngle: values below 0.0005 in magnitude count as zero, and a value is
    /// snapped to the nearest multiple of 2.5 if it lies within 0.01 of it. For example, 44.996
    /// divided by 2.5 is 17.9984, which rounds to 18, so the value becomes 45.
    /// </summary>
    private static bool TryNormalizePlausibleAngle(double rawValue, double minimum, double maximum, out double normalizedValue)
    {
        normalizedValue = 0;
        if (double.IsNaN(rawValue) || double.IsInfinity(rawValue))
        {
            return false;
        }

        var candidate = Math.Abs(rawValue) < 0.0005 ? 0 : rawValue;
        if (candidate < minimum - 0.01 || candidate > maximum + 0.01)
        {
            return false;
        }

        var snapped = Math.Round(candidate / 2.5) * 2.5;
        if (Math.Abs(candidate - snapped) > 0.01)
        {
            return false;
        }

        normalizedValue = snapped;
        return true;
    }

    /// <summary>
    /// Walks the file in 8-byte steps and treats each three consecutive doubles as an A, B, C
    /// triple. A must be within plus or minus 120, and B and C within plus or minus 180.
    /// </summary>
    private static List<(int Offset, double A, double B, double C)> ExtractRawAbcCandidates(byte[] bytes)
    {
        var candidates = new List<(int Offset, double A, double B, double C)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var offset = 0; offset <= bytes.Length - 24; offset += 8)
        {
            var rawA = BitConverter.ToDouble(bytes, offset);
            var rawB = BitConverter.ToDouble(bytes, offset + 8);
            var rawC = BitConverter.ToDouble(bytes, offset + 16);

            if (!TryNormalizePlausibleAngle(rawA, -120, 120, out var aValue)
                || !TryNormalizePlausibleAngle(rawB, -180, 180, out var bValue)
                || !TryNormalizePlausibleAngle(rawC, -180, 180, out var cValue))
            {
                continue;
            }

            // Triples are deduplicated on their snapped values, so only the first offset of each
            // distinct triple is kept.
            var key = FormattableString.Invariant($"{aValue:0.###}|{bValue:0.###}|{cValue:0.###}");
            if (!seen.Add(key))
            {
                continue;
            }

            candidates.Add((offset, aValue, bValue, cValue));
            // The cap of 250 is applied in scan order, before sorting, so the triples kept are the
            // earliest distinct ones in the file.
            if (candidates.Count >= 250)
            {
                break;
            }
        }

        // The final order groups candidates by angle value rather than by their position in the
        // file.
        return candidates.OrderBy(item => item.A).ThenBy(item => item.B).ThenBy(item => item.C).ThenBy(item => item.Offset).ToList();
    }

    private static int? TryReadTipIndex(byte[] bytes, int tokenOffset)
    {
        // The offsets are tried in this order, and the first 32-bit value between 1 and 512 is
        // returned.
        foreach (var candidateOffset in new[] { tokenOffset - 76, tokenOffset - 80, tokenOffset - 72 })
        {
            if (candidateOffset < 0 || candidateOffset + 4 > bytes.Length)
            {
                continue;
            }

            var value = BitConverter.ToInt32(bytes, candidateOffset);
            if (value >= 1 && value <= 512)
            {
                return value;
            }
        }

        return null;
    }

    private static int? TryReadConnectionIndex(byte[] bytes, int tokenOffset)
    {
        // A value from 0 to 511 is treated as zero-based and returned plus one; for example, a raw
        // 5 is reported as 6.
        foreach (var candidateOffset in new[] { tokenOffset - 236, tokenOffset - 232, tokenOffset - 240, tokenOffset - 228 })
        {
            if (candidateOffset < 0 || candidateOffset + 4 > bytes.Length)
            {
                continue;
            }

            var value = BitConverter.ToInt32(bytes, candidateOffset);
            if (value is >= 0 and <= 511)
            {
                return value + 1;
            }

            if (value is >= 1 and <= 512)
            {
                return value;
            }
        }

        return null;
    }

    private static int? TryReadCalibrationTipIndex(byte[] bytes, int calibrationTokenOffset)
    {
        // Uses the same 1 to 512 rule as TryReadTipIndex, at fixed distances before the
        // calibration token instead of the TIP token.
        foreach (var candidateOffset in new[] { calibrationTokenOffset - 352, calibrationTokenOffset - 348, calibrationTokenOffset - 356 })
        {
            if (candidateOffset < 0 || candidateOffset + 4 > bytes.Length)
            {
                continue;
            }

            var value = BitConverter.ToInt32(bytes, candidateOffset);
            if (value >= 1 && value <= 512)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the double 16 bytes before the token only when it is strictly between 0 and 1000. A
    /// NaN fails both comparisons and becomes null.
    /// </summary>
    private static double? TryReadDiameterBeforeTip(byte[] bytes, int tokenOffset)
    {
        var diameterOffset = tokenOffset - 16;
        if (diameterOffset < 0 || diameterOffset + 8 > bytes.Length)
        {
            return null;
        }

        try
        {
            var value = BitConverter.ToDouble(bytes, diameterOffset);
            return value > 0 && value < 1000 ? value : null;
        }
        catch
        {
            return null;
        }
    }
}
