/*
 * Bit flags choosing which tip data to load; the values combine with bitwise OR.
 */
using System;

#nullable disable

namespace LORROTIX.Model;

[Flags]
public enum ProbeLoadOptions
{
 None= 0x00000,
 Diameter= 0x00001,
 Offset= 0x00002,
 QualificationInfos= 0x00004,
 IsQualified= 0x00008,
 /// <summary>
 /// Shorthand that combines Diameter and Offset (value 3).
 /// </summary>
 GeometryOnly = Diameter | Offset,
 All = Diameter | Offset | QualificationInfos | IsQualified,
}
