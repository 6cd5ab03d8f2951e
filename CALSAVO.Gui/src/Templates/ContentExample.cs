/*
 * Templated control that shares ContentControl's Content property and registers the assigned
 * content as its logical child.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.Metadata;

namespace CALSAVO.Gui.Templates;

public class ContentExample : TemplatedControl
{
    public static readonly StyledProperty<object?> ContentProperty =
        ContentControl.ContentProperty.AddOwner<ContentExample>();

    [Content]
    public object? Content
    {
        get => GetValue(ContentProperty);
        // Swapping the old logical child for the new one keeps LogicalChildren matching the
        // content, but only for assignments made through this setter.
        set
        {
            if (GetValue(ContentProperty) is ILogical oldChild)
                LogicalChildren.Remove(oldChild);

            SetValue(ContentProperty, value);

            if (value is ILogical newChild)
                LogicalChildren.Add(newChild);
        }
    }
}
