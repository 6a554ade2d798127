/*
 * Picks the text brush for a log item from its LogLevel, for WPF bindings that only convert one
 * way.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Belvitec.Library;

namespace Apps.HardwareMonitor
{
    /// <summary>
    /// The brush a log item of the given LogLevel is shown with.
    /// </summary>
    public class LogLevelToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The as-cast gives null for any value that is not a LogLevel, so null falls to the
            // default black, just as Info does.
            switch (value as LogLevel?)
            {
                case LogLevel.Warn:
                    return Brushes.DarkOrange;
                case LogLevel.Error:
                    return Brushes.Red;
                case LogLevel.Critical:
                    return Brushes.DarkRed;
                default:
                    return Brushes.Black;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings can use this converter, because a binding that converts back
            // throws here.
            throw new NotSupportedException();
        }
    }
}
