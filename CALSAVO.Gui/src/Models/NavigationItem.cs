using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CALSAVO.Gui.Models;

/// <summary>
/// One destination in the side menu: which view model it opens, the icon and label on the
/// button, and whether it needs an open workspace.
/// </summary>
public partial class NavigationItem(Type modelType, string iconKey, string label, bool requiresWorkspace = true)
    : ObservableObject
{
    public Type ModelType { get; } = modelType;
    public string IconKey { get; } = iconKey;
    public string Label { get; } = label;
    public bool RequiresWorkspace { get; } = requiresWorkspace;

    [ObservableProperty]
    private bool _isEnabled = true;
}
