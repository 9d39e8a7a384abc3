/*
 * Finds probe files (extension .PRB, any case) in a current folder and a specified folder, and
 * picks one path per file name according to a numeric search-order code. GetVisibleProbePaths
 * classifies that code, resolves each name through ResolveProbePath, and
 * GetAvailableProbesFromSearchPaths parses the resulting paths in name order. The remaining public
 * methods change parsed PrbProbeInfo objects. FilterProbeToUsedTips and ApplyRoutineTipNames edit
 * one probe in place, while MergeProbeInfos folds probes that share a file or probe name into
 * clones, so the caller's objects stay unchanged. Names, dates and tip keys are compared
 * case-insensitively throughout.
 */
namespace CsPcdParser;

using CsPcdParser.ProbeParser;

internal static class ProbeReferenceResolver
{
    /// <summary>
    /// Picks the path for one file name from a classified code. GetVisibleProbePaths passes the
    /// current-folder match as candidateFromRoutine and the specified-folder match as
    /// candidateFromProbes, with empty strings where a folder lacks the file. Codes 1 and 12 use
    /// only the first, 3 and unknown codes only the second, 13 and 123 prefer the second, and 23
    /// prefers the first. For example, code 23 with both files present returns the current-folder
    /// path. An empty result means the name is dropped.
    /// </summary>
    public static string ResolveProbePath(int classified, string candidateFromRoutine, string candidateFromProbes)
    {
        return classified switch
        {
            1 or 12 => File.Exists(candidateFromRoutine) ? candidateFromRoutine : string.Empty,
            3 => !string.IsNullOrWhiteSpace(candidateFromProbes) && File.Exists(candidateFromProbes)
                ? candidateFromProbes
                : string.Empty,
            13 => !string.IsNullOrWhiteSpace(candidateFromProbes) && File.Exists(candidateFromProbes)
                ? candidateFromProbes
                : (File.Exists(candidateFromRoutine) ? candidateFromRoutine : string.Empty),
            23 => File.Exists(candidateFromRoutine)
                ? candidateFromRoutine
                : ((!string.IsNullOrWhiteSpace(candidateFromProbes) && File.Exists(candidateFromProbes))
                    ? candidateFromProbes
                    : string.Empty),
            123 => !string.IsNullOrWhiteSpace(candidateFromProbes) && File.Exists(candidateFromProbes)
                ? candidateFromProbes
                : (File.Exists(candidateFromRoutine) ? candidateFromRoutine : string.Empty),
            _ => (!string.IsNullOrWhiteSpace(candidateFromProbes) && File.Exists(candidateFromProbes))
                ? candidateFromProbes
                : string.Empty
        };
    }

    /// <summary>
    /// If <paramref name="v"/> is 1, 3, 12, 13, 23, or 123, it is returned unchanged<br />
    /// (already the classified code from an earlier call to this method).
    /// Otherwise, bits are interpreted as: bit 8 = Current folder (routine dir),<br />
    /// bit 32 = Current folder (calling probe folder), bit 16 = Specified folder.
    /// </summary>
    public static int ClassifyProbeSearchOrder(int v)
    {
        // These values pass through before any bit test. For example, 12 has bit 8 set but still
        // returns 12 rather than being read as flags.
        if (v is 1 or 3 or 12 or 13 or 23 or 123)
        {
            return v;
        }

        var cur = (v & 8) != 0;
        var routine = (v & 32) != 0;
        var spec = (v & 16) != 0;
        // The three flags give six codes. For example, 24 (8|16) gives 13, 40 (8|32) gives 12, 48
        // (16|32) gives 23 and 56 gives 123.
        if (cur && !routine && !spec)
        {
            return 1;
        }

        if (!cur && !routine && spec)
        {
            return 3;
        }

        if (cur && routine && !spec)
        {
            return 12;
        }

        if (cur && !routine && spec)
        {
            return 13;
        }

        if (!cur && routine && spec)
        {
            return 23;
        }

        if (cur && routine && spec)
        {
            return 123;
        }

        // Anything else falls back to 3, the specified-folder-only order. This includes 0 and a
        // value with only bit 32 set.
        return 3;
    }

    public static IReadOnlyList<string> GetVisibleProbePaths(string currentDirectory, string specifiedDirectory,
        int pcdSearchOrder)
    {
        // With neither folder named there is nothing to scan, so the result is empty without
        // classifying the code.
        if (string.IsNullOrWhiteSpace(currentDirectory) && string.IsNullOrWhiteSpace(specifiedDirectory))
        {
            return [];
        }

        var classified = ClassifyProbeSearchOrder(pcdSearchOrder);
        var currentFiles = string.IsNullOrWhiteSpace(currentDirectory)
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : GetProbeFilesByName(currentDirectory);
        var specifiedFiles = string.IsNullOrWhiteSpace(specifiedDirectory)
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : GetProbeFilesByName(specifiedDirectory);
        if (currentFiles.Count == 0 && specifiedFiles.Count == 0)
        {
            return Array.Empty<string>();
        }

        // Builds the union of file names from both folders, sorted case-insensitively, so each
        // name is resolved exactly once. For example, if A.PRB exists only in the current folder
        // and the code is 3, ResolveProbePath returns empty and A.PRB is filtered out.
        return currentFiles.Keys
            .Concat(specifiedFiles.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(fileName => fileName, StringComparer.OrdinalIgnoreCase)
            .Select(fileName => ResolveProbePath(
                classified,
                currentFiles.TryGetValue(fileName, out var cur) ? cur : string.Empty,
                specifiedFiles.TryGetValue(fileName, out var spec) ? spec : string.Empty))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToList()
            .AsReadOnly();
    }

    public static IReadOnlyList<PrbProbeInfo> GetAvailableProbesFromSearchPaths(
        string currentDirectory,
        string specifiedDirectory,
        int pcdSearchOrder,
        int calibDeltaDaysInSeconds = -1,
        int calibDeltaHoursInSeconds = -1)
    {
        // An empty path list returns early, so no parser is created when no file is visible.
        var probePaths = GetVisibleProbePaths(currentDirectory, specifiedDirectory, pcdSearchOrder);
        if (probePaths.Count == 0)
        {
            return [];
        }

        // The two optional values default to -1 and are passed to the parser factory unchanged.
        var parser = ParserFactory.CreateProbeParser(calibDeltaDaysInSeconds, calibDeltaHoursInSeconds);
        // Parses one file per visible path, keeping the sorted order of the paths.
        return probePaths.Select(path => parser.ParseFile(path)).ToList().AsReadOnly();
    }

    public static PrbProbeInfo CreateEmptyProbeInfo(string probeFileName, string probeName)
    {
        // Starts the three lists empty rather than null, so the filter, rename and merge methods
        // can read Count and enumerate them straight away.
        return new PrbProbeInfo
        {
            FileName = probeFileName,
            ProbeName = probeName,
            TipItemNames = [],
            SavedDateTimes = [],
            TipPositions = []
        };
    }

    public static void FilterProbeToUsedTips(PrbProbeInfo info, IEnumerable<string> usedTips)
    {
        // A HashSet passed in is used as-is, with its own comparer. Any other sequence is copied
        // into a case-insensitive set.
        var usedTipSet = usedTips as HashSet<string> ??
                         new HashSet<string>(usedTips, StringComparer.OrdinalIgnoreCase);
        // An empty used-tip set leaves the probe untouched instead of removing every tip.
        if (usedTipSet.Count == 0)
        {
            return;
        }

        // Positions are filtered first because the name and date lists below are rebuilt from the
        // filtered positions. Tips with blank names never survive this step.
        if (info.TipPositions.Count > 0)
        {
            info.TipPositions = info.TipPositions
                .Where(tp => !string.IsNullOrWhiteSpace(tp.Name) && usedTipSet.Contains(tp.Name))
                .ToList();
        }

        if (info.TipItemNames.Count > 0)
        {
            // Rebuilds the names from the remaining positions, not from the old name list. If no
            // positions remain, the names become empty.
            info.TipItemNames = info.TipPositions
                .Select(tp => tp.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        if (info.TipPositions.Count > 0 || info.SavedDateTimes.Count > 0)
        {
            // Tips without a date add "N/A", and repeated date-time strings collapse to one entry.
            // If no positions remain, the dates become empty.
            info.SavedDateTimes = info.TipPositions
                .Select(FormatTipDateTime)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    public static void ApplyRoutineTipNames(PrbProbeInfo info, IEnumerable<string> routineTips)
    {
        if (info.TipPositions.Count == 0)
        {
            return;
        }

        // Blank and repeated names are dropped before counting. So routine names [T1, t1, T2]
        // count as two.
        var candidateNames = routineTips
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Renaming happens only when the distinct routine names match the number of tips one for
        // one. Otherwise the probe is left unchanged.
        if (candidateNames.Count == 0 || candidateNames.Count != info.TipPositions.Count)
        {
            return;
        }

        // Each tip whose current name is in the list consumes that name. Tips with no match are
        // queued for the names that are left over.
        var remainingNames = new List<string>(candidateNames);
        var unmatchedTipPositions = new List<PrbTipPosition>();
        foreach (var tipPosition in info.TipPositions)
        {
            var matchIndex = remainingNames.FindIndex(name =>
                name.Equals(tipPosition.Name, StringComparison.OrdinalIgnoreCase));
            if (matchIndex >= 0)
            {
                remainingNames.RemoveAt(matchIndex);
            }
            else
            {
                unmatchedTipPositions.Add(tipPosition);
            }
        }

        // Assigns leftover names to unmatched tips in their existing order, changing the tip
        // objects in place. For example, tips [T1, X, T3] with routine names [T1, T2, T3] rename X
        // to T2.
        for (var i = 0; i < unmatchedTipPositions.Count && i < remainingNames.Count; i++)
        {
            unmatchedTipPositions[i].Name = remainingNames[i];
        }
    }

    public static IReadOnlyList<PrbProbeInfo> MergeProbeInfos(IEnumerable<PrbProbeInfo> probes)
    {
        // Probes are keyed by file name, or by probe name when the file name is blank. The order
        // list keeps first-seen order, because Dictionary enumeration order is not guaranteed.
        var merged = new Dictionary<string, PrbProbeInfo>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();

        foreach (var probe in probes)
        {
            var key = BuildProbeKey(probe);
            if (!merged.TryGetValue(key, out var existing))
            {
                // The first probe for a key is cloned, so merging later duplicates never changes
                // an input object.
                merged[key] = CloneProbeInfo(probe);
                order.Add(key);
                continue;
            }

            MergeInto(existing, probe);
        }

        return order.Select(key => merged[key]).ToList().AsReadOnly();
    }

    private static Dictionary<string, string> GetProbeFilesByName(string directory)
    {
        // A missing directory yields an empty map rather than an exception.
        if (!Directory.Exists(directory))
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Paths are sorted so that when two files share a name under case-insensitive comparison,
        // the first in that order is kept.
        foreach (var path in Directory.EnumerateFiles(directory)
                     .Where(path => string.Equals(Path.GetExtension(path), ".PRB", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            var fileName = Path.GetFileName(path);
            if (!files.ContainsKey(fileName))
            {
                files[fileName] = path;
            }
        }

        return files;
    }

    private static string FormatTipDateTime(PrbTipPosition tipPosition)
    {
        // A blank date gives "N/A" even when a time is present. A date without a time gives the
        // date alone. Otherwise the result is date, space, time.
        if (string.IsNullOrWhiteSpace(tipPosition.DateText))
        {
            return "N/A";
        }

        return string.IsNullOrWhiteSpace(tipPosition.TimeText)
            ? tipPosition.DateText
            : tipPosition.DateText + " " + tipPosition.TimeText;
    }

    private static string BuildProbeKey(PrbProbeInfo probe)
    {
        return string.IsNullOrWhiteSpace(probe.FileName)
            ? probe.ProbeName
            : probe.FileName;
    }

    private static PrbProbeInfo CloneProbeInfo(PrbProbeInfo probe)
    {
        // Copies the lists and each tip into new objects, so later MergeInto calls on the clone
        // leave the source probe unchanged.
        return new PrbProbeInfo
        {
            FileName = probe.FileName,
            ProbeName = probe.ProbeName,
            TipItemNames = probe.TipItemNames.ToList(),
            SavedDateTimes = probe.SavedDateTimes.ToList(),
            TipPositions = probe.TipPositions.Select(CloneTipPosition).ToList()
        };
    }

    private static PrbTipPosition CloneTipPosition(PrbTipPosition tip)
    {
        // Offset is copied into a new TipOffset so that filling offset gaps during a merge cannot
        // reach the original tip.
        return new PrbTipPosition
        {
            Name = tip.Name,
            AngleA = tip.AngleA,
            AngleB = tip.AngleB,
            AngleC = tip.AngleC,
            TipIndex = tip.TipIndex,
            ConnectionIndex = tip.ConnectionIndex,
            StylusName = tip.StylusName,
            Diameter = tip.Diameter,
            Offset = new TipOffset
            {
                X = tip.Offset.X,
                Y = tip.Offset.Y,
                Z = tip.Offset.Z
            },
            DateText = tip.DateText,
            TimeText = tip.TimeText,
            Nickname = tip.Nickname,
            CalibrationStatus = tip.CalibrationStatus
        };
    }

    private static void MergeInto(PrbProbeInfo target, PrbProbeInfo source)
    {
        // Identity fields are filled only when blank, so the first probe seen keeps its names.
        if (string.IsNullOrWhiteSpace(target.ProbeName))
        {
            target.ProbeName = source.ProbeName;
        }

        if (string.IsNullOrWhiteSpace(target.FileName))
        {
            target.FileName = source.FileName;
        }

        // Name and date lists become sorted, case-insensitive unions once a merge happens. A probe
        // seen only once keeps its original list order.
        target.TipItemNames = target.TipItemNames
            .Concat(source.TipItemNames)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        target.SavedDateTimes = target.SavedDateTimes
            .Concat(source.SavedDateTimes)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Indexes the target's tips by name or composite key. New source tips are added as clones,
        // and matching ones only fill gaps in the existing tip.
        var tipsByKey = new Dictionary<string, PrbTipPosition>(StringComparer.OrdinalIgnoreCase);
        foreach (var tip in target.TipPositions)
        {
            tipsByKey[BuildTipKey(tip)] = tip;
        }

        foreach (var tip in source.TipPositions)
        {
            var key = BuildTipKey(tip);
            if (!tipsByKey.TryGetValue(key, out var existing))
            {
                tipsByKey[key] = CloneTipPosition(tip);
                continue;
            }

            MergeTipInto(existing, tip);
        }

        // Ordering uses the tips' SortIndex, SortA, SortB and SortC values, then name, giving a
        // stable order no matter which file contributed each tip.
        target.TipPositions = tipsByKey.Values
            .OrderBy(tip => tip.SortIndex)
            .ThenBy(tip => tip.SortA)
            .ThenBy(tip => tip.SortB)
            .ThenBy(tip => tip.SortC)
            .ThenBy(tip => tip.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A named tip is keyed by its name alone. An unnamed tip is keyed by index, A, B, C and stylus
    /// name, with null values printed as empty; for example, TipIndex 2, A 0, B 90, C null and
    /// stylus S1 give "2|0|90||S1".
    /// </summary>
    private static string BuildTipKey(PrbTipPosition tip)
    {
        if (!string.IsNullOrWhiteSpace(tip.Name))
        {
            return tip.Name;
        }

        return $"{tip.TipIndex}|{tip.AngleA}|{tip.AngleB}|{tip.AngleC}|{tip.StylusName}";
    }

    /// <summary>
    /// The target always wins. Each field is taken from the source only when the target's value is
    /// blank or null, and each offset axis is filled on its own.
    /// </summary>
    private static void MergeTipInto(PrbTipPosition target, PrbTipPosition source)
    {
        if (string.IsNullOrWhiteSpace(target.Name))
        {
            target.Name = source.Name;
        }

        if (target.AngleA == null)
        {
            target.AngleA = source.AngleA;
        }

        if (target.AngleB == null)
        {
            target.AngleB = source.AngleB;
        }

        if (target.AngleC == null)
        {
            target.AngleC = source.AngleC;
        }

        if (target.TipIndex == null)
        {
            target.TipIndex = source.TipIndex;
        }

        if (string.IsNullOrWhiteSpace(target.StylusName))
        {
            target.StylusName = source.StylusName;
        }

        if (target.Diameter == null)
        {
            target.Diameter = source.Diameter;
        }

        if (string.IsNullOrWhiteSpace(target.DateText))
        {
            target.DateText = source.DateText;
        }

        if (string.IsNullOrWhiteSpace(target.TimeText))
        {
            target.TimeText = source.TimeText;
        }

        if (string.IsNullOrWhiteSpace(target.Nickname))
        {
            target.Nickname = source.Nickname;
        }

        if (target.Offset.X == null)
        {
            target.Offset.X = source.Offset.X;
        }

        if (target.Offset.Y == null)
        {
            target.Offset.Y = source.Offset.Y;
        }

        if (target.Offset.Z == null)
        {
            target.Offset.Z = source.Offset.Z;
        }

        // Calibration status is replaced only while the target's status is None, so a known
        // status from an earlier file is kept.
        if (target.CalibrationStatus == CalibrationStatus.None)
        {
            target.CalibrationStatus = source.CalibrationStatus;
        }
    }
}
