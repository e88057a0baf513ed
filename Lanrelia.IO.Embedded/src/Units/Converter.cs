using Lanrelia.Infrastructure.Units;
using System;
using System.Collections.Generic;

namespace Lanrelia.IO.Embedded.Units
{
    /// <summary>
    /// Converts quantities between units of one physical value. Each unit has a factor to, and
    /// an offset from, the base unit of its value: base = value * factor + offset.
    /// </summary>
    public static class Converter
    {
        private static readonly Dictionary<PhysicalUnit, (PhysicalValue Value, double Factor, double Offset)> units =
            new Dictionary<PhysicalUnit, (PhysicalValue, double, double)>
        {
            { PhysicalUnit.Pascal, (PhysicalValue.Pressure, 1, 0) },
            { PhysicalUnit.Bar, (PhysicalValue.Pressure, 1e5, 0) },
            { PhysicalUnit.Psi, (PhysicalValue.Pressure, 6894.757293168, 0) },
            { PhysicalUnit.Atmosphere, (PhysicalValue.Pressure, 101325, 0) },
            { PhysicalUnit.KilogramPerSquareCentimeter, (PhysicalValue.Pressure, 98066.5, 0) },
            { PhysicalUnit.MeterOfMercury, (PhysicalValue.Pressure, 133322.387415, 0) },
            { PhysicalUnit.MeterOfWater, (PhysicalValue.Pressure, 9806.65, 0) },
            { PhysicalUnit.InchOfMercury, (PhysicalValue.Pressure, 3386.389, 0) },
            { PhysicalUnit.InchOfWater, (PhysicalValue.Pressure, 249.08891, 0) },

            { PhysicalUnit.Ampere, (PhysicalValue.Current, 1, 0) },
            { PhysicalUnit.Milliampere, (PhysicalValue.Current, 1e-3, 0) },
            { PhysicalUnit.Microampere, (PhysicalValue.Current, 1e-6, 0) },
            { PhysicalUnit.Nanoampere, (PhysicalValue.Current, 1e-9, 0) },
            { PhysicalUnit.Picoampere, (PhysicalValue.Current, 1e-12, 0) },

            { PhysicalUnit.Volt, (PhysicalValue.Voltage, 1, 0) },
            { PhysicalUnit.Millivolt, (PhysicalValue.Voltage, 1e-3, 0) },
            { PhysicalUnit.Microvolt, (PhysicalValue.Voltage, 1e-6, 0) },
            { PhysicalUnit.Nanovolt, (PhysicalValue.Voltage, 1e-9, 0) },
            { PhysicalUnit.U, (PhysicalValue.Voltage, 1, 0) },
            { PhysicalUnit.mU, (PhysicalValue.Voltage, 1e-3, 0) },
            { PhysicalUnit.µU, (PhysicalValue.Voltage, 1e-6, 0) },
            { PhysicalUnit.nU, (PhysicalValue.Voltage, 1e-9, 0) },
            { PhysicalUnit.Vpp, (PhysicalValue.Voltage, 1, 0) },
            { PhysicalUnit.mVpp, (PhysicalValue.Voltage, 1e-3, 0) },
            { PhysicalUnit.Vrms, (PhysicalValue.Voltage, 1, 0) },
            { PhysicalUnit.mVrms, (PhysicalValue.Voltage, 1e-3, 0) },

            { PhysicalUnit.Gram, (PhysicalValue.Mass, 1, 0) },
            { PhysicalUnit.Kilogram, (PhysicalValue.Mass, 1e3, 0) },
            { PhysicalUnit.Tonne, (PhysicalValue.Mass, 1e6, 0) },
            { PhysicalUnit.Pound, (PhysicalValue.Mass, 453.59237, 0) },
            { PhysicalUnit.Ounce, (PhysicalValue.Mass, 28.349523125, 0) },

            { PhysicalUnit.Kelvin, (PhysicalValue.Temperature, 1, 0) },
            { PhysicalUnit.Celsius, (PhysicalValue.Temperature, 1, 273.15) },
            { PhysicalUnit.Fahrenheit, (PhysicalValue.Temperature, 5.0 / 9, 459.67 * 5 / 9) },
            { PhysicalUnit.Rankine, (PhysicalValue.Temperature, 5.0 / 9, 0) },
            { PhysicalUnit.Reaumur, (PhysicalValue.Temperature, 1.25, 273.15) },

            { PhysicalUnit.Meter, (PhysicalValue.Length, 1, 0) },
            { PhysicalUnit.Millimeter, (PhysicalValue.Length, 1e-3, 0) },
            { PhysicalUnit.Micrometer, (PhysicalValue.Length, 1e-6, 0) },
            { PhysicalUnit.Nanometer, (PhysicalValue.Length, 1e-9, 0) },
            { PhysicalUnit.Picometer, (PhysicalValue.Length, 1e-12, 0) },

            { PhysicalUnit.Watt, (PhysicalValue.Power, 1, 0) },
            { PhysicalUnit.Liter, (PhysicalValue.Volume, 1, 0) },
            { PhysicalUnit.Hertz, (PhysicalValue.Frequency, 1, 0) },
            { PhysicalUnit.Second, (PhysicalValue.Time, 1, 0) },
            { PhysicalUnit.Decibel, (PhysicalValue.Amplification, 1, 0) },
            { PhysicalUnit.Bel, (PhysicalValue.Amplification, 10, 0) },
            { PhysicalUnit.RelativeHumidity, (PhysicalValue.Humidity, 1, 0) },
            { PhysicalUnit.GramPerCubicMeter, (PhysicalValue.Humidity, 1, 0) },
            { PhysicalUnit.Count, (PhysicalValue.Number, 1, 0) },
        };

        /// <summary>
        /// The quantity the unit measures; NotAssigned for None, Unknown, Null and unlisted units.
        /// </summary>
        public static PhysicalValue ToQuantity(this PhysicalUnit unit)
            => units.TryGetValue(unit, out var entry) ? entry.Value : PhysicalValue.NotAssigned;

        /// <summary>
        /// Gives the quantity unchanged when the target unit is None, Null or Unknown, or when the
        /// two units do not measure the same thing. Example: 1.5 bar to Pa gives 150000 Pa.
        /// </summary>
        public static PhysicalQuantity Convert(PhysicalQuantity quantity, PhysicalUnit targetUnit, PhysicalPrefix targetPrefix)
        {
            if (!units.TryGetValue(quantity.Unit, out var source) || !units.TryGetValue(targetUnit, out var target)
                || source.Value != target.Value)
            {
                return quantity;
            }

            var baseValue = Scale(quantity.Value, Exponent(quantity.Prefix)) * source.Factor + source.Offset;
            var value = Scale((baseValue - target.Offset) / target.Factor, -Exponent(targetPrefix));

            return new PhysicalQuantity(value, targetUnit, targetPrefix);
        }

        private static int Exponent(PhysicalPrefix prefix)
            => prefix == PhysicalPrefix.Unknown || prefix == PhysicalPrefix.Null ? 0 : (int)prefix;

        /// <summary>
        /// Multiplies by a power of ten, dividing for negative powers to keep values such as
        /// 250 mbar exact.
        /// </summary>
        private static double Scale(double value, int exponent)
            => exponent >= 0 ? value * Math.Pow(10, exponent) : value / Math.Pow(10, -exponent);
    }
}
