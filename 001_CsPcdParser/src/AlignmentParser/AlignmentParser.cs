/*
 * Reads .ALN binary files into AlnAlignmentInfo records. ParseFolder sorts the matching files
 * case-insensitively and calls ParseFile on each. ParseFile reads all the bytes and passes them to
 * Parse. Parse checks a three-byte marker at offset 12, reads a length-prefixed UTF-16 name, skips
 * eight bytes, and reads the rest as doubles. Any header failure yields a record with an empty
 * name and no values, which HasData and the adapter treat as invalid.
 */
using System.Text;

namespace CsPcdParser.AlignmentParser;

public sealed class AlignmentParser
{
    private const byte MarkerByte0 = 0xFF;
    private const byte MarkerByte1 = 0xFE;
    private const byte MarkerByte2 = 0xFF;

    private const int HeaderPrefixLength = 12;
    private const int ZeroPaddingLength = 8;

    private AlignmentParser()
    {
    }

    public static List<AlnAlignmentInfo> ParseFolder(string folderPath)
    {
        return Directory
            .EnumerateFiles(folderPath, "*.ALN")
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Select(ParseFile)
            .ToList();
    }

    public static AlnAlignmentInfo ParseFile(string filePath)
    {
        return Parse(File.ReadAllBytes(filePath), filePath);
    }

    private static AlnAlignmentInfo Parse(byte[] bytes, string filePath)
    {
        var fileName = Path.GetFileName(filePath);
        // The header needs 12 prefix bytes, 3 marker bytes and 1 length byte, so 16 bytes at
        // least; shorter input returns an empty record instead of throwing.
        if (bytes.Length < HeaderPrefixLength + 3 + 1)
        {
            return CreateEmpty(fileName, filePath);
        }

        var nameHeaderOffset = HeaderPrefixLength;
        if (bytes[nameHeaderOffset] != MarkerByte0 ||
            bytes[nameHeaderOffset + 1] != MarkerByte1 ||
            bytes[nameHeaderOffset + 2] != MarkerByte2)
        {
            return CreateEmpty(fileName, filePath);
        }

        // The length byte counts UTF-16 characters, so the byte count is doubled: a length of 5
        // covers 10 bytes at offsets 16 to 25. A byte is never negative, so the check only rejects
        // zero.
        var nameLength = bytes[nameHeaderOffset + 3];
        var nameOffset = nameHeaderOffset + 4;
        var nameByteCount = nameLength * 2;
        if (nameLength <= 0 || nameOffset + nameByteCount > bytes.Length)
        {
            return CreateEmpty(fileName, filePath);
        }

        var name = Encoding.Unicode.GetString(bytes, nameOffset, nameByteCount);
        // Values start after the name plus eight skipped bytes: with a name length of 5, that is
        // 16 + 10 + 8 = 34.
        var valuesOffset = nameOffset + nameByteCount + ZeroPaddingLength;
        var rawValues = new List<double>();
        // Only whole 8-byte doubles are read, and a trailing remainder of fewer than 8 bytes is
        // ignored. If the values offset is at or past the end, the list stays empty. BitConverter
        // uses the machine's byte order.
        for (var offset = valuesOffset; offset + sizeof(double) <= bytes.Length; offset += sizeof(double))
        {
            rawValues.Add(BitConverter.ToDouble(bytes, offset));
        }

        return new AlnAlignmentInfo
        {
            FileName = fileName,
            FilePath = filePath,
            Name = name,
            RawValues = rawValues
        };
    }

    private static AlnAlignmentInfo CreateEmpty(string fileName, string filePath)
    {
        return new AlnAlignmentInfo
        {
            FileName = fileName,
            FilePath = filePath,
            Name = string.Empty,
            RawValues = []
        };
    }
}

public sealed class AlnAlignmentInfo
{
    public string FileName { get; init; } = string.Empty;
    public string FilePath { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public IReadOnlyList<double> RawValues { get; init; } = [];

    /// <summary>
    /// Validity depends only on Name, so a whitespace-only name counts as no data even when values
    /// were read.
    /// </summary>
    public bool HasData => !string.IsNullOrWhiteSpace(Name);
    public override string ToString() => $"{Name} (RawValues.Count={RawValues.Count})";
}

/// <summary>
/// ParserBase adapter for AlignmentParser.
/// </summary>
public sealed class AlignmentParserAdapter : ParserBase<AlnAlignmentInfo>
{
    public override AlnAlignmentInfo ParseFile(string filePath) =>
        AlignmentParser.ParseFile(filePath);

    public override IReadOnlyList<AlnAlignmentInfo> ParseFolder(string folderPath) =>
        AlignmentParser.ParseFolder(folderPath);

    /// <summary>
    /// A null result counts as invalid.
    /// </summary>
    public override bool IsValid(AlnAlignmentInfo result) => result?.HasData ?? false;
}
