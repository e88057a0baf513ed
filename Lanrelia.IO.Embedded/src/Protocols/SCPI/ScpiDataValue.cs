/*
 * Wraps a decimal reading with its unit and prefix as a PhysicalQuantity and stamps the UTC
 * creation time. It converts only when a target unit is given, and it always reports itself valid.
 */
using Lanrelia.Infrastructure.Units;
using Lanrelia.IO.Embedded.Units;
using System;

namespace Lanrelia.IO.Embedded.Protocols.SCPI
{
    public class ScpiDataValue : IProtocolData
    {
        public ScpiDataValue(decimal value, PhysicalUnit unit, PhysicalPrefix prefix, PhysicalUnit targetUnit = PhysicalUnit.None, PhysicalPrefix targetPrefix = PhysicalPrefix.None)
        {
            // The cast to double can drop digits a decimal holds beyond about 15 significant
            // figures.
            Value = new PhysicalQuantity((double)value, unit, prefix);

            // With targetUnit None, targetPrefix is ignored too.
            if (targetUnit != PhysicalUnit.None)
                Value = Converter.Convert(Value, targetUnit, targetPrefix);

            DateTime = DateTimeOffset.UtcNow;
        }

        public PhysicalQuantity Value { get; private set; }
        public bool IsValid => true;
        public DateTimeOffset DateTime { get; private set; }
        public string Prefix => string.Empty;
    }
}
