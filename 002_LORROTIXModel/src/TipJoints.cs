/*
 * Two joint values A and B, which also feed the tip's default name.
 */
namespace LORROTIX.Model
{
    public class TipJoints
    {
        public double A { get; set; }

        public double B { get; set; }

        public override string ToString() { return $"A={A:0.##}, B={B:0.##}"; }
    }
}
