/*
 * Three-axis tip offset; ToString shows each coordinate with at most two decimals.
 */
namespace LORROTIX.Model
{
    public class TipOffset
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }

        public override string ToString() { return $"X={X:0.##}, Y={Y:0.##}, Z={Z:0.##}"; }
    }
}
