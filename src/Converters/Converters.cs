/*
 * Value converters for Avalonia bindings. Each one turns a bound value into a bool, a brush, a
 * bitmap or status text. Every converter except InverseBoolConverter throws NotSupportedException
 * from ConvertBack, so those bindings work one way only. None keeps state between calls.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using telmerel.PantographManager.Models;

namespace telmerel.PantographManager.Converters;

public class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Any value that is not a boxed true gives true, so null and non-bool values show as true.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;

    /// <summary>
    /// Applies the same inversion, so a two-way binding round-trips: a source true shows false and
    /// writes back true.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}

/// <summary>
/// True when the value is null, e.g. a row without a scan error.
/// </summary>
public class NullToBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

public class NotNullToBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// One colour per upload status.
/// </summary>
public class StatusToColorConverter : IValueConverter
{
    /// <summary>
    /// Matches the boxed enum value. Any status not listed here, such as NotUploaded, and null or
    /// non-status values all get Gray.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        UploadStatus.Uploaded => Brushes.SeaGreen,
        UploadStatus.Uploading => Brushes.SteelBlue,
        UploadStatus.Failed => Brushes.IndianRed,
        UploadStatus.OutOfSync => Brushes.DarkOrange,
        _ => Brushes.Gray
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Loads the image at an existing file path; any other value gives no image.
/// </summary>
public class FilePathToImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A non-string or a path to a missing file gives no image before any Bitmap is built.
        if (value is not string path || !File.Exists(path)) return null;
        // A new Bitmap is read from disk on every conversion. A file that fails to decode is
        // swallowed to null, so the binding shows nothing instead of throwing.
        try { return new Bitmap(path); }
        catch { return null; }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// A scan row's AlreadyImported flag as status text.
/// </summary>
public class ImportStatusConverter : IValueConverter
{
    /// <summary>
    /// One shared instance is enough, because the converter holds no state.
    /// </summary>
    public static readonly ImportStatusConverter Instance = new();

    /// <summary>
    /// Only a boxed true reads Imported; false and null both read New.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is true ? "Imported" : "New";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

public class ImportStatusColorConverter : IValueConverter
{
    public static readonly ImportStatusColorConverter Instance = new();

    /// <summary>
    /// Gray pairs with the Imported text of ImportStatusConverter; false and null get SeaGreen, as
    /// New does.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is true ? Brushes.Gray : Brushes.SeaGreen;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
