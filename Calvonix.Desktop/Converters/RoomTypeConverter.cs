/*
 * Turns RoomType values into fixed display labels for WPF bindings, one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Calvonix.Core.Models;

namespace Calvonix.Desktop.Converters;

public class RoomTypeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is RoomType rt)
            return ToText(rt);
        // Other values show their ToString text; null shows an empty string.
        return value?.ToString() ?? "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// Unlisted enum values fall back to their member name.
    /// </summary>
    public static string ToText(RoomType t) => t switch
    {
        RoomType.Mahjong => "麻将",
        RoomType.Billiards => "桌球",
        RoomType.Other => "其他",
        _ => t.ToString()
    };
}
