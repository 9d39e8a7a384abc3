/*
 * Checks through ParserFactory which probe and alignment files two folders expose for a
 * search-order value, and how the ALN parser reads names and values. Each test writes its files
 * into its own temporary folder from TempFolderTest.
 */
using CsPcdParser.AlignmentParser;

namespace CsPcdParser.Tests;

public sealed class SearchOrderTests : TempFolderTest
{
    [Fact]
    public void VisibleProbesFollowTheSearchOrder()
    {
        // The two SAME files differ only in case, and their headers SAME_R and SAME_P show which
        // folder's copy wins.
        FileWriter.FixedProbe(PathOf("routines", "SAME.PRB"), "SAME_R");
        FileWriter.FixedProbe(PathOf("probes", "same.prb"), "SAME_P");
        FileWriter.FixedProbe(PathOf("routines", "ROUT.PRB"), "ROUT");
        FileWriter.FixedProbe(PathOf("probes", "PROB.PRB"), "PROB");
        string[] Visible(int order) =>
            ParserFactory.GetVisibleProbes(PathOf("routines"), PathOf("probes"), order).Select(probe => probe.ProbeName).ToArray();

        // Order 13 lets the probes copy win and 23 the routines copy, while 1 lists only routines
        // and 0 only probes.
        Assert.Equal(["PROB", "ROUT", "SAME_P"], Visible(13));
        Assert.Equal(["PROB", "ROUT", "SAME_R"], Visible(23));
        Assert.Equal(Visible(13), Visible(24));
        Assert.Equal(["ROUT", "SAME_R"], Visible(1));
        Assert.Equal(["PROB", "SAME_P"], Visible(0));
    }

    [Fact]
    public void VisibleAlignmentsFollowTheSearchOrderBits()
    {
        string local = FileWriter.Alignment(PathOf("routines", "A.ALN"), "A", 1);
        FileWriter.Alignment(PathOf("shared", "A.ALN"), "A", 2);
        string shared = FileWriter.Alignment(PathOf("shared", "B.ALN"), "B", 3);

        // Here 6 lets the local A.ALN hide the shared one, 5 keeps only routines and 3 keeps only
        // the shared folder.
        Assert.Equal([local, shared], ParserFactory.GetVisibleAlignments(PathOf("routines"), PathOf("shared"), 6));
        Assert.Equal([local], ParserFactory.GetVisibleAlignments(PathOf("routines"), PathOf("shared"), 5));
        Assert.Equal([PathOf("shared", "A.ALN"), shared], ParserFactory.GetVisibleAlignments(PathOf("routines"), PathOf("shared"), 3));
    }

    [Fact]
    public void AlignmentParserReadsNameAndValues()
    {
        string path = FileWriter.Alignment(PathOf("X.ALN"), "PLANE_1", 1.5, -2, 0);
        // The marker starts at byte 0 rather than 12, so parsing yields an empty name and no
        // values, and FilterValid drops the file.
        string broken = new FileWriter().Token("NO_MARKER_AT_12").Write(PathOf("Y.ALN"));
        var parser = ParserFactory.CreateAlignmentParser();

        AlnAlignmentInfo info = parser.ParseFile(path);
        AlnAlignmentInfo empty = parser.ParseFile(broken);

        Assert.Equal(("X.ALN", "PLANE_1"), (info.FileName, info.Name));
        Assert.Equal([1.5, -2, 0], info.RawValues);
        Assert.Equal((string.Empty, 0), (empty.Name, empty.RawValues.Count));
        Assert.Equal([info.Name], parser.FilterValid(parser.ParseFolder(Root)).Select(alignment => alignment.Name));
    }
}
