using Lanrelia.IO.Embedded.Units;
using System;
using System.Collections.Generic;
using System.Windows.Data;

namespace DALNELIO.COM.Universal.WPF.Converters
{
  /// <summary>
  /// The unit's symbol for display; units with no symbol listed show their name.
  /// </summary>
  public class PhysicalUnitToNameConverter : IValueConverter
  {
    private static readonly Dictionary<PhysicalUnit, string> symbols = new Dictionary<PhysicalUnit, string>
    {
      {PhysicalUnit.Pascal, "Pa"}, {PhysicalUnit.Bar, "bar"}, {PhysicalUnit.Psi, "psi"}, {PhysicalUnit.Atmosphere, "atm"},
      {PhysicalUnit.KilogramPerSquareCentimeter, "kg/cm²"}, {PhysicalUnit.MeterOfMercury, "mHg"}, {PhysicalUnit.MeterOfWater, "mH2O"},
      {PhysicalUnit.InchOfMercury, "inHg"}, {PhysicalUnit.InchOfWater, "inH2O"},
      {PhysicalUnit.Ampere, "A"}, {PhysicalUnit.Milliampere, "mA"}, {PhysicalUnit.Microampere, "µA"}, {PhysicalUnit.Nanoampere, "nA"},
      {PhysicalUnit.Picoampere, "pA"}, {PhysicalUnit.Volt, "V"}, {PhysicalUnit.Millivolt, "mV"}, {PhysicalUnit.Microvolt, "µV"},
      {PhysicalUnit.Nanovolt, "nV"}, {PhysicalUnit.Gram, "g"}, {PhysicalUnit.Kilogram, "kg"}, {PhysicalUnit.Tonne, "t"},
      {PhysicalUnit.Pound, "lb"}, {PhysicalUnit.Ounce, "oz"}, {PhysicalUnit.Celsius, "°C"}, {PhysicalUnit.Fahrenheit, "°F"},
      {PhysicalUnit.Kelvin, "K"}, {PhysicalUnit.Rankine, "°R"}, {PhysicalUnit.Reaumur, "°Ré"}, {PhysicalUnit.Meter, "m"},
      {PhysicalUnit.Millimeter, "mm"}, {PhysicalUnit.Micrometer, "µm"}, {PhysicalUnit.Nanometer, "nm"}, {PhysicalUnit.Picometer, "pm"},
      {PhysicalUnit.MeterSquared, "m²"}, {PhysicalUnit.Watt, "W"}, {PhysicalUnit.Liter, "L"}, {PhysicalUnit.Hertz, "Hz"},
      {PhysicalUnit.Second, "s"}, {PhysicalUnit.Decibel, "dB"}, {PhysicalUnit.Bel, "B"}, {PhysicalUnit.RelativeHumidity, "%RH"},
      {PhysicalUnit.GramPerCubicMeter, "g/m³"}, {PhysicalUnit.Percent, "%"}, {PhysicalUnit.Farad, "F"}, {PhysicalUnit.Ohm, "Ω"},
      {PhysicalUnit.Coulomb, "C"}, {PhysicalUnit.Candela, "cd"}, {PhysicalUnit.Steradian, "sr"}, {PhysicalUnit.Joule, "J"},
      {PhysicalUnit.Henry, "H"}, {PhysicalUnit.JoulePerKelvin, "J/K"}, {PhysicalUnit.JoulePerKilogramKelvin, "J/(kg·K)"},
      {PhysicalUnit.Nits, "nt"}, {PhysicalUnit.Newton, "N"}, {PhysicalUnit.NewtonMeter, "N·m"}, {PhysicalUnit.NewtonCentimeter, "N·cm"},
      {PhysicalUnit.NewtonMillimeter, "N·mm"}, {PhysicalUnit.KilogramForceMeter, "kgf·m"}, {PhysicalUnit.KilogramForceCentimeter, "kgf·cm"},
      {PhysicalUnit.GramForceCentimeter, "gf·cm"}, {PhysicalUnit.GramForceMillimeter, "gf·mm"}, {PhysicalUnit.OunceForceInch, "ozf·in"},
      {PhysicalUnit.PoundForceInch, "lbf·in"}, {PhysicalUnit.PoundForceFoot, "lbf·ft"}, {PhysicalUnit.InchPoundForce, "in·lbf"},
      {PhysicalUnit.FootPoundForce, "ft·lbf"}, {PhysicalUnit.None, ""}, {PhysicalUnit.Count, ""},
    };

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      if (value is PhysicalUnit unit)
        return symbols.TryGetValue(unit, out var symbol) ? symbol : unit.ToString();

      return value?.ToString();
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
}
