namespace CsPcdParser.RoutineParser;

/// <summary>
/// ParserBase adapter for RoutineParser.
/// </summary>
public sealed class RoutineParserAdapter : ParserBase<RoutineInfo>
{
    /// <inheritdoc/>
    public override RoutineInfo ParseFile(string filePath) => RoutineParser.ParseFile(filePath);

    /// <inheritdoc/>
    public override IReadOnlyList<RoutineInfo> ParseFolder(string folderPath) => RoutineParser.ParseFolder(folderPath);

    /// <inheritdoc/>
    public override bool IsValid(RoutineInfo result) => result?.HasData ?? false;

    /// <summary>
    /// Parses multiple PRG files in a batch operation.
    /// </summary>
    /// <param name="filePaths">Collection of file paths to parse</param>
    /// <returns>List of parsed results (blank paths skipped)</returns>
    /// <exception cref="ArgumentNullException">When filePaths is null</exception>
    public override IReadOnlyList<RoutineInfo> ParseFiles(IEnumerable<string> filePaths)
    {
        ArgumentNullException.ThrowIfNull(filePaths);
        
        // Blank entries are dropped first; a missing or unreadable file still throws out of
        // ParseFile and ends the whole batch.
        return filePaths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(RoutineParser.ParseFile)
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// Asynchronously parses multiple PRG files in a batch operation.
    /// </summary>
    /// <param name="filePaths">Collection of file paths to parse</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task that returns list of parsed results (blank paths skipped)</returns>
    /// <exception cref="ArgumentNullException">When filePaths is null</exception>
    public override Task<IReadOnlyList<RoutineInfo>> ParseFilesAsync(
        IEnumerable<string> filePaths,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(filePaths);

        // The paths are copied into a list first, so the input is enumerated only once.
        var validFilePaths = filePaths.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        
        if (validFilePaths.Count == 0)
        {
            return Task.FromResult<IReadOnlyList<RoutineInfo>>(Array.Empty<RoutineInfo>());
        }

        // The token only stops tasks that have not started yet; a parse already running is not
        // interrupted.
        var tasks = validFilePaths.Select(path => 
            Task.Run(() => RoutineParser.ParseFile(path), cancellationToken)).ToArray();

        // If any parse fails, reading t.Result throws an AggregateException from the continuation;
        // results keep the input order whatever order the tasks finish in.
        return Task.WhenAll(tasks)
            .ContinueWith<IReadOnlyList<RoutineInfo>>(t => Array.AsReadOnly(t.Result),
                cancellationToken);
    }
}
