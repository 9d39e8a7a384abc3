/*
 * Provides a static entry point that returns parser instances typed as ParserBase and forwards
 * probe, alignment and routine-probe lookups to their resolvers. Search-order codes and
 * calibration deltas pass through unchanged, with -1 as the default for both deltas.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CsPcdParser.ProbeParser;
using CsPcdParser.RoutineParser;
using CsPcdParser.AssignmentParser;
using CsPcdParser.AlignmentParser;

namespace CsPcdParser;

public static class ParserFactory
{
	public static ParserBase<PrbProbeInfo> CreateProbeParser(
		int calibDeltaDaysInSeconds = -1,
		int calibDeltaHoursInSeconds = -1)
	{
		return new ProbeParser.ProbeParserAdapter(calibDeltaDaysInSeconds, calibDeltaHoursInSeconds);
	}

	/// <summary>
	/// Forwards unchanged to ProbeReferenceResolver, so the search-order handling for probes lives
	/// there.
	/// </summary>
	public static IReadOnlyList<PrbProbeInfo> GetVisibleProbes(
		string? pcdRoutinesFolder,
		string? pcdProbesPath,
		int pcdSearchOrder,
		int calibDeltaDaysInSeconds = -1,
		int calibDeltaHoursInSeconds = -1)
	{
		return ProbeReferenceResolver.GetAvailableProbesFromSearchPaths(
			pcdRoutinesFolder,
			pcdProbesPath,
			pcdSearchOrder,
			calibDeltaDaysInSeconds,
			calibDeltaHoursInSeconds);
	}

	/// <summary>
	/// Returns full .ALN paths visible under the search order, at most one per file name and sorted
	/// by name. It returns an empty list when both directories are blank or contain no .ALN files.
	/// </summary>
	public static IReadOnlyList<string> GetVisibleAlignments(
		string? pcdRoutinesFolder,
		string? pcdAlignmentsPath,
		int pcdSearchOrder)
	{
		return AlignmentReferenceResolver.GetVisibleAlignmentPaths(
			pcdRoutinesFolder,
			pcdAlignmentsPath,
			pcdSearchOrder);
	}

	public static ParserBase<RoutineInfo> CreateRoutineParser()
	{
		return new RoutineParser.RoutineParserAdapter();
	}

	/// <summary>
	/// The flag is passed to the adapter's constructor as given.
	/// </summary>
	public static ParserBase<AssignmentInfo> CreateAssignmentParser(bool includeAllOccurrences = false)
	{
		return new AssignmentParser.AssignmentParserAdapter(includeAllOccurrences);
	}

	public static ParserBase<AlnAlignmentInfo> CreateAlignmentParser()
	{
		return new AlignmentParser.AlignmentParserAdapter();
	}

	/// <summary>
	/// Unlike the parameterless overload, this one returns a probe list resolved from a single
	/// routine file rather than a parser instance. The overload compiles because its parameter list
	/// differs.
	/// </summary>
	public static IReadOnlyList<PrbProbeInfo> CreateRoutineParser(
		string pcdRoutinePath,
		string? pcdProbesPath,
		int pcdSearchOrder,
		int calibDeltaDaysInSeconds = -1,
		int calibDeltaHoursInSeconds = -1)
	{
		return RoutineProbeResolver.GetProbesFromRoutine(
			pcdRoutinePath,
			pcdProbesPath,
			pcdSearchOrder,
			calibDeltaDaysInSeconds,
			calibDeltaHoursInSeconds);
	}

	/// <summary>
	/// Async counterpart of the overload above, which forwards the cancellation token to the
	/// resolver.
	/// </summary>
	public static Task<IReadOnlyList<PrbProbeInfo>> CreateRoutineParserAsync(
		string pcdRoutinePath,
		string? pcdProbesPath,
		int pcdSearchOrder,
		int calibDeltaDaysInSeconds = -1,
		int calibDeltaHoursInSeconds = -1,
		CancellationToken cancellationToken = default)
	{
		return RoutineProbeResolver.GetProbesFromRoutineAsync(
			pcdRoutinePath,
			pcdProbesPath,
			pcdSearchOrder,
			calibDeltaDaysInSeconds,
			calibDeltaHoursInSeconds,
			cancellationToken);
	}
}
