/*
 * Wraps one reading as a physical quantity, optionally converted to a target unit and stamped with
 * the UTC time of construction. IsValid is fixed at true.
 */
using Lanrelia.Infrastructure.Units;
using Lanrelia.IO.Embedded.Units;
using System;

namespace Lanrelia.IO.Embedded.Protocols
{
    public class ModbusDataValue : IProtocolData
    {
        public PhysicalQuantity Value { get; }

        public bool IsValid => true;

        public DateTimeOffset DateTime { get; }

        #region Construction

        public ModbusDataValue(float value, PhysicalUnit unit, PhysicalPrefix prefix, 
            PhysicalUnit targetUnit = PhysicalUnit.Null, PhysicalPrefix targetPrefix = PhysicalPrefix.Null)
        {
            Value = new PhysicalQuantity(value, unit, prefix);

            // The target prefix is used only when a target unit is given; otherwise the value
            // keeps its source unit and prefix.
            if(targetUnit != PhysicalUnit.Null)
            {
                Value = Converter.Convert(Value, targetUnit, targetPrefix);
            }

            DateTime = DateTimeOffset.UtcNow;
        }
        #endregion
    }
}
