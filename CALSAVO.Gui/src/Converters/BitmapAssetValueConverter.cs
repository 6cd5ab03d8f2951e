/*
 * Turns a string path into a Bitmap for bindings by loading it through Avalonia's asset loader;
 * conversion runs one way only.
 */
using System;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace CALSAVO.Gui.Converters;

public class BitmapAssetValueConverter : IValueConverter
{
    public static BitmapAssetValueConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is null)
            return null;

        // Only a string bound to a target that accepts a Bitmap is converted; any other non-null
        // input throws.
        if (value is string rawUri && targetType.IsAssignableFrom(typeof(Bitmap)))
        {
            Uri uri;
            if (rawUri.StartsWith("avares://"))
            {
                uri = new Uri(rawUri);
            }
            else
            {
                // Relative paths are resolved against the running application's assets.
                var assemblyName = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name;
                uri = new Uri($"avares://{assemblyName}/{rawUri.TrimStart('/')}");
            }

            // Each call opens the asset and builds a new Bitmap, with no caching.
            return new Bitmap(AssetLoader.Open(uri));
        }

        throw new NotSupportedException();
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
