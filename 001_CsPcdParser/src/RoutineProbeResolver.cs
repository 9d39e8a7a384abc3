using CsPcdParser.ProbeParser;
using CsPcdParser.RoutineParser;

namespace CsPcdParser;

/// <summary>
/// Reads the probes a routine uses from the probe files that its search order makes visible, with
/// the routine's folder as the current folder. Each probe is cut to the tips the routine uses and
/// takes the routine's tip names; a probe without a visible file comes back empty.
/// </summary>
internal static class RoutineProbeResolver
{
    public static IReadOnlyList<PrbProbeInfo> GetProbesFromRoutine(
        string pcdRoutinePath,
        string? pcdProbesPath,
        int pcdSearchOrder,
        int calibDeltaDaysInSeconds = -1,
        int calibDeltaHoursInSeconds = -1)
    {
        RoutineInfo routine = RoutineParser.RoutineParser.ParseFile(pcdRoutinePath);
        string routineFolder = Path.GetDirectoryName(Path.GetFullPath(pcdRoutinePath)) ?? string.Empty;
        // A routine names a probe by its file name without the extension.
        Dictionary<string, string> probePathsByName = ProbeReferenceResolver
            .GetVisibleProbePaths(routineFolder, pcdProbesPath ?? string.Empty, pcdSearchOrder)
            .ToDictionary(path => Path.GetFileNameWithoutExtension(path), StringComparer.OrdinalIgnoreCase);

        ParserBase<PrbProbeInfo> parser = ParserFactory.CreateProbeParser(calibDeltaDaysInSeconds, calibDeltaHoursInSeconds);
        List<PrbProbeInfo> probes = new();
        foreach (ProbeUsage usage in routine.Probes.Values)
        {
            PrbProbeInfo info = probePathsByName.TryGetValue(usage.Name, out string? probePath)
                ? parser.ParseFile(probePath)
                : ProbeReferenceResolver.CreateEmptyProbeInfo(usage.Name + ".PRB", usage.Name);
            // Renaming comes first, so that the filter rebuilds TipItemNames from the final names.
            ProbeReferenceResolver.ApplyRoutineTipNames(info, usage.Tips);
            ProbeReferenceResolver.FilterProbeToUsedTips(info, usage.Tips);
            probes.Add(info);
        }

        return ProbeReferenceResolver.MergeProbeInfos(probes);
    }

    public static Task<IReadOnlyList<PrbProbeInfo>> GetProbesFromRoutineAsync(
        string pcdRoutinePath,
        string? pcdProbesPath,
        int pcdSearchOrder,
        int calibDeltaDaysInSeconds = -1,
        int calibDeltaHoursInSeconds = -1,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(
            () => GetProbesFromRoutine(pcdRoutinePath, pcdProbesPath, pcdSearchOrder, calibDeltaDaysInSeconds, calibDeltaHoursInSeconds),
            cancellationToken);
    }
}
