/*
 * Three calibration states; None is the enum's default value.
 */
namespace CsPcdParser.ProbeParser;

public enum CalibrationStatus { None, OK, Expired }
