using System.Globalization;
using System.Text;

namespace CsPcdParser.ProbeParser;

/// <summary>
/// Parses probe files (*.PRB). The file is a stream of token strings (FF FE FF, a one-byte length,
/// then UTF-16LE characters) with binary fields at fixed distances before them:
/// - a TIP token followed by a begin-tip token within 64 bytes defines a tip: tip index at -76,
///   connection index at -236, offset X/Y/Z at -40/-32/-24, diameter at -16;
/// - a date (MM/dd/yy) or "Unknown" token is a calibration slot: tip index at -352, A/B/C angles
///   at -340, and an HH:mm:ss time token within 32 bytes after it.
/// Test/ProbeDebugDumper prints the same places as raw evidence.
/// </summary>
public sealed class ProbeParser
{
    private const int BeginTipSearchBytes = 64;
    private const int TimeSearchBytes = 32;

    private sealed record TokenString(int Offset, string Value);

    private sealed record TipDefinition(int? TipIndex, int? ConnectionIndex, string StylusName, double? Diameter, TipOffset Offset, string Nickname);

    private ProbeParser() { }

    /// <summary>
    /// Parses one probe file. Both calibration values are in seconds, and -1 turns a check off:
    /// calibDeltaDaysInSeconds is the longest a tip's calibration may lie before now, and
    /// calibDeltaHoursInSeconds the longest it may lie before the newest calibration in the file.
    /// </summary>
    public static PrbProbeInfo ParseFile(string path, int calibDeltaDaysInSeconds = -1, int calibDeltaHoursInSeconds = -1)
    {
        byte[] bytes = File.ReadAllBytes(path);
        List<TokenString> tokens = new();
        for (int offset = 0; offset <= bytes.Length - 4; offset++)
        {
            if (TryReadTokenString(bytes, offset, out string value))
            {
                tokens.Add(new TokenString(offset, value));
            }
        }

        List<TipDefinition> definitions = ReadTipDefinitions(bytes, tokens);
        List<PrbTipPosition> positions = ReadCalibrationSlots(bytes, tokens, definitions);

        // Tips that no calibration slot names still count, without a date.
        HashSet<int?> slotIndices = positions.Select(position => position.TipIndex).Where(index => index.HasValue).ToHashSet();
        positions.AddRange(definitions
            .Where(definition => !slotIndices.Contains(definition.TipIndex))
            .Select(definition => CreatePosition(definition.TipIndex, definition, (null, null, null), string.Empty, null)));

        ApplyCalibrationStatus(positions, calibDeltaDaysInSeconds, calibDeltaHoursInSeconds);

        return new PrbProbeInfo
        {
            FileName = Path.GetFileName(path),
            ProbeName = tokens.Count > 0 ? tokens[0].Value : string.Empty,
            TipPositions = positions,
            TipItemNames = positions.Select(tip => tip.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            SavedDateTimes = positions.Select(tip => tip.FormattedDateTime).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
        };
    }

    /// <summary>
    /// Parses all PRB files in a folder, sorted by path ignoring case.
    /// </summary>
    public static List<PrbProbeInfo> ParseFolder(string folderPath, int calibDeltaDaysInSeconds = -1, int calibDeltaHoursInSeconds = -1)
    {
        return Directory.EnumerateFiles(folderPath, "*.PRB")
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Select(path => ParseFile(path, calibDeltaDaysInSeconds, calibDeltaHoursInSeconds))
            .ToList();
    }

    /// <summary>
    /// Reads the token string whose FF FE FF marker starts at offset. A zero length, a string running
    /// past the end of the file, or one that is empty once trailing NULs are trimmed is no token.
    /// </summary>
    internal static bool TryReadTokenString(byte[] bytes, int offset, out string value)
    {
        value = string.Empty;
        if (offset < 0 || offset + 4 > bytes.Length ||
            bytes[offset] != 0xFF || bytes[offset + 1] != 0xFE || bytes[offset + 2] != 0xFF)
        {
            return false;
        }

        int charCount = bytes[offset + 3];
        if (charCount == 0 || offset + 4 + charCount * 2 > bytes.Length)
        {
            return false;
        }

        value = Encoding.Unicode.GetString(bytes, offset + 4, charCount * 2).TrimEnd('\0');
        return value.Length > 0;
    }

    private static List<TipDefinition> ReadTipDefinitions(byte[] bytes, List<TokenString> tokens)
    {
        List<TipDefinition> definitions = new();
        foreach (TokenString token in tokens.Where(t => t.Value.StartsWith("TIP", StringComparison.OrdinalIgnoreCase)))
        {
            TokenString? beginTip = tokens.FirstOrDefault(next =>
                next.Offset > token.Offset && next.Offset <= token.Offset + BeginTipSearchBytes && IsBeginTipToken(next.Value));
            if (beginTip == null)
            {
                continue;
            }

            // A token between the TIP token and its begin-tip token is the tip's nickname.
            string nickname = tokens
                .FirstOrDefault(between => between.Offset > token.Offset && between.Offset < beginTip.Offset)?.Value ?? string.Empty;
            double? diameter = TryReadDouble(bytes, token.Offset - 16);
            definitions.Add(new TipDefinition(
                TryReadIndex(bytes, token.Offset - 76, token.Offset - 80, token.Offset - 72),
                TryReadConnectionIndex(bytes, token.Offset),
                token.Value,
                diameter > 0 && diameter < 1000 ? diameter : null,
                new TipOffset
                {
                    X = TryReadDouble(bytes, token.Offset - 40),
                    Y = TryReadDouble(bytes, token.Offset - 32),
                    Z = TryReadDouble(bytes, token.Offset - 24)
                },
                nickname));
        }

        return definitions;
    }

    private static List<PrbTipPosition> ReadCalibrationSlots(byte[] bytes, List<TokenString> tokens, List<TipDefinition> definitions)
    {
        List<PrbTipPosition> positions = new();
        foreach (TokenString token in tokens)
        {
            bool isDate = IsDateOrTime(token.Value, "MM/dd/yy");
            if (!isDate && !token.Value.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only a date slot has a time beside it.
            string? timeText = isDate
                ? tokens.FirstOrDefault(next => next.Offset > token.Offset && next.Offset <= token.Offset + TimeSearchBytes &&
                                                IsDateOrTime(next.Value, "HH:mm:ss"))?.Value
                : null;
            int? tipIndex = TryReadIndex(bytes, token.Offset - 352, token.Offset - 348, token.Offset - 356);
            TipDefinition? definition = definitions.FirstOrDefault(d => tipIndex.HasValue && d.TipIndex == tipIndex);
            positions.Add(CreatePosition(tipIndex, definition, TryReadWristAngles(bytes, token.Offset - 340),
                isDate ? token.Value : string.Empty, timeText));
        }

        return positions;
    }

    private static PrbTipPosition CreatePosition(int? tipIndex, TipDefinition? definition,
        (double? A, double? B, double? C) angles, string dateText, string? timeText)
    {
        // Wrist positions are named as a routine names them, e.g. T1A-22.5B90; others TIP1.
        string name = angles.A.HasValue && angles.B.HasValue
            ? FormattableString.Invariant($"T{tipIndex}A{angles.A:0.##}B{angles.B:0.##}")
            : FormattableString.Invariant($"TIP{tipIndex}");
        return new PrbTipPosition
        {
            Name = name,
            TipIndex = tipIndex,
            ConnectionIndex = definition?.ConnectionIndex,
            StylusName = definition?.StylusName ?? string.Empty,
            Diameter = definition?.Diameter,
            Offset = new TipOffset { X = definition?.Offset.X, Y = definition?.Offset.Y, Z = definition?.Offset.Z },
            AngleA = angles.A,
            AngleB = angles.B,
            AngleC = angles.C,
            DateText = dateText,
            TimeText = timeText,
            Nickname = definition?.Nickname ?? string.Empty
        };
    }

    private static void ApplyCalibrationStatus(List<PrbTipPosition> positions, int calibDeltaDaysInSeconds, int calibDeltaHoursInSeconds)
    {
        DateTime now = DateTime.Now;
        DateTime? newest = positions.Max(tip => tip.CalibrationDateTime);
        foreach (PrbTipPosition tip in positions)
        {
            DateTime? calibrated = tip.CalibrationDateTime;
            if (calibrated == null)
            {
                tip.CalibrationStatus = CalibrationStatus.None;
                continue;
            }

            bool expiredFromNow = calibDeltaDaysInSeconds >= 0 &&
                                  (now - calibrated.Value).TotalSeconds > calibDeltaDaysInSeconds;
            bool expiredInFile = calibDeltaHoursInSeconds >= 0 &&
                                 (newest!.Value - calibrated.Value).TotalSeconds > calibDeltaHoursInSeconds;
            tip.CalibrationStatus = expiredFromNow || expiredInFile ? CalibrationStatus.Expired : CalibrationStatus.OK;
        }
    }

    private static bool IsBeginTipToken(string value)
    {
        int position = value.IndexOf("begintip", StringComparison.OrdinalIgnoreCase);
        return position >= 0 && position <= 2;
    }

    private static bool IsDateOrTime(string value, string format)
    {
        return DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }

    /// <summary>
    /// The first int32 in 1..512 at the given offsets, tried in order.
    /// </summary>
    private static int? TryReadIndex(byte[] bytes, params int[] offsets)
    {
        foreach (int offset in offsets)
        {
            if (offset >= 0 && offset + 4 <= bytes.Length && BitConverter.ToInt32(bytes, offset) is int value and >= 1 and <= 512)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// The first int32 at -236, -232, -240 or -228 from the TIP token: 0..511 is zero-based and
    /// gives value + 1, 512 gives 512.
    /// </summary>
    private static int? TryReadConnectionIndex(byte[] bytes, int tokenOffset)
    {
        foreach (int offset in new[] { tokenOffset - 236, tokenOffset - 232, tokenOffset - 240, tokenOffset - 228 })
        {
            if (offset >= 0 && offset + 4 <= bytes.Length && BitConverter.ToInt32(bytes, offset) is int value and >= 0 and <= 512)
            {
                return value == 512 ? value : value + 1;
            }
        }

        return null;
    }

    /// <summary>
    /// A finite double at offset, else null.
    /// </summary>
    private static double? TryReadDouble(byte[] bytes, int offset)
    {
        if (offset < 0 || offset + 8 > bytes.Length)
        {
            return null;
        }

        double value = BitConverter.ToDouble(bytes, offset);
        return double.IsFinite(value) ? value : null;
    }

    /// <summary>
    /// A within ±105 and B within ±180, both on the 2.5-degree grid, else no angles; C only when it
    /// passes the B rule too.
    /// </summary>
    private static (double? A, double? B, double? C) TryReadWristAngles(byte[] bytes, int offset)
    {
        double? a = TryReadDouble(bytes, offset);
        double? b = TryReadDouble(bytes, offset + 8);
        if (!IsPlausibleAngle(a, 105) || !IsPlausibleAngle(b, 180))
        {
            return (null, null, null);
        }

        double? c = TryReadDouble(bytes, offset + 16);
        return (a, b, IsPlausibleAngle(c, 180) ? c : null);
    }

    private static bool IsPlausibleAngle(double? value, double limit)
    {
        if (value is not double angle || Math.Abs(angle) > limit + 0.01)
        {
            return false;
        }

        double steps = angle / 2.5;
        return Math.Abs(steps - Math.Round(steps)) < 0.0001;
    }
}
