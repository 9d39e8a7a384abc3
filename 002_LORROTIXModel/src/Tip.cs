/*
 * Tip data grouping diameter, offset, joint angles, qualification state and history, with a name
 * derived from number and joints unless set explicitly.
 */
using System;
using System.Collections.Generic;

namespace LORROTIX.Model
{
    public class Tip
    {
        private string? _name;

        public string? Id { get; set; }

        public int Number { get; set; }

        public TipDiameter Diameter { get; set; } = new();

        public TipOffset Offset { get; set; } = new();

        public TipJoints Joints { get; set; } = new();

        public bool IsQualified { get; set; }

        public IReadOnlyList<TipQualificationInfo> Qualifications { get; set; } = Array.Empty<TipQualificationInfo>();

        /// <summary>
        /// Setting null brings back the derived default name.
        /// </summary>
        public string Name { get => _name ?? DefaultName(); set => _name = value; }

        private string DefaultName()
        {
            if (this.Joints == null)
                return $"T{this.Number}";

            // The "0.##" format keeps up to two decimals and drops trailing zeros, e.g. Number 3,
            // A 45, B 90.5 gives "T3A45B90.5".
            return $"T{this.Number}A{this.Joints.A:0.##}B{this.Joints.B:0.##}";
        }

        public override string ToString() { return $"{this.Name} Qualified={IsQualified}"; }
    }
}
