/*
 * Nominal, measured and deviation diameter values for a tip; ToString rounds each to two decimals.
 */
namespace LORROTIX.Model
{
    public class TipDiameter
    {
        public double Nominal { get; set; }

        public double Measured { get; set; }

        public double Deviation { get; set; }

        public override string ToString() { return $"Nom={Nominal:0.##}, Meas={Measured:0.##}, Dev={Deviation:0.##}"; }
    }
}
