/*
 * Finds .PRB probe files in a current directory and an optional second directory, picks one path
 * per file name by a numeric search-order setting, and parses the picked files into probe records.
 * ClassifyProbeSearchOrder reduces the raw setting to one of six codes. ResolveProbePath uses that
 * code to choose between the two candidate paths, and GetVisibleProbePaths applies both across the
 * union of file names. The other public methods reshape parsed records: they trim tips to a used
 * set, rename tips from an ordered list, and merge records that share a file or probe name. The
 * merge works on clones, so the records passed in are not changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace CsPcdParser;

internal static class ProbeReferenceResolver
{
    /// <summary>
    /// Picks one path or returns empty by code: 1 and 12 accept only the first candidate, 3 and any
    /// unknown code only the second, 13 and 123 try the second then the first, and 23 tries the
    /// first then the second. A candidate counts only if the file exists now, so a file deleted
    /// between listing and this call is skipped. File.Exists returns false for an empty string, so
    /// the first candidate needs no blank check.
    /// </summary>
    public static string ResolveProbePath(int classified, string candidateFromRoutine, string candidateFromProbes)
    {
        return classified switch
        {
            1 => File.Exists(candidateFromRoutine) ? candidateFromRoutine : string.Empty,
            3 => !string.IsNullOrWhiteSpace(candidateFromProbes) && File.Exists(candidateFromProbes) ? candidateFromProbes : string.Empty,
            13 =>
                !string.IsNullOrWhiteSpace(candidateFromProbes) && File.Exists(candidateFromProbes)
                    ? candidateFromProbes
                    : File.Exists(candidateFromRoutine) ? candidateFromRoutine : string.Empty,
            23 =>
                File.Exists(candidateFromRoutine)
                    ? candidateFromRoutine
                    : !string.IsNullOrWhiteSpace(candidateFromProbes) && File.Exists(candidateFromProbes) ? candidateFromProbes : string.Empty,
            123 =>
                !string.IsNullOrWhiteSpace(candidateFromProbes) && File.Exists(candidateFromProbes)
                    ? candidateFromProbes
                    : File.Exists(candidateFromRoutine) ? candidateFromRoutine : string.Empty,
            12 => File.Exists(candidateFromRoutine) ? candidateFromRoutine : string.Empty,
            _ => !string.IsNullOrWhiteSpace(candidateFromProbes) && File.Exists(candidateFromProbes) ? candidateFromProbes : string.Empty,
        };
    }

    /// <summary>
    /// Codes that are already in the known set pass through before any bit test. For example, 12
    /// has the 8 bit set but stays 12 rather than being read as a flag mask.
    /// </summary>
    public static int ClassifyProbeSearchOrder(int v)
    {
        if (v is 1 or 3 or 12 or 13 or 23 or 123)
        {
            return v;
        }

        // Flag masks are 8, 32 and 16. For example, v = 24 (8|16) gives 13, v = 40 (8|32) gives
        // 12, v = 48 (32|16) gives 23 and v = 56 gives 123.
        bool hasDirectory = (v & 0b1000) != 0;
        bool hasMachineRoot = (v & 0b100000) != 0;
        bool hasDefaultRoot = (v & 0b10000) != 0;

        if (hasDirectory && !hasMachineRoot && !hasDefaultRoot)
        {
            return 1;
        }

        if (!hasDirectory && !hasMachineRoot && hasDefaultRoot)
        {
            return 3;
        }

        if (hasDirectory && hasMachineRoot && !hasDefaultRoot)
        {
            return 12;
        }

        if (hasDirectory && !hasMachineRoot && hasDefaultRoot)
        {
            return 13;
        }

        if (!hasDirectory && hasMachineRoot && hasDefaultRoot)
        {
            return 23;
        }

        if (hasDirectory && hasMachineRoot && hasDefaultRoot)
        {
            return 123;
        }

        // Reached when no flag is set (v = 0) or when only the 32 flag is set (v = 32), so both
        // fall back to the same result as code 3.
        return 3;
    }

    /// <summary>
    /// Returns at most one path per case-insensitive file name, sorted by name. A name whose
    /// allowed directory lacks the file is dropped. For example, with order 1, a file found only in
    /// specifiedDirectory resolves to empty and does not appear.
    /// </summary>
    public static IReadOnlyList<string> GetVisibleProbePaths(string currentDirectory, string specifiedDirectory, int pcdSearchOrder)
    {
        ArgumentNullException.ThrowIfNull(currentDirectory);
        int classified = ClassifyProbeSearchOrder(pcdSearchOrder);

        Dictionary<string, string> currentFiles = GetProbeFilesByName(currentDirectory);
        // A blank second directory is treated as an empty listing, so only the current directory
        // can supply files.
        Dictionary<string, string> specifiedFiles = string.IsNullOrWhiteSpace(specifiedDirectory)
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : GetProbeFilesByName(specifiedDirectory);

        if (currentFiles.Count == 0 && specifiedFiles.Count == 0)
        {
            return Array.Empty<string>();
        }

        List<string> visible = new();
        // The union is deduplicated case-insensitively, so "A.PRB" in one directory and "a.prb" in
        // the other are resolved as one name.
        foreach (string fileName in currentFiles.Keys.Concat(specifiedFiles.Keys)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(fileName => fileName, StringComparer.OrdinalIgnoreCase))
        {
            currentFiles.TryGetValue(fileName, out string? currentPath);
            specifiedFiles.TryGetValue(fileName, out string? specifiedPath);

            // The current-directory path goes in the first candidate slot and the
            // specified-directory path in the second, which sets which directory each classified
            // code favours.
            string chosenPath = ResolveProbePath(classified, currentPath ?? string.Empty, specifiedPath ?? string.Empty);

            if (!string.IsNullOrWhiteSpace(chosenPath))
            {
                visible.Add(chosenPath);
            }
        }

        return visible.AsReadOnly();
    }

    /// <summary>
    /// Results line up one-to-one with the visible paths in name order. The two calibration
    /// arguments, -1 by default, are passed unchanged to the parser factory.
    /// </summary>
    public static IReadOnlyList<ProbeParser.PrbProbeInfo> GetAvailableProbesFromSearchPaths(
        string currentDirectory,
        string specifiedDirectory,
        int pcdSearchOrder,
        int calibDeltaDaysInSeconds = -1,
        int calibDeltaHoursInSeconds = -1)
    {
        IReadOnlyList<string> visiblePaths = GetVisibleProbePaths(currentDirectory, specifiedDirectory, pcdSearchOrder);
        if (visiblePaths.Count == 0)
        {
            return Array.Empty<ProbeParser.PrbProbeInfo>();
        }

        // The parser is built only after at least one path is known, so an empty search creates
        // none.
        ParserBase<ProbeParser.PrbProbeInfo> parser = ParserFactory.CreateProbeParser(calibDeltaDaysInSeconds, calibDeltaHoursInSeconds);

        return visiblePaths.Select(path => parser.ParseFile(path)).ToList().AsReadOnly();
    }

    /// <summary>
    /// All three lists start empty rather than null, so the filter, rename and merge methods can
    /// read Count on the result directly.
    /// </summary>
    public static ProbeParser.PrbProbeInfo CreateEmptyProbeInfo(string probeFileName, string probeName)
    {
        return new ProbeParser.PrbProbeInfo
        {
            FileName = probeFileName,
            ProbeName = probeName,
            TipItemNames = new List<string>(),
            SavedDateTimes = new List<string>(),
            TipPositions = new List<ProbeParser.PrbTipPosition>()
        };
    }

    /// <summary>
    /// Changes info in place. An empty used set leaves the record untouched instead of removing
    /// every tip.
    /// </summary>
    public static void FilterProbeToUsedTips(ProbeParser.PrbProbeInfo info, IEnumerable<string> usedTips)
    {
        // A HashSet passed in is used as is, with its own comparer. Any other sequence is copied
        // into a case-insensitive set.
        HashSet<string> usedTipSet = usedTips as HashSet<string> ?? new HashSet<string>(usedTips, StringComparer.OrdinalIgnoreCase);
        if (usedTipSet.Count == 0)
        {
            return;
        }

        if (info.TipPositions.Count > 0)
        {
            // Tips with a blank name can never match and are removed.
            info.TipPositions = info.TipPositions
                .Where(tp => !string.IsNullOrWhiteSpace(tp.Name) && usedTipSet.Contains(tp.Name))
                .ToList();
        }

        if (info.TipItemNames.Count > 0)
        {
            // Item names are rebuilt from the surviving tips, so they follow tip order, and names
            // with no matching tip are gone.
            info.TipItemNames = info.TipPositions
                .Select(tp => tp.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // Refresh SavedDateTimes from filtered tips; none left clears them
        if (info.TipPositions.Count > 0 || info.SavedDateTimes.Count > 0)
        {
            // A tip without a date contributes "N/A". After Distinct, several undated tips leave a
            // single "N/A" entry.
            info.SavedDateTimes = info.TipPositions
                .Select(FormatTipDateTime)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>
    /// Renames tips in place, and only when the distinct non-blank routine names equal the tip
    /// count. Any mismatch leaves every name unchanged. TipItemNames is not updated here.
    /// </summary>
    public static void ApplyRoutineTipNames(ProbeParser.PrbProbeInfo info, IEnumerable<string> routineTips)
    {
        if (info.TipPositions.Count == 0)
        {
            return;
        }

        List<string> orderedTipNames = routineTips
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (orderedTipNames.Count == 0 || orderedTipNames.Count != info.TipPositions.Count)
        {
            return;
        }

        // Each tip either uses up one same-named entry or waits for positional renaming. Because
        // the counts were equal, the waiting tips and the leftover names end up equal in number.
        List<string> unmatchedNames = new(orderedTipNames);
        List<ProbeParser.PrbTipPosition> pendingPositionalMatches = new();

        foreach (ProbeParser.PrbTipPosition tipPosition in info.TipPositions)
        {
            // Once a name has been matched it is removed, so a second tip with the same name
            // cannot match it again and is renamed by position.
            int directMatchIndex = unmatchedNames.FindIndex(name => name.Equals(tipPosition.Name, StringComparison.OrdinalIgnoreCase));
            if (directMatchIndex >= 0)
            {
                unmatchedNames.RemoveAt(directMatchIndex);
                continue;
            }

            pendingPositionalMatches.Add(tipPosition);
        }

        // Leftover names are assigned in order. For example, tips [T1, X, Y] with names [T1, A, B]
        // give X→A and Y→B, and T1 keeps its name.
        for (int i = 0; i < pendingPositionalMatches.Count && i < unmatchedNames.Count; i++)
        {
            pendingPositionalMatches[i].Name = unmatchedNames[i];
        }
    }

    /// <summary>
    /// Groups records by file name, or by probe name when the file name is blank, ignoring case.
    /// Output keeps the order in which each key first appeared.
    /// </summary>
    public static IReadOnlyList<ProbeParser.PrbProbeInfo> MergeProbeInfos(IEnumerable<ProbeParser.PrbProbeInfo> probes)
    {
        Dictionary<string, ProbeParser.PrbProbeInfo> merged = new(StringComparer.OrdinalIgnoreCase);
        List<string> orderedKeys = new();

        foreach (ProbeParser.PrbProbeInfo probe in probes)
        {
            string key = BuildProbeKey(probe);
            if (!merged.TryGetValue(key, out ProbeParser.PrbProbeInfo? existing))
            {
                // The first record for a key is cloned so that later merges change the copy and
                // not the caller's object.
                merged[key] = CloneProbeInfo(probe);
                orderedKeys.Add(key);
                continue;
            }

            MergeInto(existing, probe);
        }

        return orderedKeys.Select(key => merged[key]).ToList().AsReadOnly();
    }

    /// <summary>
    /// Lists only the top-level files whose extension is .PRB in any case. A missing directory
    /// gives an empty map rather than an exception.
    /// </summary>
    private static Dictionary<string, string> GetProbeFilesByName(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        Dictionary<string, string> filesByName = new(StringComparer.OrdinalIgnoreCase);

        foreach (string path in Directory
                     .EnumerateFiles(directory)
                     .Where(path => string.Equals(Path.GetExtension(path), ".PRB", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            string fileName = Path.GetFileName(path);
            // Where two files differ only in case, the one that sorts first keeps the name and the
            // other is ignored.
            if (!filesByName.ContainsKey(fileName))
            {
                filesByName[fileName] = path;
            }
        }

        return filesByName;
    }

    /// <summary>
    /// Text is the date alone when no time is given, and "date time" when both are present.
    /// </summary>
    private static string FormatTipDateTime(ProbeParser.PrbTipPosition tipPosition)
    {
        if (string.IsNullOrWhiteSpace(tipPosition.DateText))
        {
            return "N/A";
        }

        if (string.IsNullOrWhiteSpace(tipPosition.TimeText))
        {
            return tipPosition.DateText;
        }

        return tipPosition.DateText + " " + tipPosition.TimeText;
    }

    private static string BuildProbeKey(ProbeParser.PrbProbeInfo probe)
    {
        if (!string.IsNullOrWhiteSpace(probe.FileName))
        {
            return probe.FileName;
        }

        return probe.ProbeName;
    }

    /// <summary>
    /// Copies the lists and every tip, including its Offset, so a merge into the copy leaves the
    /// original untouched.
    /// </summary>
    private static ProbeParser.PrbProbeInfo CloneProbeInfo(ProbeParser.PrbProbeInfo probe)
    {
        return new ProbeParser.PrbProbeInfo
        {
            FileName = probe.FileName,
            ProbeName = probe.ProbeName,
            TipItemNames = probe.TipItemNames.ToList(),
            SavedDateTimes = probe.SavedDateTimes.ToList(),
            TipPositions = probe.TipPositions.Select(CloneTipPosition).ToList()
        };
    }

    private static ProbeParser.PrbTipPosition CloneTipPosition(ProbeParser.PrbTipPosition tip)
    {
        return new ProbeParser.PrbTipPosition
        {
            Name = tip.Name,
            AngleA = tip.AngleA,
            AngleB = tip.AngleB,
            AngleC = tip.AngleC,
            TipIndex = tip.TipIndex,
            StylusName = tip.StylusName,
            Diameter = tip.Diameter,
            Offset = new ProbeParser.TipOffset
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

    /// <summary>
    /// Fields are filled only when blank on the target, so the earliest record's values win.
    /// </summary>
    private static void MergeInto(ProbeParser.PrbProbeInfo target, ProbeParser.PrbProbeInfo source)
    {
        if (string.IsNullOrWhiteSpace(target.ProbeName))
        {
            target.ProbeName = source.ProbeName;
        }

        if (string.IsNullOrWhiteSpace(target.FileName))
        {
            target.FileName = source.FileName;
        }

        // Merged item names and saved date-times are re-sorted alphabetically, so the first
        // record's original order is lost after any merge.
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

        Dictionary<string, ProbeParser.PrbTipPosition> mergedTips = new(StringComparer.OrdinalIgnoreCase);
        // If two target tips share a key, the later one replaces the earlier one in the map and
        // only the later one is kept.
        foreach (ProbeParser.PrbTipPosition tip in target.TipPositions)
        {
            mergedTips[BuildTipKey(tip)] = tip;
        }

        foreach (ProbeParser.PrbTipPosition tip in source.TipPositions)
        {
            string tipKey = BuildTipKey(tip);
            if (mergedTips.TryGetValue(tipKey, out ProbeParser.PrbTipPosition? existing))
            {
                MergeTipInto(existing, tip);
                continue;
            }

            // A source tip with a new key is cloned so the result holds no reference to the source
            // record.
            mergedTips[tipKey] = CloneTipPosition(tip);
        }

        // Tips are ordered by the Sort properties, with the name as the final tie-breaker.
        target.TipPositions = mergedTips.Values
            .OrderBy(tip => tip.SortIndex)
            .ThenBy(tip => tip.SortA)
            .ThenBy(tip => tip.SortB)
            .ThenBy(tip => tip.SortC)
            .ThenBy(tip => tip.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Named tips match by name alone. Unnamed tips match on index, angles and stylus. For example,
    /// index 2, angles 0, 90 and null, and stylus S1 give "2|0|90||S1".
    /// </summary>
    private static string BuildTipKey(ProbeParser.PrbTipPosition tip)
    {
        if (!string.IsNullOrWhiteSpace(tip.Name))
        {
            return tip.Name;
        }

        return $"{tip.TipIndex}|{tip.AngleA}|{tip.AngleB}|{tip.AngleC}|{tip.StylusName}";
    }

    /// <summary>
    /// Only gaps in the target are filled and existing values are never overwritten. Offset is read
    /// on both tips without a null check.
    /// </summary>
    private static void MergeTipInto(ProbeParser.PrbTipPosition target, ProbeParser.PrbTipPosition source)
    {
        if (string.IsNullOrWhiteSpace(target.Name))
        {
            target.Name = source.Name;
        }

        if (target.AngleA is null)
        {
            target.AngleA = source.AngleA;
        }

        if (target.AngleB is null)
        {
            target.AngleB = source.AngleB;
        }

        if (target.AngleC is null)
        {
            target.AngleC = source.AngleC;
        }

        if (target.TipIndex is null)
        {
            target.TipIndex = source.TipIndex;
        }

        if (string.IsNullOrWhiteSpace(target.StylusName))
        {
            target.StylusName = source.StylusName;
        }

        if (target.Diameter is null)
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

        if (target.Offset.X is null)
        {
            target.Offset.X = source.Offset.X;
        }

        if (target.Offset.Y is null)
        {
            target.Offset.Y = source.Offset.Y;
        }

        if (target.Offset.Z is null)
        {
            target.Offset.Z = source.Offset.Z;
        }

        // An Unknown status is replaced by the source status, which may itself be Unknown.
        if (target.CalibrationStatus == ProbeParser.CalibrationStatus.Unknown)
        {
            target.CalibrationStatus = source.CalibrationStatus;
        }
    }
}
