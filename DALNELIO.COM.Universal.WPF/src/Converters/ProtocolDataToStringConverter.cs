/*
 * Formats a protocol reading for a multi-binding, where values[0] is the reading and values[1] an
 * optional int for decimal places, defaulting to 3. The value is formatted fixed-point. A prefix
 * and unit name are appended unless the unit is None or Decibels, and a missing reading yields
 * null.
 */
using Lanrelia.Infrastructure.Units;
using Lanrelia.IO.Embedded.Protocols;
using Lanrelia.IO.Embedded.Units;
using System;
using System.Text;
using System.Windows.Data;

namespace DALNELIO.COM.Universal.WPF.Converters
{
  public class ProtocolDataToStringConverter : IMultiValueConverter
  {
    static PhysicalUnitToNameConverter physicalUnitConverter = new PhysicalUnitToNameConverter();

    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      var pd = values[0] as IProtocolData;
      int numberOfDecimalPlaces = 3;

      // Only a boxed int overrides the default. Any other type, or an unset value, keeps three
      // places.
      if (values[1] is int places)
        numberOfDecimalPlaces = places;

      if (pd != null)
      {
        string format = $"F{numberOfDecimalPlaces}";
        // string.Format without a provider uses the current thread culture, not the culture
        // argument. With places 2, the value 1.23456 gives "1.23".
        string number = string.Format("{0:" + format + "}", pd.Value.Value);
        if (pd.Value.Unit != PhysicalUnit.None && pd.Value.Unit != PhysicalUnit.Decibels)
        {
          object unit = physicalUnitConverter.Convert(pd.Value.Unit, typeof(string), parameter, culture);
          string prefix = pd.Value.Prefix.ToString();
          // None and Unknown prefixes print nothing, so only a unit name follows the space.
          if(pd.Value.Prefix == PhysicalPrefix.None || pd.Value.Prefix == PhysicalPrefix.Unknown)
          {
            prefix = string.Empty;
          }
          return $"{number} {prefix}{unit}";
        }
        else
        {
          return number;
        }
      }
      else if(pd == null)
      {
        return null;
      }
      else
      {
        return $"{pd.Value}";
      }
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
}
