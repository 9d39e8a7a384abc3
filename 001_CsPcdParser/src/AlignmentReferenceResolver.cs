/*
 * Finds .ALN alignment files in a routine directory and in a second specified directory, then
 * keeps at most one path per file name according to a search-order code. GetVisibleAlignmentPaths
 * first normalises the raw order with ClassifyAlignmentSearchOrder. It then indexes both
 * directories by file name through GetAlignmentFilesByName and passes each name's two candidates
 * to ResolveAlignmentPath. Names for which no candidate survives are dropped. File names compare
 * case-insensitively throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CsPcdParser;

internal static class AlignmentReferenceResolver
{
	// Select the alignment path based on the classified search order
	public static string ResolveAlignmentPath(int classified, string candidateFromRoutine, string candidateFromAlignments)
	{
		// Candidates are checked against disk at call time, and an empty string means no allowed
		// candidate exists. Codes 1 and 12 use only the routine file, while 3 and any other value
		// use only the alignments file. Codes 13 and 123 try the alignments file and then the
		// routine file, and 23 tries the routine file first.
		return classified switch
		{
			1 or 12 =>
				File.Exists(candidateFromRoutine) ? candidateFromRoutine : string.Empty,

			3 =>
				!string.IsNullOrWhiteSpace(candidateFromAlignments) && File.Exists(candidateFromAlignments)
					? candidateFromAlignments
					: string.Empty,

			13 =>
				!string.IsNullOrWhiteSpace(candidateFromAlignments) && File.Exists(candidateFromAlignments)
					? candidateFromAlignments
					: File.Exists(candidateFromRoutine)
						? candidateFromRoutine
						: string.Empty,

			23 =>
				File.Exists(candidateFromRoutine)
					? candidateFromRoutine
					: !string.IsNullOrWhiteSpace(candidateFromAlignments) && File.Exists(candidateFromAlignments)
						? candidateFromAlignments
						: string.Empty,

			123 =>
				!string.IsNullOrWhiteSpace(candidateFromAlignments) && File.Exists(candidateFromAlignments)
					? candidateFromAlignments
					: File.Exists(candidateFromRoutine)
						? candidateFromRoutine
						: string.Empty,

			_ =>
				!string.IsNullOrWhiteSpace(candidateFromAlignments) && File.Exists(candidateFromAlignments)
					? candidateFromAlignments
					: string.Empty,
		};
	}

	// Map a raw search-order bitmask to a canonical classified value
	public static int ClassifyAlignmentSearchOrder(int v)
	{
		// Only bits 1, 2 and 4 matter for non-canonical input. For example, v = 5 has bits 1 and 4
		// set and bit 2 clear, so it maps to 12, and v = 7 maps to 123. Values such as 0 or 4
		// match no pattern and fall back to 3.
		return v switch
		{
			1 or 3 or 12 or 13 or 23 or 123 => v,
			_ =>
				((v & 1) == 1 && (v & 4) == 0 && (v & 2) == 0) ? 1 :
				((v & 1) == 0 && (v & 4) == 0 && (v & 2) == 2) ? 3 :
				((v & 1) == 1 && (v & 4) == 4 && (v & 2) == 0) ? 12 :
				((v & 1) == 1 && (v & 4) == 0 && (v & 2) == 2) ? 13 :
				((v & 1) == 0 && (v & 4) == 4 && (v & 2) == 2) ? 23 :
				((v & 1) == 1 && (v & 4) == 4 && (v & 2) == 2) ? 123 :
				3,
		};
	}

	public static IReadOnlyList<string> GetVisibleAlignmentPaths(
		string? currentDirectory,
		string? specifiedDirectory,
		int pcdSearchOrder)
	{
		if (string.IsNullOrWhiteSpace(currentDirectory) && string.IsNullOrWhiteSpace(specifiedDirectory))
		{
			return Array.Empty<string>();
		}

		var classified = ClassifyAlignmentSearchOrder(pcdSearchOrder);
		// A blank directory becomes an empty map, so the merge below still works when only one
		// side is given.
		var currentFiles = string.IsNullOrWhiteSpace(currentDirectory)
			? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
			: GetAlignmentFilesByName(currentDirectory);
		var specifiedFiles = string.IsNullOrWhiteSpace(specifiedDirectory)
			? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
			: GetAlignmentFilesByName(specifiedDirectory);

		if (currentFiles.Count == 0 && specifiedFiles.Count == 0)
		{
			return Array.Empty<string>();
		}

		// Takes the union of names from both maps and sorts it case-insensitively, so output order
		// follows file name rather than directory.
		return currentFiles.Keys
			.Concat(specifiedFiles.Keys)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderBy(fileName => fileName, StringComparer.OrdinalIgnoreCase)
			.Select(fileName =>
			{
				// A name missing from one map yields an empty candidate, and ResolveAlignmentPath
				// treats that as absent.
				var routinePath = currentFiles.TryGetValue(fileName, out var localPath)
					? localPath
					: string.Empty;
				var alignmentsPath = specifiedFiles.TryGetValue(fileName, out var globalPath)
					? globalPath
					: string.Empty;

				return ResolveAlignmentPath(classified, routinePath, alignmentsPath);
			})
			.Where(path => !string.IsNullOrWhiteSpace(path))
			.ToList()
			.AsReadOnly();
	}

	/// <summary>
	/// Maps file name to full path for .ALN files directly inside the directory, without recursing.
	/// A missing directory yields an empty map.
	/// </summary>
	private static Dictionary<string, string> GetAlignmentFilesByName(string directory)
	{
		if (!Directory.Exists(directory))
		{
			return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		}

		var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		// Paths are sorted so that when names differ only by case, the first one in
		// case-insensitive order is kept and later ones are skipped.
		foreach (var path in Directory.EnumerateFiles(directory)
			.Where(path => string.Equals(Path.GetExtension(path), ".ALN", StringComparison.OrdinalIgnoreCase))
			.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
		{
			var name = Path.GetFileName(path);
			if (!files.ContainsKey(name))
			{
				files[name] = path;
			}
		}

		return files;
	}
}
