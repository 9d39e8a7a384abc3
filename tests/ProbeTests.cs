/*
 * Tests the probe parser on PRB files built byte by byte with FileWriter: fixed and wrist layouts,
 * calibration status under the two time checks, folder and batch reads, the layout rules that
 * admit or reject tokens and tips, the debug dumper's report, and the error paths. The limits
 * 604800 and 345600 used throughout are 7 days and 4 days in seconds.
 */
using CsPcdParser.ProbeParser;
using CsPcdParser.Test;

namespace CsPcdParser.Tests;

public sealed class ProbeTests : TempFolderTest
{
    [Fact]
    public void FixedProbeFileGivesItsTips()
    {
        string path = FileWriter.FixedProbe(PathOf("FIXED1.PRB"));

        // Tip 1 is about a day old, well under the 7-day limit, so it comes out OK.
        PrbProbeInfo probe = ParserFactory.CreateProbeParser(604800, 345600).ParseFile(path);

        Assert.Equal(("FIXED1.PRB", "FIXED1"), (probe.FileName, probe.ProbeName));
        Assert.False(probe.IsWristProbe);
        Assert.True(probe.IsValid);
        Assert.Equal(["TIP1", "TIP2"], probe.TipItemNames);
        // The second tip's slot has no time token, so its saved date stands alone without a time.
        Assert.Equal([FileWriter.Day(-1) + " 08:30:00", FileWriter.Day(-2)], probe.SavedDateTimes);
        PrbTipPosition first = probe.TipPositions[0];
        Assert.Equal((1, 1, "TIP1_D4", 4.0, "Front"), (first.TipIndex, first.ConnectionIndex, first.StylusName, first.Diameter, first.Nickname));
        Assert.Equal((FileWriter.Day(-1), "08:30:00", CalibrationStatus.OK), (first.DateText, first.TimeText, first.CalibrationStatus));
        Assert.Null(first.AngleA);
        Assert.Null(first.Offset.X);
        PrbTipPosition second = probe.TipPositions[1];
        // Tip 2 has no token between its TIP token and its begin-tip token, hence the empty
        // nickname.
        Assert.Equal((2, 2, 2.0, "", null), (second.TipIndex, second.ConnectionIndex, second.Diameter, second.Nickname, second.TimeText));
    }

    [Fact]
    public void WristProbeFileGivesOnePositionPerSlot()
    {
        string path = FileWriter.WristProbe(PathOf("WRIST1.PRB"));

        PrbProbeInfo probe = ParserFactory.CreateProbeParser(604800, 345600).ParseFile(path);

        Assert.True(probe.IsWristProbe);
        // Each slot gives a position named from the tip index and the A and B angles with up to
        // two decimals, so A = -22.5, B = 90 gives T1A-22.5B90; all three slots map to tip 1's
        // definition and share its connection, stylus and diameter.
        Assert.Equal(["T1A0B0", "T1A-22.5B90", "T1A90B180"], probe.TipItemNames);
        Assert.All(probe.TipPositions, tip => Assert.Equal((1, 5, "TIP1_D3", 3.0), (tip.TipIndex!.Value, tip.ConnectionIndex!.Value, tip.StylusName, tip.Diameter!.Value)));
        PrbTipPosition tilted = probe.TipPositions[1];
        Assert.Equal((-22.5, 90.0, 0.0), (tilted.AngleA!.Value, tilted.AngleB!.Value, tilted.AngleC!.Value));
        Assert.Equal((1.5, -2.0, 120.0), (tilted.Offset.X!.Value, tilted.Offset.Y!.Value, tilted.Offset.Z!.Value));
        Assert.Equal("09:05:00", tilted.TimeText);
        PrbTipPosition unknown = probe.TipPositions[2];
        // The third slot is an Unknown token: it still has angles and a name but no date, so its
        // status is None and its saved date shows as N/A.
        Assert.Equal(("", CalibrationStatus.None), (unknown.DateText, unknown.CalibrationStatus));
        Assert.Equal([FileWriter.Day(-1) + " 09:00:00", FileWriter.Day(-1) + " 09:05:00", "N/A"], probe.SavedDateTimes);
    }

    [Fact]
    public void CalibrationStatusFollowsTheDaysAndTheHoursCheck()
    {
        // Tip 1 is 100 days old and the newest in the file, tip 2 ten days older, tip 3 Unknown.
        string path = new FileWriter().Token("OLD")
            .Slot(1, FileWriter.Day(-100)).Slot(2, FileWriter.Day(-110)).Slot(3, "Unknown")
            .Write(PathOf("OLD.PRB"));
        CalibrationStatus[] Statuses(int days, int hours) =>
            ParserFactory.CreateProbeParser(days, hours).ParseFile(path).TipPositions.Select(tip => tip.CalibrationStatus).ToArray();

        // Days check only (7 days): tips 100 and 110 days old both exceed it. Hours check only (4
        // days): tip 1 is the newest, 0 seconds behind, so OK; tip 2 is 10 days = 864000 seconds
        // behind, above 345600, so Expired. With both checks off every dated tip is OK. The
        // Unknown slot stays None in all three cases.
        Assert.Equal([CalibrationStatus.Expired, CalibrationStatus.Expired, CalibrationStatus.None], Statuses(604800, -1));
        Assert.Equal([CalibrationStatus.OK, CalibrationStatus.Expired, CalibrationStatus.None], Statuses(-1, 345600));
        Assert.Equal([CalibrationStatus.OK, CalibrationStatus.OK, CalibrationStatus.None], Statuses(-1, -1));
    }

    [Fact]
    public void ParseFolderKeepsAllAndFilterValidDropsUnusable()
    {
        FileWriter.FixedProbe(PathOf("B_FIXED.PRB"));
        new FileWriter().Token("EMPTY").Write(PathOf("A_EMPTY.PRB"));
        var parser = ParserFactory.CreateProbeParser();

        // ParseFolder sorts paths ignoring case, so A_EMPTY.PRB comes before B_FIXED.PRB; the
        // header-only file still gives an entry, with no tips, and IsValid rejects it while
        // FilterValid drops it.
        IReadOnlyList<PrbProbeInfo> all = parser.ParseFolder(Root);

        Assert.Equal(["EMPTY", "FIXED1"], all.Select(probe => probe.ProbeName));
        Assert.False(parser.IsValid(all[0]));
        Assert.Equal(["FIXED1"], parser.FilterValid(all).Select(probe => probe.ProbeName));
    }

    [Fact]
    public async Task BatchAndAsyncReadsKeepInputOrder()
    {
        string a = FileWriter.FixedProbe(PathOf("A.PRB"), "PA");
        string b = FileWriter.FixedProbe(PathOf("B.PRB"), "PB");
        var parser = ParserFactory.CreateProbeParser();

        // Batch reads skip blank paths and keep the order given, here B before A, whereas
        // ParseFolderAsync sorts by path and gives PA first.
        Assert.Equal(["PB", "PA"], parser.ParseFiles([b, " ", a]).Select(probe => probe.ProbeName));
        Assert.Equal(["PB", "PA"], (await parser.ParseFilesAsync([b, "", a])).Select(probe => probe.ProbeName));
        Assert.Equal("PA", (await parser.ParseFileAsync(a)).ProbeName);
        Assert.Equal(["PA", "PB"], (await parser.ParseFolderAsync(Root)).Select(probe => probe.ProbeName));
    }

    [Fact]
    public void LayoutRulesDecideWhatCountsAsATip()
    {
        // A zero-length marker is no token and trailing NULs are trimmed from the header; TIP9 has no begin-tip token after it; tip 3
        // has an implausible diameter and an off-grid A angle; tip 4 sits on connection 512.
        string path = new FileWriter().Bytes(0xFF, 0xFE, 0xFF, 0).Token("HEAD\0\0")
            .Tip(3, "TIP3", 5000).Tip(4, "TIP4", 1, connection: 512)
            .Bytes(new byte[240]).Token("TIP9")
            .Slot(3, FileWriter.Day(-1), null, 7.4, 90)
            .Write(PathOf("RULES.PRB"));

        PrbProbeInfo probe = ParserFactory.CreateProbeParser().ParseFile(path);

        // The zero-length marker is not a token, so the HEAD token, trimmed of its NULs, is the
        // first token and names the probe.
        Assert.Equal("HEAD", probe.ProbeName);
        // TIP9 is missing because no begin-tip token lies within 64 bytes after it.
        Assert.Equal(["TIP3", "TIP4"], probe.TipItemNames);
        // Diameter 5000 fails the 0-to-1000 rule; A = 7.4 is off the 2.5-degree grid (7.4 / 2.5 =
        // 2.96), so the slot has no angles and the position is named TIP3 rather than a wrist
        // name.
        Assert.Equal((null, null, FileWriter.Day(-1)), (probe.TipPositions[0].Diameter, probe.TipPositions[0].AngleA, probe.TipPositions[0].DateText));
        // Connection 512 stays 512, where 0..511 would be raised by one; tip 4 has no calibration
        // slot, so it is added without a date and formats as N/A.
        Assert.Equal((512, "N/A"), (probe.TipPositions[1].ConnectionIndex!.Value, probe.TipPositions[1].FormattedDateTime));
    }

    [Fact]
    public void DumperReportAgreesWithTheParseAndChecksTips()
    {
        string path = FileWriter.WristProbe(PathOf("WRIST1.PRB"));

        string report = File.ReadAllText(ProbeDebugDumper.DumpProbeFile(path));

        // The dumper's report shows the same values the parser gives for the wrist probe's second
        // slot.
        Assert.Contains("Name=T1A-22.5B90 TipIndex=1 ConnectionIndex=5 Stylus='TIP1_D3' A=-22.5 B=90 C=0 Diameter=3", report);
        Assert.Contains("Value='TIP1_D3' TipIndex=1 ConnectionIndex=5 Diameter=3 FollowedByGeometry=True", report);
        Assert.Contains("Kind=DATE Value='" + FileWriter.Day(-1) + "' Time='09:05:00' CalibrationTipIndex=1 WristA=-22.5 WristB=90 WristC=0", report);
        Assert.Equal([PathOf("out", "WRIST1_debug.txt")], ProbeDebugDumper.DumpProbeFolder(Root, PathOf("out")));
        // Three positions, all on tip 1, match; expecting 2 positions on tips 1 and 2 fails with
        // the message below, and AssertExpectedTips throws InvalidOperationException on such a
        // mismatch.
        Assert.True(ProbeDebugDumper.CheckExpectedTips(path, 3, [1]).IsSuccess);
        var mismatch = ProbeDebugDumper.CheckExpectedTips(path, 2, [1, 2]);
        Assert.Equal("ExpectedCount=2 ActualCount=3 ExpectedIndices=[1,2] ActualIndices=[1]", mismatch.Message);
        ProbeDebugDumper.AssertExpectedTips(path, 3);
        Assert.Throws<InvalidOperationException>(() => ProbeDebugDumper.AssertExpectedTips(path, 1));
    }

    [Fact]
    public void ErrorPathsThrowOrComeBackEmpty()
    {
        // A null path list, a missing folder and a negative expected count throw; IsValid on null
        // and a visible-probe lookup with no routine and a blank probes folder give false and an
        // empty list instead.
        Assert.Throws<ArgumentNullException>(() => ParserFactory.CreateProbeParser().ParseFiles(null!));
        Assert.Throws<DirectoryNotFoundException>(() => ProbeDebugDumper.DumpProbeFolder(PathOf("missing")));
        Assert.Throws<ArgumentOutOfRangeException>(() => ProbeDebugDumper.CheckExpectedTips(PathOf("x.PRB"), -1));
        Assert.False(ParserFactory.CreateProbeParser().IsValid(null!));
        Assert.Empty(ParserFactory.GetVisibleProbes(null, " ", 13));
    }
}
