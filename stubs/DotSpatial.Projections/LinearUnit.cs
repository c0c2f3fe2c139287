// Stand-in for DotSpatial.Projections.LinearUnit: the length unit of a projection, as metres per unit.
namespace DotSpatial.Projections
{
    public class LinearUnit
    {
        public LinearUnit()
        {
            Name = "Meter";
            Meters = 1.0;
        }

        public LinearUnit(string name, double meters)
        {
            Name = name;
            Meters = meters;
        }

        /// <summary>The name of the unit, as the definition gave it.</summary>
        public string Name { get; set; }

        /// <summary>How many metres one unit holds (1.0 for geographic systems, as DotSpatial keeps it).</summary>
        public double Meters { get; set; }
    }
}
