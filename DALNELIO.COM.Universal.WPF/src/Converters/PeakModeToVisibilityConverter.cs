using Lanrelia.IO.Embedded.Protocols.LR_Cal;
using System;
using System.Windows;
using System.Windows.Data;

namespace DALNELIO.COM.Universal.WPF.Converters
{
  public class PeakModeToVisibilityConverter : IValueConverter
  {
    /// <summary>
    /// Parameter is two characters: "+" shows for Positive and "-" shows for Negative; an "h" second
    /// character hides instead of collapsing. A parameter shorter than two characters throws.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      string option = parameter as string;
      string sign = option[0].ToString();
      bool hide = option[1].ToString() == "h";

      if (value is PeakMode mode)
      {

        if (mode == PeakMode.Positive && sign == "+")
          return Visibility.Visible;
        if (mode == PeakMode.Negative && sign == "-")
          return Visibility.Visible;
      }

      return hide ? Visibility.Hidden : Visibility.Collapsed;

    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
}
