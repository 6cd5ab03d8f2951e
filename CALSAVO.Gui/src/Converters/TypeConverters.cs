using System.Collections;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace CALSAVO.Gui.Converters;

/// <summary>Value converters the views use through x:Static.</summary>
public static class TypeConverters
{
    /// <summary>An icon key (NavigationItem.IconKey) to the geometry the app resources hold under it.</summary>
    public static readonly IValueConverter IconConverter = new FuncValueConverter<string?, Geometry?>(key =>
        key is not null && Application.Current?.TryGetResource(key, Application.Current.ActualThemeVariant, out var value) == true
            ? value as Geometry
            : null);

    /// <summary>A list of names as one comma-separated text.</summary>
    public static readonly IValueConverter JoinConverter = new FuncValueConverter<IEnumerable?, string>(items =>
        items is null ? string.Empty : string.Join(", ", items.Cast<object>()));

    /// <summary>A path to its file name.</summary>
    public static readonly IValueConverter FileNameConverter = new FuncValueConverter<string?, string?>(Path.GetFileName);
}
