using System;
using System.Windows;
using System.Windows.Data;

namespace EvdeVo
{
    /// <summary>
    /// The gui shows a watermark over a text box. It is hidden when the box holds text, and while
    /// the box has the keyboard focus. This converter converts the text length and the focus to a
    /// mappable visibility property value.
    /// </summary>
    class TextInputToVisibilityConverter : IMultiValueConverter
    {
        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="values">The values produced by the binding sources.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        public object Convert(object[] values, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // A binding value that is not a boxed int or bool, such as an unset value during load,
            // gives null here.
            int? textLength = values[0] as int?;
            bool? focused = values[1] as bool?;

            // Unless both inputs are known, the widget stays visible.
            if (textLength != null && focused != null)
            {
                // Hidden while the box has the focus or holds text.
                if (focused.Value || textLength.Value > 0)
                {
                    return Visibility.Collapsed;
                }
            }

            return Visibility.Visible;
        }

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetTypes">The types to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // One-way binding only.
            throw new NotSupportedException();
        }
    }
}
