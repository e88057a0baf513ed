/*
 * A reading from a protocol: a physical quantity, whether it is valid, and when it was taken.
 */
using Lanrelia.Infrastructure.Units;
using System;

namespace Lanrelia.IO.Embedded.Protocols
{
    public interface IProtocolData
    {
        PhysicalQuantity Value { get; }
        bool IsValid { get; }
        DateTimeOffset DateTime { get; }
    }
}
