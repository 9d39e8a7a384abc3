/*
 * Checks the model types' naming and text rules, then runs every ParserExamples method on files
 * written into the test folder and searches the captured console output. The examples get the same
 * folder layout and search orders (13 and 6) as the example program, so the lines asserted here
 * are ones that program prints for these files.
 */
using CsPcdParser.Examples;
using LORROTIX.Model;

namespace CsPcdParser.Tests;

public sealed class ModelAndExampleTests : TempFolderTest
{
    [Fact]
    public void TipNamesItselfUntilAssignedAndProbeShowsItsTips()
    {
        var tip = new Tip { Number = 2, Joints = new TipJoints { A = 90, B = -45 }, IsQualified = true };
        var plain = new Tip { Number = 3, Joints = null! };
        var probe = new Probe { Id = "P1", SensorType = "TP20", Tips = [tip, plain] };

        // A tip with joints names itself from its number and A and B joints; without joints it is
        // just T and its number; an assigned name wins until it is set back to null.
        Assert.Equal("T2A90B-45", tip.Name);
        Assert.Equal("T3", plain.Name);
        Assert.Equal("P1, TP20, Tips=[T2A90B-45 Qualified=True, T3 Qualified=False]", probe.ToString());
        tip.Name = "FRONT";
        Assert.Equal("FRONT", tip.Name);
        tip.Name = null!;
        Assert.Equal("T2A90B-45", tip.Name);
        Assert.Equal(ProbeLoadOptions.Diameter | ProbeLoadOptions.Offset, ProbeLoadOptions.GeometryOnly);
        Assert.Equal(" (01/02/26)", new TipQualificationInfo { CalibrationDateString = "01/02/26" }.ToString());
    }

    [Fact]
    public async Task ExamplesPrintValuesFromTheFiles()
    {
        string probe = FileWriter.WristProbe(PathOf("probes", "WRIST1.PRB"));
        FileWriter.FixedProbe(PathOf("probes", "FIXED1.PRB"));
        string routine = FileWriter.Routine(PathOf("routines", "R1.PRG"));
        FileWriter.Alignment(PathOf("alignments", "A.ALN"), "PLANE_1", 1.5);
        // Console output goes into a StringWriter, and the finally block restores the old writer
        // even when an example throws, so later tests still write to the real console.
        var output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try
        {
            ParserExamples.SimpleProbeAnalysis(PathOf("probes"));
            ParserExamples.ValidProbesWithDetails(PathOf("probes"));
            ParserExamples.FindCalibrationIssues(PathOf("probes"));
            ParserExamples.ProbeStatistics(PathOf("probes"));
            ParserExamples.VisibleProbesForUiSelection(PathOf("routines"), PathOf("probes"), 13);
            await ParserExamples.AsyncProbeLoadingExample(PathOf("probes"));
            ParserExamples.ProbeDebugDumpExample(probe);
            ParserExamples.AssignmentValuesFromPrg(routine);
            ParserExamples.RoutineProbeUsage(PathOf("routines"));
            ParserExamples.VisibleAlignmentsForUiSelection(PathOf("routines"), PathOf("alignments"), 6);
            ParserExamples.AlignmentParsingExample(PathOf("alignments"));
        }
        finally
        {
            Console.SetOut(console);
        }

        string text = output.ToString();
        // Two probe files were written, WRIST1 and FIXED1, and WRIST1's routine view lists only
        // T1A0B0 and T1A90B180, the two tips R1.PRG uses.
        Assert.Contains("Found Probes: 2", text);
        Assert.Contains("  - T1A-22.5B90 | A=-22.5 | B=90.0 | C=0.0", text);
        Assert.Contains("Folder dumps created: 2", text);
        Assert.Contains("TIPVAR = TIP2", text);
        Assert.Contains("  - WRIST1 (Wrist): T1A0B0, T1A90B180", text);
        Assert.Contains("A.ALN: PLANE_1", text);
    }
}
