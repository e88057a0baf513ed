using Lanrelia.IO.Embedded.Units;

namespace Lanrelia.Infrastructure.Units
{
    /// <summary>
    /// A number with its unit and prefix.
    /// </summary>
    public class PhysicalQuantity
    {
        public PhysicalQuantity(double value, PhysicalUnit unit, PhysicalPrefix prefix)
        {
            Value = value;
            Unit = unit;
            Prefix = prefix;
        }

        public double Value { get; }
        public PhysicalUnit Unit { get; }
        public PhysicalPrefix Prefix { get; }

        public override string ToString() => $"{Value} {Prefix} {Unit}";
    }
}
