/*
 * Reads values from a two-channel device through the SCPI base class, framing each command between
 * STX and ETX bytes. A read first checks that channel's cached unit. If the unit is Unknown, it
 * sends the channel's unit query, parses a three-digit code from the reply and looks it up in the
 * primary or secondary mapping. It then sends the channel's value query, parses a decimal from the
 * reply, and wraps it in a ScpiDataValue together with the cached unit and the caller's target
 * unit. ClearLoadedUnits empties the cache, so the next read queries units again.
 */
using Lanrelia.IO.Embedded.Protocols.SCPI;
using Lanrelia.IO.Embedded.Readers;
using Lanrelia.IO.Embedded.Units;
using Lanrelia.Infrastructure.Units;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Lanrelia.IO.Embedded.Protocols.LR_Cal
{
  public class LPC300 : Scpi
  {
    /// <summary>
    /// Units read from the device, one per channel, cached once set; each stays Unknown until a
    /// unit code matches a mapping, so the unit query repeats until then.
    /// </summary>
    private (PhysicalUnit, PhysicalPrefix)[] unit = { (PhysicalUnit.Unknown, PhysicalPrefix.Unknown), (PhysicalUnit.Unknown, PhysicalPrefix.Unknown) };

    /// <summary>
    /// Maps the unit code that channel 1 reports to a unit and prefix pair; the protected setter
    /// lets a subclass swap the table.
    /// </summary>
    public IDictionary<int, (PhysicalUnit, PhysicalPrefix)> PrimaryUnitsMapping { get; protected set; } = new Dictionary<int, (PhysicalUnit, PhysicalPrefix)>
    {
      {1, (PhysicalUnit.Millivolt, PhysicalPrefix.Unit)},
      {2, (PhysicalUnit.Millivolt, PhysicalPrefix.Milli)},
      {3, (PhysicalUnit.Nanoampere, PhysicalPrefix.Hecto)},
      {4, (PhysicalUnit.Microampere, PhysicalPrefix.Unit)},
      {5, (PhysicalUnit.Milliampere, PhysicalPrefix.Unit)},
      {6, (PhysicalUnit.Micrometer, PhysicalPrefix.Centi)},
      {7, (PhysicalUnit.Nanoampere, PhysicalPrefix.Mega)},
      {8, (PhysicalUnit.Nanoampere, PhysicalPrefix.Kilo)},
      {9, (PhysicalUnit.Nanoampere, PhysicalPrefix.Unit)},
      {10, (PhysicalUnit.Nanometer, PhysicalPrefix.Unit)},
      {11, (PhysicalUnit.Nanometer, PhysicalPrefix.Centi)},
      {12, (PhysicalUnit.Nanometer, PhysicalPrefix.Milli)},
      {13, (PhysicalUnit.Picometer, PhysicalPrefix.Unit)},
      {14, (PhysicalUnit.Millimeter, PhysicalPrefix.Unit)},
      {15, (PhysicalUnit.Micrometer, PhysicalPrefix.Milli)},
    };

    /// <summary>
    /// Same lookup for channel 2; code 2 maps to (Unknown, Unknown), so that code is stored but
    /// still counts as uncached and is queried again on every read.
    /// </summary>
    public IDictionary<int, (PhysicalUnit, PhysicalPrefix)> SecondaryUnitsMapping { get; protected set; } = new Dictionary<int, (PhysicalUnit, PhysicalPrefix)>
    {
      {1, (PhysicalUnit.Celsius, PhysicalPrefix.Unit)},
      {2, (PhysicalUnit.Unknown, PhysicalPrefix.Unknown)},
      {3, (PhysicalUnit.Percent, PhysicalPrefix.Unit)},
      {4, (PhysicalUnit.Percent, PhysicalPrefix.Unit)},
      {5, (PhysicalUnit.Percent, PhysicalPrefix.Unit)},
      {6, (PhysicalUnit.Percent, PhysicalPrefix.Unit)},
      {7, (PhysicalUnit.Kilogram, PhysicalPrefix.Milli)},
      {8, (PhysicalUnit.Kilogram, PhysicalPrefix.Milli)},
    };

    /// <summary>
    /// Keyed by channel number (1 or 2), matching the index used in GetValue.
    /// </summary>
    private readonly IDictionary<int, string> unitCommands = new Dictionary<int, string>
    {
      {1, "a03500" }, // Primary Units 
      {2, "a01100" }, //Secondary Units
    };

    /// <summary>
    /// Keyed by channel number like unitCommands; sent on every read, whether or not the unit is
    /// cached.
    /// </summary>
    private readonly IDictionary<int, string> valueCommands = new Dictionary<int, string>
    {
      {1, "c00500" }, //primary 
      {2, "c00600" }, //secondary
    };

    public LPC300(IConnection connection, ProtocolSettings settings) : base(connection, settings) { }

    public override void ClearLoadedUnits()
    {
      base.ClearLoadedUnits();
      // Resets both channel caches after the base clears its own state, so each channel's next
      // read sends its unit query first.
      unit[0] = unit[1] = (PhysicalUnit.Unknown, PhysicalPrefix.Unknown);
    }

    public override IProtocolData ReadCurrentValue(int channel, int address, PhysicalUnit targetUnit = PhysicalUnit.Unknown, PhysicalPrefix targetPrefix = PhysicalPrefix.Unknown)
    {
      // The address argument is not used; only the channel selects the commands.
      return GetValue(channel, targetUnit, targetPrefix);
    }

    public ScpiDataValue GetValue(int channel, PhysicalUnit targetUnit, PhysicalPrefix targetPrefix)
    {
      // Guards the unit[channel - 1] index and both command dictionaries, which only hold keys 1
      // and 2.
      if (channel < 1 || channel > 2)
        throw new ArgumentOutOfRangeException("channel must be between 1 and 2");

      // Each channel keeps its own cached unit.
      if (unit[channel - 1].Item1 == PhysicalUnit.Unknown)
      {
        // Takes reply bytes 7 to 9 as ASCII digits, so a reply with "005" there yields 5, which
        // maps to Milliampere on channel 1; int.Parse throws if those bytes are not digits.
        var value = GetData(unitCommands[channel], (data) =>
          int.Parse(Encoding.ASCII.GetString(data.Skip(7).Take(3).ToArray())), 3);

        // A code missing from the table leaves the cache Unknown.
        if (channel == 1 && PrimaryUnitsMapping.ContainsKey(value))
          unit[0] = PrimaryUnitsMapping[value];
        else if (channel == 2 && SecondaryUnitsMapping.ContainsKey(value))
          unit[1] = SecondaryUnitsMapping[value];
      }

      // Takes 12 reply bytes from offset 7; invariant culture makes '.' the decimal separator on
      // any locale, and NumberStyles.Float accepts surrounding spaces, a sign and an exponent.
      var currentValue = GetData(valueCommands[channel], (data) =>
        decimal.Parse(Encoding.ASCII.GetString(data.Skip(7).Take(12).ToArray()),
          NumberStyles.Float, CultureInfo.InvariantCulture), 3);

      Console.WriteLine(currentValue);

      // Source unit and prefix come from this channel's cache and may still be Unknown; the target
      // pair is passed through unchanged.
      return new ScpiDataValue(currentValue, unit[channel - 1].Item1, unit[channel - 1].Item2, targetUnit, targetPrefix);
    }

    protected override byte[] ConstructMessage(string command)
    {
      char STX = (char)0x02;
      char ETX = (char)0x03;

      // For example, "c00500" becomes 8 ASCII bytes: 0x02, the six command characters, then 0x03.
      var message = $"{STX}{command}{ETX}";

      return Encoding.ASCII.GetBytes(message);
    }
  }
}
