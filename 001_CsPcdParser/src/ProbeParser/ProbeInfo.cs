using System;
using System.Collections.Generic;
using System.Globalization;

namespace CsPcdParser.ProbeParser
{
    /// <summary>
    /// Result structure for .PRB files.
    /// Contains all information about a measurement tip.
    /// </summary>
    public class PrbProbeInfo
    {
        /// <summary>
        /// Name of the Probe file (without path)
        /// </summary>
        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// Name of the Probe (from the file header)
        /// </summary>
        public string ProbeName { get; set; } = string.Empty;

        /// <summary>
        /// List of TIP names (10 per probe)
        /// </summary>
        public List<string> TipItemNames { get; set; } = new();

        /// <summary>
        /// List of measurement dates with times
        /// </summary>
        public List<string> SavedDateTimes { get; set; } = new();

        /// <summary>
        /// All TIP positions with parameters
        /// </summary>
        public List<PrbTipPosition> TipPositions { get; set; } = new();

        /// <summary>
        /// Probe usable with the parsed data?
        /// True if any tip has a diameter or an A/B angle, or the probe holds more than one tip.
        /// </summary>
        public bool IsValid => TipPositions.Any(tip => tip.Diameter.HasValue) ||
                              TipPositions.Any(tip => tip.AngleA.HasValue || tip.AngleB.HasValue) ||
                              TipPositions.Count > 1;

        /// <summary>
        /// Is this a wrist Probe? (A and B angles available)
        /// </summary>
        public bool IsWristProbe => TipPositions.Any(tip => tip.AngleA.HasValue && tip.AngleB.HasValue);

        /// <summary>
        /// Number of calibration-expired tips.
        /// </summary>
        public int ExpiredTipCount => TipPositions.Count(tip => tip.CalibrationStatus == CalibrationStatus.Expired);

        /// <summary>
        /// Number of calibration-valid tips.
        /// </summary>
        public int ValidTipCount => TipPositions.Count(tip => tip.CalibrationStatus == CalibrationStatus.OK);

        /// <summary>
        /// The counts are recomputed on each call, because ExpiredTipCount and ValidTipCount
        /// enumerate TipPositions.
        /// </summary>
        public override string ToString()
        {
            return $"{ProbeName}, Tips: {TipPositions.Count}, ExpiredTips: {ExpiredTipCount}, ValidTips: {ValidTipCount}, IsWristProbe: {IsWristProbe}";
        }
    }

    /// <summary>
    /// Tip offset to the rotation center (only relevant for wrist Probes).
    /// </summary>
    public sealed class TipOffset
    {
        /// <summary>
        /// Each axis is nullable so that an offset that was not read can be told apart from a real
        /// 0.
        /// </summary>
        public double? X { get; set; }
        public double? Y { get; set; }
        public double? Z { get; set; }
    }

    /// <summary>
    /// Position and parameters of a tip in the Probe.
    /// </summary>
    public class PrbTipPosition
    {
        /// <summary>
        /// Tip name (e.g. TIP 1, TIP 2, ...)
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Stylus name (e.g. TIP D4 B0)
        /// </summary>
        public string StylusName { get; set; } = string.Empty;

        /// <summary>
        /// Tip-Offset (X,Y,Z) - only useful for Wrist-Probes
        /// </summary>
        public TipOffset Offset { get; set; } = new();

        /// <summary>
        /// A-angle for Wrist-Probes (degrees). null = not defined/unused.
        /// </summary>
        public double? AngleA { get; set; }

        /// <summary>
        /// B-angle for Wrist-Probes (degrees). null = not defined/unused.
        /// </summary>
        public double? AngleB { get; set; }

        /// <summary>
        /// C-angle (in PRB mostly 0). null = not defined/unused.
        /// </summary>
        public double? AngleC { get; set; }

        /// <summary>
        /// Tips without an A angle get double.MaxValue, so they sort after every tip that has one
        /// when ordering ascending.
        /// </summary>
        public double SortA => AngleA ?? double.MaxValue;
        /// <summary>
        /// Same rule as SortA: a missing B angle sorts last.
        /// </summary>
        public double SortB => AngleB ?? double.MaxValue;
        /// <summary>
        /// Same rule as SortA: a missing C angle sorts last.
        /// </summary>
        public double SortC => AngleC ?? double.MaxValue;

        /// <summary>
        /// TIP number (1-10) if extractable from the name.
        /// </summary>
        public int? TipIndex { get; set; }

        /// <summary>
        /// A tip whose number could not be extracted sorts after all numbered tips, so TIP 1..TIP
        /// 10 come first.
        /// </summary>
        public int SortIndex => TipIndex ?? int.MaxValue;

        /// <summary>
        /// One-based index of the connection the tip sits on, if read from the file.
        /// </summary>
        public int? ConnectionIndex { get; set; }

        /// <summary>
        /// Probe diameter (mm). Can sometimes be zero (not measured).
        /// </summary>
        public double? Diameter { get; set; }

        /// <summary>
        /// Measurement date of this TIP (MM/DD/YY or empty)
        /// </summary>
        public string DateText { get; set; } = string.Empty;

        /// <summary>
        /// Measurement time from the file (HH:MM:SS or empty)
        /// </summary>
        public string? TimeText { get; set; }

        /// <summary>
        /// Formatted date and time "MM/DD/YY HH:MM:SS"
        /// </summary>
        public string FormattedDateTime
        {
            // Returns "N/A" when there is no date. Returns the date alone when there is no time.
            // Example: "03/14/24" and "08:30:00" give "03/14/24 08:30:00".
            get
            {
                if (string.IsNullOrWhiteSpace(DateText))
                    return "N/A";

                if (string.IsNullOrWhiteSpace(TimeText))
                    return DateText;

                return DateText + " " + TimeText;
            }
        }

        /// <summary>
        /// Pre-parsed calibration DateTime (includes time when present). Null if cannot parse.
        /// </summary>
        public DateTime? CalibrationDateTime
        {
            // Works on every access and keeps nothing. A date that does not match MM/dd/yy exactly
            // gives null. A time that is missing or unparsable falls back to midnight of the date.
            get
            {
                if (string.IsNullOrWhiteSpace(DateText))
                    return null;

                // The two-digit year is resolved by the invariant culture's calendar rule.
                // "03/14/24" gives 2024-03-14.
                if (!DateTime.TryParseExact(DateText, "MM/dd/yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                    return null;

                if (string.IsNullOrWhiteSpace(TimeText))
                    return d.Date;

                // A bad time does not discard the valid date. The result is still the date at
                // 00:00.
                if (!DateTime.TryParseExact(TimeText, "HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
                    return d.Date;

                // Only the time-of-day part of t is used. TryParseExact also gives t today's date,
                // and that date is dropped here.
                return d.Date.Add(t.TimeOfDay);
            }
        }

        /// <summary>
        /// Calibration state seen from the current parser configuration.
        /// </summary>
        public CalibrationStatus CalibrationStatus { get; set; }

        /// <summary>
        /// Optional nickname of the tip (if stylus name exists)
        /// </summary>
        public string Nickname { get; set; } = string.Empty;

        /// <summary>
        /// Diameter and TipIndex print as empty text when null.
        /// </summary>
        public override string ToString()
        {
            return $"{Name}, TipIndex: {TipIndex}, Ø {Diameter}, DateTime: {FormattedDateTime}, Nickname: {Nickname}, CalibrationStatus: {CalibrationStatus}";
        }
    }
}
