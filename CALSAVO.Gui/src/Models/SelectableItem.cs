using CommunityToolkit.Mvvm.ComponentModel;

namespace CALSAVO.Gui.Models;

/// <summary>
/// An item in a checklist that can be toggled on or off, optionally shown with a note.
/// </summary>
public partial class SelectableItem(string name, bool isSelected, string? note = null) : ObservableObject
{
    public string Name { get; } = name;
    public string? Note { get; } = note;
    public string Label => string.IsNullOrEmpty(Note) ? Name : Name + " (" + Note + ")";

    [ObservableProperty]
    private bool _isSelected = isSelected;
}
