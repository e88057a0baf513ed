/*
 * Decodes one raw measurement frame into a numeric value with unit and prefix, plus zero, peak and
 * low-battery flags. Parse tells two layouts apart by length and by fixed bytes at set offsets. A
 * 21-byte frame carries its unit as text, looked up in unitsNames. A 19-byte frame carries it as a
 * single digit, looked up in unitsMapping. Each constructor stores its lookup table, puts Parse's
 * verdict in IsValid, then passes Value through Converter.Convert with the requested target unit
 * and prefix.
 */
using Lanrelia.Infrastructure.Units;
using Lanrelia.IO.Embedded.Units;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Lanrelia.IO.Embedded.Protocols.LR_Cal
{
    public class LrCalDataValue : IProtocolData, IValid
    {

        /// <summary>
        /// Byte expected at each offset of a 19-byte frame; Parse accepts that layout only when
        /// every listed position matches.
        /// </summary>
        private static Dictionary<int, byte> controlValues = new Dictionary<int, byte>
        {
            {9, 0x20},
            {11, 0x20},
            {14, 0x20},
            {17, 0x20},
            {18, 0x0D}
        };

        /// <summary>
        /// The same check for the 21-byte layout: offsets 0 to 2 form a fixed header and offset 20
        /// a fixed terminator.
        /// </summary>
        private static Dictionary<int, byte> lhmControlValues = new Dictionary<int, byte>()
        {
            {0, 0x24}, // '$'
            {1, 0x70}, // 'p'
            {2, 0x30}, // '0'
            {20, 0x0D },
        };

        /// <summary>
        /// Each constructor sets only one of these; the 19-byte path of Parse reads unitsMapping
        /// and the 21-byte path reads unitsNames.
        /// </summary>
        private readonly IDictionary<int, (PhysicalUnit, PhysicalPrefix)> unitsMapping;
        private readonly IDictionary<string, (PhysicalUnit, PhysicalPrefix)> unitsNames;

        public LrCalDataValue(byte[] data, IDictionary<int, (PhysicalUnit, PhysicalPrefix)> unitsMapping, PhysicalUnit targetUnit = PhysicalUnit.None, PhysicalPrefix targetPrefix = PhysicalPrefix.None)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            this.unitsMapping = unitsMapping ?? throw new ArgumentNullException(nameof(unitsMapping));

            // Parse runs before conversion so Converter always gets a quantity, the zero
            // placeholder when the frame is rejected.
            IsValid = Parse(data);
            Value = Converter.Convert(Value, targetUnit, targetPrefix);
        }

        public LrCalDataValue(byte[] data, IDictionary<string, (PhysicalUnit, PhysicalPrefix)> unitsNames, PhysicalUnit targetUnit = PhysicalUnit.None, PhysicalPrefix targetPrefix = PhysicalPrefix.None)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            this.unitsNames = unitsNames ?? throw new ArgumentNullException(nameof(unitsNames));

            IsValid = Parse(data);
            Console.WriteLine(this.Value.Unit);
            Value = Converter.Convert(Value, targetUnit, targetPrefix);
            Console.WriteLine(this.Value.Unit);
        }

        public bool IsValid { get; private set; }
        public bool ZeroStatus { get; private set; }
        public PeakMode PeakMode { get; private set; }
        public bool LowBattery { get; private set; }
        public PhysicalQuantity Value { get; private set; }
        public DateTimeOffset DateTime { get; private set; }
        public string Prefix => string.Empty;

        private bool Parse(byte[] data)
        {
            // The timestamp is taken in UTC when parsing starts, so rejected frames get one too.
            DateTime = DateTimeOffset.UtcNow;

            (PhysicalUnit, PhysicalPrefix) result = (PhysicalUnit.None, PhysicalPrefix.None);
            double startValue = 0;
            // The length test comes first, so && stops before All can index past the end of a
            // shorter array.
            if (data.Length == 21 && lhmControlValues.Keys.All(x => data[x] == lhmControlValues[x]))
            { // lhm16
                // Offsets 3 to 9 hold the number as text; invariant culture makes '.' the decimal
                // separator, e.g. " 12.345" gives 12.345, and non-numeric text throws
                // FormatException.
                startValue = double.Parse(Encoding.ASCII.GetString(data.Skip(3).Take(7).ToArray()),
                                                       NumberStyles.Float,
                                                       CultureInfo.InvariantCulture);
                // Offsets 10 to 15 hold the padded unit name; both sides are upper-cased so
                // matching ignores case, and an unknown name leaves unit and prefix None.
                string unitString = Encoding.ASCII.GetString(data.Skip(10).Take(6).ToArray()).Trim().ToUpperInvariant();
                Console.WriteLine(unitString);
                var key = unitsNames.Keys.FirstOrDefault(x => x.ToUpperInvariant() == unitString);
                if (key != null)
                {
                    result = unitsNames[key];
                    Console.WriteLine(result);
                }

                ZeroStatus = data[17] == 90;

                // This layout reports only a positive peak or none.
                if (data[19] == 112)
                {
                    PeakMode = PeakMode.Positive;
                }
                else
                {
                    PeakMode = PeakMode.None;
                }

                LowBattery = data[20] == 66;
                Value = new PhysicalQuantity(startValue, result.Item1, result.Item2);

                return true;
            }else if (data.Length == 19 && controlValues.Keys.All(x => data[x] == controlValues[x]))
            {
                // Here the number sits at offsets 0 to 6 and the unit code is the single character
                // at offset 8.
                startValue = double.Parse(Encoding.ASCII.GetString(data.Take(7).ToArray()),
                                                                   NumberStyles.Float,
                                                                   CultureInfo.InvariantCulture);

                // int.Parse throws FormatException when that character isn't a digit.
                int unit = int.Parse($"{(char)data[8]}");

                // Unknown codes keep unit and prefix None rather than rejecting the frame.
                if (unitsMapping.ContainsKey(unit))
                {
                    result = unitsMapping[unit];
                }

                ZeroStatus = data[10] == 90;

                if (data[12] == 112)
                {
                    // If byte 13 matches neither value, PeakMode keeps what it held, the enum
                    // default on a new instance.
                    if (data[13] == 43)
                    {
                        PeakMode = PeakMode.Positive;
                    }
                    if (data[13] == 45)
                    {
                        PeakMode = PeakMode.Negative;
                    }
                }
                else
                {
                    PeakMode = PeakMode.None;
                }

                // Both status bytes must match for the low-battery flag.
                LowBattery = data[15] == 76 && data[16] == 66;
                Value = new PhysicalQuantity(startValue, result.Item1, result.Item2);

                return true;
            }
            // Neither layout matched: Value becomes zero with no unit, IsValid becomes false and
            // the flags keep their defaults.
            Value = new PhysicalQuantity(0, PhysicalUnit.None, PhysicalPrefix.None);
            return false;
        }
    }
}
