/*
 * Reads a PRB probe file as raw bytes, finds its length-prefixed UTF-16 token strings and any
 * printable UTF-16 runs, and also parses the same file with ProbeParser.ParseFile. It then writes
 * one text report that sets the parsed tip positions beside values read from bytes at fixed
 * distances before particular tokens. DumpProbeFolder calls DumpProbeFile for each PRB file in a
 * folder. CheckExpectedTips parses a file and compares its tip count and tip indices with expected
 * values, and AssertExpectedTips throws when that check fails. The byte helpers keep no state:
 * each takes the byte array and an offset, and a helper that reads an optional value returns null
 * when the bytes fall outside the array or fail a plausibility test.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CsPcdParser.ProbeParser;

namespace CsPcdParser.Test;

public static class ProbeDebugDumper
{
    /// <summary>
    /// Returns the path it wrote. With no output path, the report goes beside the input with a
    /// "_debug.txt" suffix, so "C:\p\A.PRB" becomes "C:\p\A_debug.txt". If Path.GetDirectoryName
    /// returns null, as it does for a root path, the empty fallback leaves a bare file name, which
    /// resolves against the current directory. The two calibration arguments are passed to the
    /// parser unchanged.
    /// </summary>
    public static string DumpProbeFile(string prbFilePath, string outputFilePath = null,
        int calibDeltaDaysInSeconds = -1, int calibDeltaHoursInSeconds = -1)
    {
        if (string.IsNullOrWhiteSpace(prbFilePath))
        {
            throw new ArgumentException("PRB file path must not be null or empty.", "prbFilePath");
        }

        byte[] bytes = File.ReadAllBytes(prbFilePath);
        List<DebugTokenString> tokenStrings = ExtractTokenStrings(bytes);
        List<string> unicodeStrings = ExtractUnicodeStrings(bytes);
        // The parser opens the file by its path on its own, so the file is read twice: once here
        // through the parser and once into the byte array scanned above.
        PrbProbeInfo probe = ProbeParser.ProbeParser.ParseFile(prbFilePath, calibDeltaDaysInSeconds, calibDeltaHoursInSeconds);
        string text = BuildDumpText(prbFilePath, bytes, tokenStrings, unicodeStrings, probe);
        string outputPath = outputFilePath ?? Path.Combine(
            Path.GetDirectoryName(prbFilePath) ?? string.Empty,
            Path.GetFileNameWithoutExtension(prbFilePath) + "_debug.txt");
        File.WriteAllText(outputPath, text, Encoding.UTF8);
        return outputPath;
    }

    /// <summary>
    /// Files are sorted case-insensitively so reports come out in a stable order. The returned list
    /// holds the written paths in that order. An exception from any one file ends the loop, and
    /// reports already written stay on disk.
    /// </summary>
    public static IReadOnlyList<string> DumpProbeFolder(string folderPath, string outputFolderPath = null,
        int calibDeltaDaysInSeconds = -1, int calibDeltaHoursInSeconds = -1)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            throw new ArgumentException("Folder path must not be null or empty.", "folderPath");
        }

        if (!Directory.Exists(folderPath))
        {
            throw new DirectoryNotFoundException("Folder not found: " + folderPath);
        }

        if (!string.IsNullOrWhiteSpace(outputFolderPath))
        {
            // When no output folder is given, each report is written beside its source file,
            // because DumpProbeFile picks that default.
            Directory.CreateDirectory(outputFolderPath);
        }

        List<string> result = new List<string>();
        foreach (string prbFilePath in Directory.EnumerateFiles(folderPath, "*.PRB").OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            string outputFilePath = null;
            if (!string.IsNullOrWhiteSpace(outputFolderPath))
            {
                outputFilePath = Path.Combine(outputFolderPath, Path.GetFileNameWithoutExtension(prbFilePath) + "_debug.txt");
            }

            result.Add(DumpProbeFile(prbFilePath, outputFilePath, calibDeltaDaysInSeconds, calibDeltaHoursInSeconds));
        }

        return result;
    }

    /// <summary>
    /// The count check covers every parsed tip, including tips that have no TipIndex, while the
    /// index check uses only the distinct indices that are present. For example, tips with indices
    /// 1, 2 and null, checked against count 3 and indices {2,1,1}, compare [1,2] with [1,2] and
    /// succeed.
    /// </summary>
    public static ProbeRegressionCheckResult CheckExpectedTips(string prbFilePath, int expectedTipCount,
        IEnumerable<int> expectedTipIndices = null,
        int calibDeltaDaysInSeconds = -1, int calibDeltaHoursInSeconds = -1)
    {
        if (string.IsNullOrWhiteSpace(prbFilePath))
        {
            throw new ArgumentException("PRB file path must not be null or empty.", "prbFilePath");
        }

        if (expectedTipCount < 0)
        {
            throw new ArgumentOutOfRangeException("expectedTipCount", "Expected tip count must be >= 0.");
        }

        PrbProbeInfo probe = ProbeParser.ProbeParser.ParseFile(prbFilePath, calibDeltaDaysInSeconds, calibDeltaHoursInSeconds);
        List<int> actualTipIndices = probe.TipPositions
            .Where(tip => tip.TipIndex.HasValue)
            .Select(tip => tip.TipIndex!.Value)
            .Distinct()
            .OrderBy(index => index)
            .ToList();
        // A null or empty expected list becomes an empty list, and the index comparison below then
        // always passes, so only the count is checked.
        List<int> expectedIndices = (expectedTipIndices == null
            ? null
            : expectedTipIndices.Distinct().OrderBy(index => index).ToList()) ?? new List<int>();

        // Two tips that share an index count twice here but appear once in actualTipIndices.
        bool countMatches = probe.TipPositions.Count == expectedTipCount;
        bool indicesMatch = expectedIndices.Count == 0 || actualTipIndices.SequenceEqual(expectedIndices);
        string message = countMatches && indicesMatch
            ? "OK"
            : string.Format(
                CultureInfo.InvariantCulture,
                "ExpectedCount={0} ActualCount={1} ExpectedIndices=[{2}] ActualIndices=[{3}]",
                expectedTipCount,
                probe.TipPositions.Count,
                string.Join(",", expectedIndices),
                string.Join(",", actualTipIndices));

        return new ProbeRegressionCheckResult
        {
            ProbeFilePath = prbFilePath,
            ExpectedTipCount = expectedTipCount,
            ActualTipCount = probe.TipPositions.Count,
            ExpectedTipIndices = expectedIndices,
            ActualTipIndices = actualTipIndices,
            IsSuccess = countMatches && indicesMatch,
            Message = message
        };
    }

    /// <summary>
    /// Uses the same rules as CheckExpectedTips and puts its mismatch summary into the exception
    /// message.
    /// </summary>
    public static void AssertExpectedTips(string prbFilePath, int expectedTipCount,
        IEnumerable<int> expectedTipIndices = null,
        int calibDeltaDaysInSeconds = -1, int calibDeltaHoursInSeconds = -1)
    {
        ProbeRegressionCheckResult result = CheckExpectedTips(
            prbFilePath,
            expectedTipCount,
            expectedTipIndices,
            calibDeltaDaysInSeconds,
            calibDeltaHoursInSeconds);

        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(result.Message);
        }
    }

    /// <summary>
    /// Writes sections in a fixed order: a header, parsed tips, TIP tokens, calibration slots, raw
    /// angle triples, every token, and then the Unicode runs. All token offsets are positions of
    /// the marker's first byte.
    /// </summary>
    private static string BuildDumpText(
        string prbFilePath,
        byte[] bytes,
        List<DebugTokenString> tokenStrings,
        List<string> unicodeStrings,
        PrbProbeInfo probe)
    {
        StringBuilder builder = new StringBuilder();
        builder.AppendLine($"Debug Dump for: {prbFilePath}");
        builder.AppendLine($"File size: {bytes.Length} bytes");
        builder.AppendLine($"ProbeName: {probe.ProbeName}");
        builder.AppendLine($"IsValid: {probe.IsValid}");
        builder.AppendLine($"IsWristProbe: {probe.IsWristProbe}");
        builder.AppendLine($"TipCount: {probe.TipPositions.Count}");
        builder.AppendLine();

        builder.AppendLine("--- Parsed TipPositions ---");
        // Sorts on the parser's four sort keys in turn, so tips that tie on SortIndex are ordered
        // by SortA, then SortB, then SortC.
        foreach (PrbTipPosition tip in probe.TipPositions.OrderBy(t => t.SortIndex).ThenBy(t => t.SortA).ThenBy(t => t.SortB).ThenBy(t => t.SortC))
        {
            string scannedAngles = BuildAngleText(tip);
            builder.AppendLine(string.Format(
                CultureInfo.InvariantCulture,
                "Name={0} TipIndex={1} Stylus='{2}' {3} Diameter={4} OffsetX={5} OffsetY={6} OffsetZ={7} Date='{8}' Time='{9}' Formatted='{10}' Status={11} Nickname='{12}'",
                tip.Name,
                tip.TipIndex,
                tip.StylusName,
                scannedAngles,
                tip.Diameter,
                tip.Offset.X,
                tip.Offset.Y,
                tip.Offset.Z,
                tip.DateText,
                tip.TimeText,
                tip.FormattedDateTime,
                tip.CalibrationStatus,
                tip.Nickname));
        }

        builder.AppendLine();
        builder.AppendLine("--- Stylus Tokens ---");
        // Only tokens whose text starts with "TIP", in any case, are listed here. The bytes around
        // each one are read for an index and a diameter.
        foreach (DebugTokenString token in tokenStrings
                     .Where(t => t.Value.StartsWith("TIP", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(t => t.Offset))
        {
            // True when any other token starts after this one and no more than 64 bytes past its
            // marker, and holds "begintip" near its start.
            bool followedByGeometry = tokenStrings.Any(next => next.Offset > token.Offset
                                                               && next.Offset <= token.Offset + 64
                                                               && IsBeginTipToken(next.Value));
            int? tipIndex = TryReadTipIndex(bytes, token.Offset);
            double? diameter = TryReadDiameterBeforeTip(bytes, token.Offset);
            builder.AppendLine(string.Format(
                CultureInfo.InvariantCulture,
                "Offset={0} Value='{1}' TipIndex={2} Diameter={3} FollowedByGeometry={4}",
                token.Offset,
                token.Value,
                tipIndex,
                diameter,
                followedByGeometry));
        }

        builder.AppendLine();
        builder.AppendLine("--- Calibration Slots ---");

        // A slot is a token that parses as a MM/dd/yy date or equals "Unknown". Slots are numbered
        // from 1 in order of file offset.
        List<DebugTokenString> calibrationTokens = tokenStrings
            .Where(token => IsDateToken(token.Value) || string.Equals(token.Value, "Unknown", StringComparison.OrdinalIgnoreCase))
            .OrderBy(token => token.Offset)
            .ToList();

        for (int index = 0; index < calibrationTokens.Count; index++)
        {
            DebugTokenString current = calibrationTokens[index];
            string kind = IsDateToken(current.Value) ? "DATE" : "UNKNOWN";
            // Only date slots search for a following time token. Unknown slots print an empty
            // Time.
            string adjacentTime = IsDateToken(current.Value) ? FindAdjacentTimeToken(tokenStrings, current.Offset) : null;
            int? calibrationTipIndex = TryReadCalibrationTipIndex(bytes, current.Offset);
            // The wrist angles are read at the same fixed distance before both DATE and UNKNOWN
            // slots.
            var wristAngles = TryReadWristAngles(bytes, current.Offset);

            builder.AppendLine(string.Format(
                CultureInfo.InvariantCulture,
                "Slot={0} Offset={1} Kind={2} Value='{3}' Time='{4}' CalibrationTipIndex={5} WristA={6} WristB={7} WristC={8}",
                index + 1,
                current.Offset,
                kind,
                current.Value,
                adjacentTime,
                calibrationTipIndex,
                wristAngles.A,
                wristAngles.B,
                wristAngles.C));
        }

        builder.AppendLine();
        builder.AppendLine("--- Raw ABC Angle Candidates (binary scan) ---");
        foreach (var candidate in ExtractRawAbcCandidates(bytes))
        {
            builder.AppendLine(string.Format(
                CultureInfo.InvariantCulture,
                "Offset={0} A={1} B={2} C={3}",
                candidate.Offset,
                candidate.A,
                candidate.B,
                candidate.C));
        }

        builder.AppendLine();
        builder.AppendLine("--- TokenStrings ---");
        foreach (DebugTokenString token in tokenStrings.OrderBy(t => t.Offset))
        {
            builder.AppendLine($"Offset={token.Offset} Value='{token.Value}'");
        }

        builder.AppendLine("--- Unicode Strings (summary) ---");
        foreach (string text in unicodeStrings)
        {
            builder.AppendLine(text);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Matches when the first case-insensitive "begintip" starts at position 0, 1 or 2.
    /// "--BeginTip" matches at 2, while "xxxbegintip" at 3 does not. IndexOf reports only the first
    /// occurrence.
    /// </summary>
    private static bool IsBeginTipToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        int index = value.IndexOf("begintip", StringComparison.OrdinalIgnoreCase);
        return index >= 0 && index <= 2;
    }

    /// <summary>
    /// Lists only the angles that have values, always in A, B, C order. It returns an empty string
    /// when none are set, which leaves a double space in the tip line.
    /// </summary>
    private static string BuildAngleText(PrbTipPosition tip)
    {
        bool hasA = tip.AngleA.HasValue;
        bool hasB = tip.AngleB.HasValue;
        bool hasC = tip.AngleC.HasValue;
        if (hasA && hasB && hasC)
        {
            return string.Format(CultureInfo.InvariantCulture, "A={0} B={1} C={2}", tip.AngleA, tip.AngleB, tip.AngleC);
        }

        if (hasA && hasB)
        {
            return string.Format(CultureInfo.InvariantCulture, "A={0} B={1}", tip.AngleA, tip.AngleB);
        }

        if (hasA && hasC)
        {
            return string.Format(CultureInfo.InvariantCulture, "A={0} C={1}", tip.AngleA, tip.AngleC);
        }

        if (hasB && hasC)
        {
            return string.Format(CultureInfo.InvariantCulture, "B={0} C={1}", tip.AngleB, tip.AngleC);
        }

        if (hasA)
        {
            return string.Format(CultureInfo.InvariantCulture, "A={0}", tip.AngleA);
        }

        if (hasB)
        {
            return string.Format(CultureInfo.InvariantCulture, "B={0}", tip.AngleB);
        }

        if (hasC)
        {
            return string.Format(CultureInfo.InvariantCulture, "C={0}", tip.AngleC);
        }

        return string.Empty;
    }

    /// <summary>
    /// A token is the three bytes 0xFF 0xFE 0xFF, then one byte giving a character count (1 to
    /// 255), then that many UTF-16LE code units. The scan advances one byte at a time, so a marker
    /// is found wherever it starts. Because results are added in scan order, the list is already
    /// sorted by offset, and FindAdjacentTimeToken relies on that.
    /// </summary>
    private static List<DebugTokenString> ExtractTokenStrings(byte[] bytes)
    {
        List<DebugTokenString> result = new List<DebugTokenString>();
        for (int index = 0; index <= bytes.Length - 4; index++)
        {
            if (bytes[index] != 0xFF || bytes[index + 1] != 0xFE || bytes[index + 2] != 0xFF)
            {
                continue;
            }

            // Example: FF FE FF 03 means three characters, so six bytes are decoded starting four
            // bytes past the marker.
            int charCount = bytes[index + 3];
            int byteLength = charCount * 2;
            int valueStart = index + 4;
            // A zero count, or text that would run past the end of the array, is skipped instead
            // of being truncated.
            if (charCount <= 0 || valueStart + byteLength > bytes.Length)
            {
                continue;
            }

            // Trailing NULs are removed, and a value made entirely of NULs becomes empty and is
            // dropped below.
            string value = Encoding.Unicode.GetString(bytes, valueStart, byteLength).TrimEnd('\0');
            if (value.Length == 0)
            {
                continue;
            }

            result.Add(new DebugTokenString
            {
                Offset = index,
                Value = value
            });
        }

        return result;
    }

    /// <summary>
    /// Decodes the whole file as UTF-16LE from offset 0, so text is found only where it starts on
    /// an even byte. It returns runs of four or more characters between space and tilde, with
    /// case-insensitive duplicates removed.
    /// </summary>
    private static List<string> ExtractUnicodeStrings(byte[] bytes)
    {
        string text = Encoding.Unicode.GetString(bytes);
        return Regex.Matches(text, "[ -~]{4,}")
            .Cast<Match>()
            .Select(match => match.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The format is exact, so a one-digit month or day without a leading zero does not match.
    /// </summary>
    private static bool IsDateToken(string value)
    {
        DateTime parsedDate;
        return DateTime.TryParseExact(value, "MM/dd/yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate);
    }

    /// <summary>
    /// Accepts only 24-hour time with two digits in each field.
    /// </summary>
    private static bool IsTimeToken(string value)
    {
        DateTime parsedTime;
        return DateTime.TryParseExact(value, "HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedTime);
    }

    /// <summary>
    /// Because tokenStrings is in ascending offset order, FirstOrDefault returns the nearest time
    /// token that starts after the date marker and within 32 bytes of it, or null.
    /// </summary>
    private static string FindAdjacentTimeToken(List<DebugTokenString> tokenStrings, int dateOffset)
    {
        return tokenStrings
            .Where(token => token.Offset > dateOffset && token.Offset <= dateOffset + 32 && IsTimeToken(token.Value))
            .Select(token => token.Value)
            .FirstOrDefault();
    }

    /// <summary>
    /// The three angles are doubles in machine byte order, placed back to back starting 340 bytes
    /// before the calibration token. For a token at offset 400, A is read from bytes 60–67, B from
    /// 68–75 and C from 76–83.
    /// </summary>
    private static (double? A, double? B, double? C) TryReadWristAngles(byte[] bytes, int calibrationTokenOffset)
    {
        const int geometryStartDelta = 340;
        const int aOffsetFromGeometryStart = 0;
        const int bOffsetFromGeometryStart = 8;
        const int cOffsetFromGeometryStart = 16;

        int geometryStart = calibrationTokenOffset - geometryStartDelta;
        // This checks only that A and B fit. C has its own bounds check below, so a short file can
        // still yield A and B.
        if (geometryStart < 0 || geometryStart + 16 > bytes.Length)
        {
            return (null, null, null);
        }

        double a = BitConverter.ToDouble(bytes, geometryStart + aOffsetFromGeometryStart);
        double b = BitConverter.ToDouble(bytes, geometryStart + bOffsetFromGeometryStart);

        // A failure of A or B discards all three angles. A bad C only leaves C null. A is limited
        // to ±105 and B and C to ±180.
        if (!IsPlausibleAngle(a, -105.0, 105.0) || !IsPlausibleAngle(b, -180.0, 180.0))
        {
            return (null, null, null);
        }

        double? c = null;
        if (geometryStart + 24 <= bytes.Length)
        {
            double candidateC = BitConverter.ToDouble(bytes, geometryStart + cOffsetFromGeometryStart);
            if (IsPlausibleAngle(candidateC, -180.0, 180.0))
            {
                c = candidateC;
            }
        }

        return (a, b, c);
    }

    /// <summary>
    /// Accepts finite values within 0.01 of the range that are multiples of 2.5 to within 0.00025.
    /// For example, 7.5 gives a scaled value of 3.0 and passes, while 7.6 gives 3.04 and fails.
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

        double scaled = value / 2.5;
        return Math.Abs(scaled - Math.Round(scaled)) < 0.0001;
    }

    /// <summary>
    /// This check is looser than IsPlausibleAngle: it snaps values near zero to 0, allows up to
    /// 0.01 of error from a multiple of 2.5, and returns the snapped value. For example, 44.995
    /// divided by 2.5 is 17.998, which rounds to 18 and gives 45, with an error of 0.005, so it
    /// passes.
    /// </summary>
    private static bool TryNormalizePlausibleAngle(double rawValue, double minimum, double maximum, out double normalizedValue)
    {
        normalizedValue = 0.0;
        if (double.IsNaN(rawValue) || double.IsInfinity(rawValue))
        {
            return false;
        }

        double cleaned = Math.Abs(rawValue) < 0.0005 ? 0.0 : rawValue;
        if (cleaned < minimum - 0.01 || cleaned > maximum + 0.01)
        {
            return false;
        }

        double rounded = Math.Round(cleaned / 2.5) * 2.5;
        if (Math.Abs(cleaned - rounded) > 0.01)
        {
            return false;
        }

        normalizedValue = rounded;
        return true;
    }

    /// <summary>
    /// Reads each 8-byte-aligned window of three doubles. Consecutive windows overlap by two
    /// values. A's range here is ±120, wider than the wrist reader's ±105.
    /// </summary>
    private static List<(int Offset, double A, double B, double C)> ExtractRawAbcCandidates(byte[] bytes)
    {
        List<(int Offset, double A, double B, double C)> candidates = new();
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        for (int offset = 0; offset <= bytes.Length - 24; offset += 8)
        {
            double a = BitConverter.ToDouble(bytes, offset);
            double b = BitConverter.ToDouble(bytes, offset + 8);
            double c = BitConverter.ToDouble(bytes, offset + 16);

            if (!TryNormalizePlausibleAngle(a, -120, 120, out a) ||
                !TryNormalizePlausibleAngle(b, -180, 180, out b) ||
                !TryNormalizePlausibleAngle(c, -180, 180, out c))
            {
                continue;
            }

            // Duplicates are keyed on the snapped values, so only the first offset of each
            // distinct triple is kept.
            string key = string.Format(CultureInfo.InvariantCulture, "{0:0.###}|{1:0.###}|{2:0.###}", a, b, c);
            if (!seen.Add(key))
            {
                continue;
            }

            candidates.Add((offset, a, b, c));
            // The scan stops at 250 distinct triples, so bytes after that point are never
            // examined. The result is then sorted by A, B, C and offset.
            if (candidates.Count >= 250)
            {
                break;
            }
        }

        return candidates
            .OrderBy(item => item.A)
            .ThenBy(item => item.B)
            .ThenBy(item => item.C)
            .ThenBy(item => item.Offset)
            .ToList();
    }

    /// <summary>
    /// Tries 32-bit integers at 76, then 80, then 72 bytes before the token, and returns the first
    /// one between 1 and 512. If two offsets both hold values in range, the earlier entry in the
    /// list wins.
    /// </summary>
    private static int? TryReadTipIndex(byte[] bytes, int tokenOffset)
    {
        int[] candidateOffsets = { tokenOffset - 76, tokenOffset - 80, tokenOffset - 72 };
        foreach (int candidateOffset in candidateOffsets)
        {
            if (candidateOffset < 0 || candidateOffset + 4 > bytes.Length)
            {
                continue;
            }

            int value = BitConverter.ToInt32(bytes, candidateOffset);
            if (value >= 1 && value <= 512)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the same rule as TryReadTipIndex, but measured from a calibration token and tried at
    /// 352, 348 and then 356 bytes before it.
    /// </summary>
    private static int? TryReadCalibrationTipIndex(byte[] bytes, int calibrationTokenOffset)
    {
        int[] candidateOffsets = { calibrationTokenOffset - 352, calibrationTokenOffset - 348, calibrationTokenOffset - 356 };
        foreach (int candidateOffset in candidateOffsets)
        {
            if (candidateOffset < 0 || candidateOffset + 4 > bytes.Length)
            {
                continue;
            }

            int value = BitConverter.ToInt32(bytes, candidateOffset);
            if (value >= 1 && value <= 512)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads a double 16 bytes before the token and accepts it only if it lies strictly between 0
    /// and 1000. NaN fails both comparisons and returns null.
    /// </summary>
    private static double? TryReadDiameterBeforeTip(byte[] bytes, int tokenOffset)
    {
        int candidateOffset = tokenOffset - 16;
        if (candidateOffset < 0 || candidateOffset + 8 > bytes.Length)
        {
            return null;
        }

        try
        {
            double diameter = BitConverter.ToDouble(bytes, candidateOffset);
            return diameter > 0 && diameter < 1000 ? diameter : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Offset is the index of the first 0xFF marker byte, not of the text. All the fixed distances
    /// used for reading bytes are measured from that offset.
    /// </summary>
    private sealed class DebugTokenString
    {
        public int Offset { get; set; }
        public string Value { get; set; } = string.Empty;
    }
}

/// <summary>
/// Both index lists hold sorted, distinct values. An empty ExpectedTipIndices means the index
/// comparison was skipped, and Message is "OK" exactly when IsSuccess is true.
/// </summary>
public sealed class ProbeRegressionCheckResult
{
    public string ProbeFilePath { get; set; } = string.Empty;
    public int ExpectedTipCount { get; set; }
    public int ActualTipCount { get; set; }
    public bool IsSuccess { get; set; }
    public string Message { get; set; } = string.Empty;
    public List<int> ExpectedTipIndices { get; set; } = new();
    public List<int> ActualTipIndices { get; set; } = new();
}
