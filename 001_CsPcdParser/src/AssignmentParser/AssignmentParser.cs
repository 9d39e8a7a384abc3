/*
 * Reads a .PRG file's bytes, scans them for length-prefixed UTF-16 string records, and turns each
 * run of assignment marker, empty string, name and value into a name/value entry. ParseFile and
 * ParseFolder both go through ParseAssignments, which first calls ExtractPascalRecords and then
 * walks the record list. Without includeAllOccurrences, duplicate names are merged by
 * AddOrReplaceAssignment. Names are upper-cased, and values lose one pair of surrounding double
 * quotes.
 */
using System.Text;

namespace CsPcdParser.AssignmentParser;

public static class AssignmentParser
{
    /// <summary>
    /// The marker is a little-endian 16-bit value read CommandEnumIdByteOffset bytes before a
    /// record's first header byte; e.g. bytes C3 00 six bytes before the header give 0xC3.
    /// </summary>
    private const int AssignmentCommandEnumId = 0xC3;
    private const int CommandEnumIdByteOffset = 6;

    public static AssignmentInfo ParseFile(string path, bool includeAllOccurrences = false)
    {
        byte[] bytes = File.ReadAllBytes(path);
        List<AssignmentEntry> assignments = ParseAssignments(bytes, includeAllOccurrences);

        return new AssignmentInfo
        {
            FileName = Path.GetFileName(path),
            FilePath = path,
            Assignments = assignments
        };
    }

    public static List<AssignmentInfo> ParseFolder(string folderPath, bool includeAllOccurrences = false)
    {
        // Sorting with an ordinal ignore-case comparer returns results in a fixed file-name order,
        // whatever order the files are enumerated in.
        return Directory.EnumerateFiles(folderPath, "*.PRG")
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Select(path => ParseFile(path, includeAllOccurrences))
            .ToList();
    }

    private static List<AssignmentEntry> ParseAssignments(byte[] bytes, bool includeAllOccurrences)
    {
        List<PascalRecord> records = ExtractPascalRecords(bytes);
        List<AssignmentEntry> assignments = new();

        for (int i = 0; i < records.Count; i++)
        {
            if (!records[i].IsAssignmentMarker)
                continue;

            // Pattern in PRG Pascal records:
            // [C3 command record]
            // [empty string]
            // [variable name]
            // [assigned value]
            if (i + 3 >= records.Count || records[i + 1].Value.Length != 0)
                continue;

            string name = records[i + 2].Value;
            // The name must pass IsAssignmentName, so a value or command token sitting in the name
            // slot drops the whole match.
            if (string.IsNullOrWhiteSpace(name) || !IsAssignmentName(name))
                continue;

            string value = NormalizeAssignmentValue(records[i + 3].Value);

            // With includeAllOccurrences, every match is kept in stream order, duplicates
            // included.
            if (includeAllOccurrences)
            {
                assignments.Add(new AssignmentEntry(name.ToUpperInvariant(), value));
            }
            else
            {
                AddOrReplaceAssignment(assignments, name, value);
            }
        }

        return assignments;
    }

    private static void AddOrReplaceAssignment(List<AssignmentEntry> assignments, string name, string value)
    {
        var normalizedName = name.ToUpperInvariant();
        // Searches from the end; names are upper-cased on insert, so ordinal comparison still
        // matches names that differed only by case.
        int existingIndex = assignments.FindLastIndex(entry => entry.Name.Equals(normalizedName, StringComparison.Ordinal));

        if (existingIndex < 0)
        {
            assignments.Add(new AssignmentEntry(normalizedName, value));
            return;
        }

        // Prefer the newest non-empty value over an earlier empty occurrence.
        if (ShouldReplaceAssignment(assignments[existingIndex].Value, value))
        {
            // The entry is replaced in place, so it keeps the list position of its first
            // occurrence.
            assignments[existingIndex] = new AssignmentEntry(normalizedName, value);
        }
    }

    private static bool ShouldReplaceAssignment(string existingValue, string newValue)
    {
        var hasExisting = !string.IsNullOrEmpty(existingValue);
        var hasNew = !string.IsNullOrEmpty(newValue);

        // Only an empty existing value is replaced, and only by a non-empty one; e.g. existing ""
        // and new "5" replaces, but existing "3" and new "5" keeps "3".
        if (hasExisting || !hasNew)
            return false;

        return true;
    }

    private static bool IsAssignmentName(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return false;

        // Names must be 2 to 64 characters long: "X" is rejected, "X1" passes.
        if (token.Length < 2 || token.Length > 64)
            return false;

        // Ignore known command/data tokens in the record stream.
        if (token.Equals("ASSIGN", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("ASSIGNMENT", StringComparison.OrdinalIgnoreCase))
            return false;

        char first = token[0];
        // Lowercase letters fail here and in the loop below, so "x1" is rejected.
        if (!IsLatinUpper(first) && first != '_')
            return false;

        for (int i = 1; i < token.Length; i++)
        {
            char ch = token[i];
            if (!IsLatinUpper(ch) && !char.IsDigit(ch) && ch != '_')
                return false;
        }

        return true;
    }

    /// <summary>
    /// Accepts only A to Z plus the four listed uppercase letters; every other letter fails.
    /// </summary>
    private static bool IsLatinUpper(char ch) => ch is >= 'A' and <= 'Z' or 'Ä' or 'Ö' or 'Ü' or 'ẞ';

    private static string NormalizeAssignmentValue(string rawValue)
    {
        if (string.IsNullOrEmpty(rawValue))
            return string.Empty;

        // Values are typically Pascal records with quotes: "10.000"
        if (rawValue.Length >= 2 && rawValue[0] == '"' && rawValue[^1] == '"')
            return rawValue.Substring(1, rawValue.Length - 2);

        return rawValue;
    }

    private static List<PascalRecord> ExtractPascalRecords(byte[] bytes)
    {
        List<PascalRecord> records = new();
        int length = bytes.Length;

        // Every byte offset is tried, so headers at odd positions are found too; the loop stops
        // four bytes before the end because the header is four bytes long.
        for (int position = 0; position <= length - 4; position++)
        {
            if (bytes[position] != 0xFF || bytes[position + 1] != 0xFE || bytes[position + 2] != 0xFF)
                continue;

            int charCount = bytes[position + 3];
            // The fourth header byte counts UTF-16 code units of two bytes each; e.g. a count of 3
            // gives 4 + 6 = 10 bytes, with the text decoded from position + 4.
            int totalBytes = 4 + 2 * charCount;

            // A record whose text would run past the end of the array is skipped, not truncated.
            if (position + totalBytes > length)
                continue;

            string value = charCount == 0
                ? string.Empty
                : Encoding.Unicode.GetString(bytes, position + 4, 2 * charCount);

            bool isAssignmentMarker = false;
            // A record that starts within the first six bytes has no room for the marker before
            // it, so it is never marked.
            if (position >= CommandEnumIdByteOffset)
            {
                int enumIdCandidate = bytes[position - CommandEnumIdByteOffset] | (bytes[position - CommandEnumIdByteOffset + 1] << 8);
                isAssignmentMarker = enumIdCandidate == AssignmentCommandEnumId;
            }

            records.Add(new PascalRecord(position, value, isAssignmentMarker));
        }

        return records;
    }
}

/// <summary>
/// Position is the byte offset of the record header; ParseAssignments reads only Value and
/// IsAssignmentMarker.
/// </summary>
internal sealed record PascalRecord(int Position, string Value, bool IsAssignmentMarker);
