/*
 * Wraps the static ProbeParser behind ParserBase<PrbProbeInfo>. The two calibration deltas are
 * stored once, so every ParseFile and ParseFolder call forwards the same pair.
 */
using System.Collections.Generic;

namespace CsPcdParser.ProbeParser
{
    /// <summary>
    /// Parser-Adapter for Probe (.PRB) files.
    /// </summary>
    public sealed class ProbeParserAdapter : ParserBase<PrbProbeInfo>
    {
        /// <summary>
        /// Set only in the constructor, so an instance cannot be reconfigured afterwards.
        /// </summary>
        private readonly int _calibDeltaDaysInSeconds;
        private readonly int _calibDeltaHoursInSeconds;

        /// <summary>
        /// Both values are passed unchanged to ProbeParser, with -1 as the default.
        /// </summary>
        public ProbeParserAdapter(int calibDeltaDaysInSeconds = -1, int calibDeltaHoursInSeconds = -1)
        {
            _calibDeltaDaysInSeconds = calibDeltaDaysInSeconds;
            _calibDeltaHoursInSeconds = calibDeltaHoursInSeconds;
        }

        public override PrbProbeInfo ParseFile(string filePath)
        {
            return ProbeParser.ParseFile(filePath, _calibDeltaDaysInSeconds, _calibDeltaHoursInSeconds);
        }

        public override IReadOnlyList<PrbProbeInfo> ParseFolder(string folderPath)
        {
            return ProbeParser.ParseFolder(folderPath, _calibDeltaDaysInSeconds, _calibDeltaHoursInSeconds);
        }

        /// <summary>
        /// A null result counts as invalid; otherwise PrbProbeInfo.IsValid decides.
        /// </summary>
        public override bool IsValid(PrbProbeInfo result)
        {
            return result?.IsValid == true;
        }
    }
}
