/*
 * Declares what a device protocol provides: reading a channel's current value, optionally in a
 * target unit, and forgetting cached units.
 */
using Lanrelia.IO.Embedded.Units;
using Lanrelia.Infrastructure.Units;

namespace Lanrelia.IO.Embedded.Protocols
{
  public interface IProtocol
  {
    IProtocolData ReadCurrentValue(int channel, int address, PhysicalUnit targetUnit = PhysicalUnit.Unknown, 
      PhysicalPrefix targetPrefix = PhysicalPrefix.Unknown);
    void ClearLoadedUnits();
  }
}
