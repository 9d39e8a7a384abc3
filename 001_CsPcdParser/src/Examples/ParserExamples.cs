/*
 * Console demonstrations that each build a parser through ParserFactory, parse a file or folder,
 * and print a summary of the results. The methods stand alone and share no state. The probe
 * examples read PrbProbeInfo values such as TipPositions, ExpiredTipCount and IsWristProbe; the
 * others print assignment, routine and alignment results. Long lists are trimmed with Take.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CsPcdParser.AlignmentParser;
using CsPcdParser.AssignmentParser;
using CsPcdParser.ProbeParser;
using CsPcdParser.RoutineParser;
using CsPcdParser.Test;

namespace CsPcdParser.Examples
{
    /// <summary>
    /// Examples for the new parser architecture.
    /// Shows different use cases.
    /// </summary>
    public static class ParserExamples
    {
        /// <summary>
        /// Example 1: Simple Probe analysis
        /// </summary>
        public static void SimpleProbeAnalysis(string folderPath)
        {
            Console.WriteLine("=== Example 1: Simple Probe Analysis ===\n");

            // The calibration deltas are given in seconds, as the parameter names state; Examples
            // 3 and 6 pass the same pair.
            var parser = ParserFactory.CreateProbeParser(calibDeltaDaysInSeconds: 604800, calibDeltaHoursInSeconds: 345600);
            var infos = parser.ParseFolder(folderPath);

            Console.WriteLine($"Found Probes: {infos.Count}\n");

            foreach (var info in infos)
            {
                Console.WriteLine($"{info.ProbeName}:");
                // A probe counts as Wrist when at least one tip has both an A and a B angle; every
                // other probe, including one with no tips, is shown as Fix.
                Console.WriteLine($"  Type: {(info.IsWristProbe ? "Wrist" : "Fix")}");
                Console.WriteLine($"  Tips: {info.TipPositions.Count}");
                Console.WriteLine($"  Expired: {info.ExpiredTipCount}");
                Console.WriteLine($"  Valid: {parser.IsValid(info)}\n");
            }
        }

        /// <summary>
        /// Example 2: Only valid Probes with details
        /// </summary>
        public static void ValidProbesWithDetails(string folderPath)
        {
            Console.WriteLine("=== Example 2: Only valid Probes with details ===\n");

            // Only the day delta is set, to -1; the hour delta keeps the factory's default.
            var parser = ParserFactory.CreateProbeParser(calibDeltaDaysInSeconds: -1);
            var allInfos = parser.ParseFolder(folderPath);
            // The filter result is materialised once, so the count and the loop below don't each
            // evaluate it again.
            var validInfos = parser.FilterValid(allInfos).ToList();

            Console.WriteLine($"Valid Probes: {validInfos.Count} of {allInfos.Count}\n");

            foreach (var info in validInfos)
            {
                Console.WriteLine($"\n{info.ProbeName} ({info.FileName}):");

                // First 3 Tips
                foreach (var tip in info.TipPositions.Take(3))
                {
                    Console.Write($"  - {tip.Name}: ");

                    // Diameter and angles are nullable; unset values are left out of the line
                    // rather than printed empty.
                    if (tip.Diameter.HasValue)
                        Console.Write($"Ø{tip.Diameter:F3}mm ");

                    if (tip.AngleA.HasValue && tip.AngleB.HasValue)
                        Console.Write($"A{tip.AngleA:F1}° B{tip.AngleB:F1}° ");

                    // The status is printed for every tip, even one with no diameter or angles.
                    Console.Write($"[{tip.CalibrationStatus}]");

                    if (!string.IsNullOrWhiteSpace(tip.Nickname))
                        Console.Write($" '{tip.Nickname}'");

                    Console.WriteLine();
                }

                // Only the first three tips are printed above; e.g. 10 tips ends with "... and 7
                // more tips".
                if (info.TipPositions.Count > 3)
                    Console.WriteLine($"  ... and {info.TipPositions.Count - 3} more tips");
            }
        }

        /// <summary>
        /// Example 3: Find Probes with calibration issues
        /// </summary>
        public static void FindCalibrationIssues(string folderPath)
        {
            Console.WriteLine("=== Example 3: Find Probes with calibration issues ===\n");

            var parser = ParserFactory.CreateProbeParser(calibDeltaDaysInSeconds: 604800, calibDeltaHoursInSeconds: 345600);
            var allInfos = parser.ParseFolder(folderPath);

            // OrderByDescending is stable, so probes with equal expired counts keep their parse
            // order.
            var problemInfos = allInfos
                .Where(p => p.ExpiredTipCount > 0)
                .OrderByDescending(p => p.ExpiredTipCount)
                .ToList();

            if (problemInfos.Count == 0)
            {
                Console.WriteLine("✓ All Probes have valid calibrations!");
                return;
            }

            Console.WriteLine($"⚠ {problemInfos.Count} Probe(s) with calibration issues:\n");

            foreach (var info in problemInfos)
            {
                Console.WriteLine($"{info.ProbeName}:");
                Console.WriteLine($"  Expired: {info.ExpiredTipCount}/{info.TipPositions.Count} Tips");

                var expiredTips = info.TipPositions
                    .Where(t => t.CalibrationStatus == CalibrationStatus.Expired)
                    .ToList();

                // Shows at most three expired tips with FormattedDateTime, which prints N/A when a
                // tip has no date text.
                foreach (var tip in expiredTips.Take(3))
                {
                    Console.WriteLine($"  - {tip.Name}: {tip.FormattedDateTime}");
                }

                if (expiredTips.Count > 3)
                    Console.WriteLine($"  ... and {expiredTips.Count - 3} more expired Tips");

                Console.WriteLine();
            }
        }

        /// <summary>
        /// Example 4: Probe statistics
        /// </summary>
        public static void ProbeStatistics(string folderPath)
        {
            Console.WriteLine("=== Example 4: Probe Statistics ===\n");

            // No arguments are passed, so the factory's default calibration settings apply.
            var parser = ParserFactory.CreateProbeParser();
            var allInfos = parser.ParseFolder(folderPath);

            var totalTips = allInfos.Sum(p => p.TipPositions.Count);
            var wristCount = allInfos.Count(p => p.IsWristProbe);
            // Fix is the remainder, so every probe that isn't wrist is counted here.
            var fixCount = allInfos.Count - wristCount;
            var validCount = parser.FilterValid(allInfos).Count();

            Console.WriteLine($"Total Probes: {allInfos.Count}");
            Console.WriteLine($"  - Wrist/Articulated: {wristCount}");
            Console.WriteLine($"  - Fix/Non-Articulated: {fixCount}");
            Console.WriteLine($"  - Valid: {validCount}");
            Console.WriteLine($"\nTotal Tips: {totalTips}");

            // Guards the average and the Max/First calls, because Max throws on an empty sequence.
            if (allInfos.Count > 0)
            {
                // The cast to double makes e.g. 7 tips over 2 probes print 3.5 rather than 3.
                var avgTips = (double)totalTips / allInfos.Count;
                Console.WriteLine($"Average Tips/Probe: {avgTips:F1}");

                var maxTips = allInfos.Max(p => p.TipPositions.Count);
                // On a tie, First picks the earliest probe in parse order.
                var mostTips = allInfos.First(p => p.TipPositions.Count == maxTips);
                Console.WriteLine($"Most Tips: {maxTips} ({mostTips.ProbeName})");
            }
        }

        /// <summary>
        /// Example 5: Visible Probes for UI selection
        /// </summary>
        public static void VisibleProbesForUiSelection(
            string pcdRoutinesFolder,
            string pcdProbesPath,
            int pcdSearchOrder)
        {
            Console.WriteLine("=== Example 5: Visible Probes For UI Selection ===\n");

            // The factory resolves which probes are visible from the routines folder, the probes
            // path and the search order.
            var probes = ParserFactory.GetVisibleProbes(pcdRoutinesFolder, pcdProbesPath, pcdSearchOrder);

            Console.WriteLine($"Visible Probes: {probes.Count}\n");

            foreach (var probe in probes.Take(10))
            {
                Console.WriteLine($"{probe.ProbeName} ({probe.FileName})");

                foreach (var tip in probe.TipPositions.Take(5))
                {
                    // All three angles are printed only when all three exist, and two when A and B
                    // exist; any other mix, such as A alone, prints only the name.
                    if (tip.AngleA.HasValue && tip.AngleB.HasValue && tip.AngleC.HasValue)
                        Console.WriteLine($"  - {tip.Name} | A={tip.AngleA:F1} | B={tip.AngleB:F1} | C={tip.AngleC:F1}");
                    else if (tip.AngleA.HasValue && tip.AngleB.HasValue)
                        Console.WriteLine($"  - {tip.Name} | A={tip.AngleA:F1} | B={tip.AngleB:F1}");
                    else
                        Console.WriteLine($"  - {tip.Name}");
                }

                // At most ten probes, and five tips per probe, are printed.
                if (probe.TipPositions.Count > 5)
                    Console.WriteLine($"  ... and {probe.TipPositions.Count - 5} more tips");
            }
        }

        /// <summary>
        /// Example 6: Async Probes
        /// </summary>
        public static async Task AsyncProbeLoadingExample(string folderPath)
        {
            Console.WriteLine("=== Example 6: Async Loading (for UI) ===\n");

            var parser = ParserFactory.CreateProbeParser(calibDeltaDaysInSeconds: 604800, calibDeltaHoursInSeconds: 345600);

            Console.WriteLine("Loading Probes asynchronously...");
            // The folder is parsed through the awaited ParseFolderAsync; only the first five
            // probes are listed afterwards.
            var infos = await parser.ParseFolderAsync(folderPath);

            Console.WriteLine($"✓ {infos.Count} Probes loaded!\n");

            foreach (var info in infos.Take(5))
            {
                Console.WriteLine($"- {info.ProbeName} ({info.TipPositions.Count} Tips)");
            }
        }

        /// <summary>
        /// Example 7: Debug dump for one or many .PRB files (Probe Tips infos, Wrist-Probe Tips A/B angles)
        /// </summary>
        public static void ProbeDebugDumpExample(string prbFilePath, string? outputFolderPath = null)
        {
            Console.WriteLine("=== Example 7: Probe Debug Dumper ===\n");

            // Dump one file
            string dumpFile = ProbeDebugDumper.DumpProbeFile(prbFilePath);
            Console.WriteLine($"Single dump created: {dumpFile}");

            // Or dump all .PRB files in a folder
            var folderFiles = ProbeDebugDumper.DumpProbeFolder(Path.GetDirectoryName(prbFilePath) ?? string.Empty, outputFolderPath);
            // The folder pass uses the directory of prbFilePath, so it also covers that file; when
            // GetDirectoryName returns null, an empty string is passed on.
            Console.WriteLine($"Folder dumps created: {folderFiles.Count}");

            foreach (var path in folderFiles.Take(5))
            {
                Console.WriteLine($"- {path}");
            }
        }

        /// <summary>
        /// Example 8: Parse .PRG and read assignment variable values directly
        /// </summary>
        public static void AssignmentValuesFromPrg(string prgFilePath)
        {
            Console.WriteLine("=== Example 8: Assignment Values From PRG ===\n");

            var parser = ParserFactory.CreateAssignmentParser();
            // The parsed assignments are printed as NAME = value, in the order the parser returned
            // them.
            AssignmentInfo info = parser.ParseFile(prgFilePath);

            Console.WriteLine($"Assignments: {info.AssignmentCount}\n");
            foreach (var assignment in info.Assignments)
            {
                Console.WriteLine($"{assignment.Name} = {assignment.Value}");
            }
        }

        /// <summary>
        /// Example 9: Parse .PRG and inspect Probe usage and selected Tips
        /// </summary>
        public static void RoutineProbeUsage(string folderPath)
        {
            Console.WriteLine("=== Example 9: Routine Probe Usage ===\n");

            var parser = ParserFactory.CreateRoutineParser();
            // Each routine result carries its own probe and tip counts, printed before the probe
            // lines.
            var infos = parser.ParseFolder(folderPath);

            Console.WriteLine($"Found Routines: {infos.Count}\n");

            foreach (var info in infos)
            {
                Console.WriteLine($"{info.FileName}: {info.ProbeCount} Probe(s), {info.TipCount} Tip(s)");

                // The order of Probes.Values depends on the dictionary type that RoutineParser uses.
                foreach (var probe in info.Probes.Values)
                {
                    // The tips of each probe are joined with commas on one line.
                    Console.WriteLine($"  - {probe.Name} ({(probe.IsWrist ? "Wrist" : "Fix")}): {string.Join(", ", probe.Tips)}");
                }
            }
        }

        /// <summary>
        /// Example 10: Visible Alignments for UI selection
        /// </summary>
        public static void VisibleAlignmentsForUiSelection(
            string pcdRoutinesFolder,
            string pcdAlignmentsPath,
            int pcdSearchOrder)
        {
            Console.WriteLine("=== Example 10: Visible Alignments For UI Selection ===\n");

            // Returns file paths rather than parsed alignments, so only names and paths are
            // printed.
            var alignments = ParserFactory.GetVisibleAlignments(
                pcdRoutinesFolder,
                pcdAlignmentsPath,
                pcdSearchOrder);

            Console.WriteLine($"Visible Alignments: {alignments.Count}\n");

            foreach (var path in alignments.Take(10))
            {
                // Prints each file name next to its full path, for at most ten entries.
                Console.WriteLine($"{Path.GetFileName(path)} ({path})");
            }
        }

        /// <summary>
        /// Example 11: Parse .ALN Alignments
        /// </summary>
        public static void AlignmentParsingExample(string folderPath)
        {
            Console.WriteLine("=== Example 11: Alignment Parsing ===\n");

            var parser = ParserFactory.CreateAlignmentParser();
            var infos = parser.ParseFolder(folderPath);

            Console.WriteLine($"Found Alignments: {infos.Count}\n");

            foreach (var info in infos)
            {
                Console.WriteLine($"{info.FileName}: {info.Name}");
                // The count comes first, then every raw value joined with commas.
                Console.WriteLine($"  Raw values ({info.RawValues.Count}): {string.Join(", ", info.RawValues)}");
            }
        }
    }
}
