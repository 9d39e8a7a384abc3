using System.Collections.Generic;

namespace CsPcdParser.ProbeParser
{
    /// <summary>
    /// Parser-Adapter for Probe (.PRB) files.
    /// </summary>
    public sealed class ProbeParserAdapter : ParserBase<PrbProbeInfo>
    {
        private readonly int _calibDeltaFromTodayInDays;
        private readonly int _calibDeltaInProbeFileInHours;

        /// <summary>
        /// Both values are passed unchanged to ProbeParser, with -1 as the default. The field names
        /// and parameter names describe different units, so check ProbeParser before changing
        /// either one.
        /// </summary>
        public ProbeParserAdapter(int calibDeltaDaysInSeconds = -1, int calibDeltaHoursInSeconds = -1)
        {
            _calibDeltaFromTodayInDays = calibDeltaDaysInSeconds;
            _calibDeltaInProbeFileInHours = calibDeltaHoursInSeconds;
        }

        public override PrbProbeInfo ParseFile(string filePath)
        {
            return ProbeParser.ParseFile(filePath, _calibDeltaFromTodayInDays, _calibDeltaInProbeFileInHours);
        }

        public override IReadOnlyList<PrbProbeInfo> ParseFolder(string folderPath)
        {
            return ProbeParser.ParseFolder(folderPath, _calibDeltaFromTodayInDays, _calibDeltaInProbeFileInHours);
        }

        /// <summary>
        /// A null result counts as invalid and does not throw.
        /// </summary>
        public override bool IsValid(PrbProbeInfo result)
        {
            return result?.IsValid == true;
        }
    }
}
