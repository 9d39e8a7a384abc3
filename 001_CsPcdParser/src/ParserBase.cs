/*
 * Defines the contract for parsers that produce one result per file. Subclasses supply synchronous
 * file parsing, folder parsing and a validity test. The base class builds async wrappers,
 * multi-file parsing and filtering on top of these.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CsPcdParser;

public abstract class ParserBase<TResult>
	where TResult : class
{
	public abstract TResult ParseFile(string filePath);

	public abstract IReadOnlyList<TResult> ParseFolder(string folderPath);

	public abstract bool IsValid(TResult result);

	public virtual Task<TResult> ParseFileAsync(
		string filePath,
		CancellationToken cancellationToken = default)
	{
		// The token only stops the work from starting if it is already cancelled, because
		// ParseFile itself never receives it.
		return Task.Run(() => ParseFile(filePath), cancellationToken);
	}

	public virtual Task<IReadOnlyList<TResult>> ParseFolderAsync(
		string folderPath,
		CancellationToken cancellationToken = default)
	{
		return Task.Run(() => ParseFolder(folderPath), cancellationToken);
	}

	public virtual IReadOnlyList<TResult> ParseFiles(IEnumerable<string> filePaths)
	{
		ArgumentNullException.ThrowIfNull(filePaths);

		// Blank paths are skipped and the rest are parsed in order. An exception from ParseFile
		// aborts the whole list.
		return filePaths
			.Where(path => !string.IsNullOrWhiteSpace(path))
			.Select(ParseFile)
			.ToList()
			.AsReadOnly();
	}

	public virtual Task<IReadOnlyList<TResult>> ParseFilesAsync(
		IEnumerable<string> filePaths,
		CancellationToken cancellationToken = default)
	{
		return Task.Run(() => ParseFiles(filePaths), cancellationToken);
	}

	/// <summary>
	/// The filter is lazy, so IsValid runs per item during enumeration, and results is walked again
	/// each time the output is enumerated.
	/// </summary>
	public virtual IEnumerable<TResult> FilterValid(IEnumerable<TResult> results)
	{
		foreach (var result in results)
		{
			if (IsValid(result))
			{
				yield return result;
			}
		}
	}
}
