/*
 * One qualification record: algorithm name, calibration date as text, and a millisecond timestamp
 * that ToString does not show.
 */
namespace LORROTIX.Model
{
    public class TipQualificationInfo
    {
        public string? Algorithm { get; set; }

        public string CalibrationDateString { get; set; }

        public long CalibrationTimestampMs { get; set; }

        /// <summary>
        /// A null Algorithm concatenates as an empty string, giving " (date)".
        /// </summary>
        public override string ToString() { return this.Algorithm + " (" + CalibrationDateString + ")"; }
    }
}
