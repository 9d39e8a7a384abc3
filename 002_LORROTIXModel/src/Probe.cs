/*
 * Mutable probe record with identifiers, sensor type, fast-cal flags and its tips; ToString
 * summarises the probe by joining each tip's own ToString.
 */
using System.Collections.Generic;
using System.Linq;

namespace LORROTIX.Model
{
    public class Probe
    {
        public string? Id { get; set; }

        public string? AssemblyName { get; set; }

        public string SensorType { get; set; }

        public string ToolAssemblyId { get; set; }

        public string MachineAssemblyId { get; set; }

        public bool IsFastCal { get; set; }

        public bool IsFastCalEnabled { get; set; }

        /// <summary>
        /// Starts as an empty list, so ToString prints "Tips=[]" rather than failing when no tips
        /// are added.
        /// </summary>
        public List<Tip> Tips { get; set; } = new();

        public override string ToString() { return $"{this.Id}, {this.SensorType}, Tips=[{string.Join(", ", this.Tips)}]"; }
    }
}
