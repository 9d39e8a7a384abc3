// Runs the library's own examples (CsPcdParser.Examples.ParserExamples) once each on a folder that
// holds probes/, routines/ and alignments/, such as samples/.
using CsPcdParser.Examples;

if (args.Length == 0)
{
    Console.WriteLine("Usage: dotnet run --project 001_CsPcdParser/example -- <folder with probes/, routines/ and alignments/>");
    return 1;
}

string probes = Path.Combine(args[0], "probes");
string routines = Path.Combine(args[0], "routines");
string alignments = Path.Combine(args[0], "alignments");
string firstProbeFile = Directory.EnumerateFiles(probes, "*.PRB").Order(StringComparer.OrdinalIgnoreCase).First();
string firstRoutineFile = Directory.EnumerateFiles(routines, "*.PRG").Order(StringComparer.OrdinalIgnoreCase).First();

ParserExamples.SimpleProbeAnalysis(probes);
ParserExamples.ValidProbesWithDetails(probes);
ParserExamples.FindCalibrationIssues(probes);
ParserExamples.ProbeStatistics(probes);
// 13: the probes folder first, then the routine folder.
ParserExamples.VisibleProbesForUiSelection(routines, probes, 13);
await ParserExamples.AsyncProbeLoadingExample(probes);
ParserExamples.ProbeDebugDumpExample(firstProbeFile);
ParserExamples.AssignmentValuesFromPrg(firstRoutineFile);
ParserExamples.RoutineProbeUsage(routines);
// 6 (bits 2 and 4) reads as 23: the routine folder first, then the alignments folder.
ParserExamples.VisibleAlignmentsForUiSelection(routines, alignments, 6);
ParserExamples.AlignmentParsingExample(alignments);
return 0;
