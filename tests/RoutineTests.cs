/*
 * Tests the routine side: finding probes and tips in a PRG file, batch reads, resolving a
 * routine's probes against visible probe files with search order and tip renaming, the routine
 * debug dumper, and the assignment parser's two modes. Files are built with FileWriter in the test
 * folder, and probe files reuse the fixed and wrist layouts from the probe tests.
 */
using CsPcdParser.AssignmentParser;
using CsPcdParser.ProbeParser;
using CsPcdParser.RoutineParser;
using CsPcdParser.Test;

namespace CsPcdParser.Tests;

public sealed class RoutineTests : TempFolderTest
{
    [Fact]
    public void RoutineParserFindsProbesAndTipsInProgrammingOrder()
    {
        string path = FileWriter.Routine(PathOf("R1.PRG"));
        string empty = new FileWriter().Record("START").Write(PathOf("R0.PRG"));

        RoutineInfo routine = ParserFactory.CreateRoutineParser().ParseFile(path);

        // Probes keep the order the routine loads them, and the lookup with fixed1 shows the keys
        // ignore case.
        Assert.Equal(["WRIST1", "FIXED1", "GHOST"], routine.Probes.Keys);
        Assert.Equal(["T1A0B0", "T1A90B180"], routine.Probes["WRIST1"].Tips);
        Assert.True(routine.Probes["WRIST1"].IsWrist);
        Assert.Equal(["TIP2"], routine.Probes["fixed1"].Tips);
        Assert.False(routine.Probes["FIXED1"].IsWrist);
        // Root holds R0.PRG and R1.PRG, and R0 comes first; a routine with only a START record
        // gives a placeholder entry keyed "(no data found)" with HasData false that still carries
        // its path.
        RoutineInfo placeholder = ParserFactory.CreateRoutineParser().ParseFolder(Root)[0];
        Assert.Equal(("R0.PRG", "(no data found)", false), (placeholder.FileName, placeholder.Probes.Keys.Single(), placeholder.HasData));
        Assert.Equal(empty, placeholder.FilePath);
    }

    [Fact]
    public async Task RoutineAdapterBatchKeepsInputOrder()
    {
        string a = new FileWriter().Record("LOADPROBE/PA").Record("TIP/TIP1").Write(PathOf("A.PRG"));
        string b = new FileWriter().Record("LOADPROBE/PB").Record("TIP/TIP1").Write(PathOf("B.PRG"));
        var parser = ParserFactory.CreateRoutineParser();

        // Blank paths are skipped and input order kept, so B precedes A; a list of only blank
        // paths gives an empty result.
        Assert.Equal(["B.PRG", "A.PRG"], parser.ParseFiles([b, " ", a]).Select(routine => routine.FileName));
        Assert.Equal(["B.PRG", "A.PRG"], (await parser.ParseFilesAsync([b, "", a])).Select(routine => routine.FileName));
        Assert.Empty(await parser.ParseFilesAsync([" "]));
    }

    [Fact]
    public async Task RoutineProbesComeFromTheirVisibleFilesCutToTheUsedTips()
    {
        string routine = FileWriter.Routine(PathOf("routines", "R1.PRG"));
        FileWriter.WristProbe(PathOf("probes", "WRIST1.PRB"));
        FileWriter.FixedProbe(PathOf("probes", "FIXED1.PRB"));

        // Search order 13 looks in the probes folder first; the probe tips are a day or two old,
        // inside both the 7-day and 4-day limits, so they come out OK.
        IReadOnlyList<PrbProbeInfo> probes = ParserFactory.CreateRoutineParser(routine, PathOf("probes"), 13, 604800, 345600);

        // GHOST has no visible file and comes back as an empty probe named GHOST.PRB; WRIST1 loses
        // T1A-22.5B90, which the routine does not use, and FIXED1 keeps only TIP2, so only the
        // second tip's date, without a time, remains.
        Assert.Equal(["WRIST1", "FIXED1", "GHOST"], probes.Select(probe => probe.ProbeName));
        Assert.Equal(["T1A0B0", "T1A90B180"], probes[0].TipPositions.Select(tip => tip.Name));
        Assert.Equal(["T1A0B0", "T1A90B180"], probes[0].TipItemNames);
        Assert.Equal((5, CalibrationStatus.OK), (probes[0].TipPositions[0].ConnectionIndex!.Value, probes[0].TipPositions[0].CalibrationStatus));
        Assert.Equal(["TIP2"], probes[1].TipItemNames);
        Assert.Equal([FileWriter.Day(-2)], probes[1].SavedDateTimes);
        Assert.Equal(("GHOST.PRB", 0), (probes[2].FileName, probes[2].TipPositions.Count));
        var fromAsync = await ParserFactory.CreateRoutineParserAsync(routine, PathOf("probes"), 13);
        Assert.Equal(3, fromAsync.Count);
    }

    [Fact]
    public void SearchOrderPicksTheFolderAndRoutineNamesTheTips()
    {
        // FIXED1 stands in both folders under two headers; the routine uses TIP1 and TIP3 of it, so
        // the file's TIP2 takes the routine's name TIP3.
        string routine = new FileWriter().Record("LOADPROBE/FIXED1").Record("TIP/TIP1").Record("TIP/TIP3").Write(PathOf("routines", "R.PRG"));
        FileWriter.FixedProbe(PathOf("routines", "FIXED1.PRB"), "IN_ROUTINES");
        FileWriter.FixedProbe(PathOf("probes", "FIXED1.PRB"), "IN_PROBES");

        // With 13 the copy in the probes folder is read, with 23 the copy beside the routine.
        Assert.Equal("IN_PROBES", ParserFactory.CreateRoutineParser(routine, PathOf("probes"), 13).Single().ProbeName);
        PrbProbeInfo probe = ParserFactory.CreateRoutineParser(routine, PathOf("probes"), 23).Single();
        Assert.Equal("IN_ROUTINES", probe.ProbeName);
        Assert.Equal(["TIP1", "TIP3"], probe.TipPositions.Select(tip => tip.Name));
        Assert.Equal(["TIP1", "TIP3"], probe.TipItemNames);
        // A routine that uses none of the file's tips keeps none of its dates either.
        string noneUsed = new FileWriter().Record("LOADPROBE/FIXED1").Record("TIP/TIP9").Write(PathOf("routines", "R9.PRG"));
        Assert.Empty(ParserFactory.CreateRoutineParser(noneUsed, PathOf("probes"), 13).Single().SavedDateTimes);
    }

    [Fact]
    public void RoutineDumperWritesItsReportAndChecksTipNames()
    {
        string routine = FileWriter.Routine(PathOf("routines", "R1.PRG"));
        FileWriter.WristProbe(PathOf("probes", "WRIST1.PRB"));

        string report = File.ReadAllText(RoutineDebugDumper.DumpRoutineFile(routine));

        // The report lists each probe with its wrist flag and tips, and an assignment record
        // appears with an empty command and the variable name as its value.
        Assert.Contains("Probe='WRIST1' Wrist=True Tips=[T1A0B0, T1A90B180]", report);
        Assert.Contains("Command='' Value='TIPVAR'", report);
        Assert.Equal([PathOf("out", "R1_routine_debug.txt")], RoutineDebugDumper.DumpRoutineFolder(PathOf("routines"), PathOf("out")));
        // The consistency check of R1.PRG against the probes folder with search order 13 reports
        // OK, and the Assert variant returns without throwing.
        Assert.Equal("OK", RoutineDebugDumper.CheckTipItemNamesConsistency(routine, PathOf("probes"), 13).Message);
        RoutineDebugDumper.AssertTipItemNamesConsistency(routine, PathOf("probes"), 13);
    }

    [Fact]
    public void AssignmentsKeepTheFirstValueOrEveryOccurrence()
    {
        string path = new FileWriter()
            .Assignment("LEN", "").Assignment("Len", "x").Assignment("LEN", "\"10.5\"").Assignment("LEN", "12")
            .Assignment("WIDTH", "3").Assignment("X", "1")
            .Write(PathOf("A.PRG"));

        AssignmentInfo first = ParserFactory.CreateAssignmentParser().ParseFile(path);
        AssignmentInfo all = ParserFactory.CreateAssignmentParser(includeAllOccurrences: true).ParseFile(path);

        // First-value mode keeps one entry per name in first-seen order, with LEN's quotes
        // removed: the empty value and x before it are not taken, the later 12 is ignored, and X =
        // 1 does not appear. All-occurrences mode also keeps the empty value and 12, but still
        // neither x nor X's value.
        Assert.Equal([new AssignmentEntry("LEN", "10.5"), new AssignmentEntry("WIDTH", "3")], first.Assignments);
        Assert.Equal(["", "10.5", "12", "3"], all.Assignments.Select(entry => entry.Value));
        Assert.True(ParserFactory.CreateAssignmentParser().IsValid(first));
    }
}
