/*
 * Defines the per-file assignment result and an adapter that forwards file and folder parsing to
 * AssignmentParser. The adapter passes the includeAllOccurrences flag, fixed at construction, to
 * every call. A result counts as valid only when it is non-null and holds at least one assignment.
 */
namespace CsPcdParser.AssignmentParser;

public sealed record AssignmentEntry(string Name, string Value);

public sealed class AssignmentInfo
{
    public string FileName { get; init; } = string.Empty;
    public string FilePath { get; init; } = string.Empty;
    public IReadOnlyList<AssignmentEntry> Assignments { get; init; } = [];

    public int AssignmentCount => Assignments.Count;
    public bool HasData => AssignmentCount > 0;

    public override string ToString() => $"{FileName} ({AssignmentCount} assignments)";
}

/// <summary>
/// ParserBase adapter for AssignmentParser.
/// </summary>
public sealed class AssignmentParserAdapter : ParserBase<AssignmentInfo>
{
    /// <summary>
    /// Set once in the constructor, with false as the default, and reused unchanged for every parse
    /// call.
    /// </summary>
    private readonly bool _includeAllOccurrences;

    public AssignmentParserAdapter(bool includeAllOccurrences = false)
    {
        _includeAllOccurrences = includeAllOccurrences;
    }

    public override AssignmentInfo ParseFile(string filePath) =>
        AssignmentParser.ParseFile(filePath, _includeAllOccurrences);

    public override IReadOnlyList<AssignmentInfo> ParseFolder(string folderPath) =>
        AssignmentParser.ParseFolder(folderPath, _includeAllOccurrences);

    public override bool IsValid(AssignmentInfo result) => result?.HasData ?? false;
}
