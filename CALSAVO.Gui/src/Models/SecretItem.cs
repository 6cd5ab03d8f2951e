using CommunityToolkit.Mvvm.ComponentModel;

namespace CALSAVO.Gui.Models;

/// <summary>
/// A secret CALSAVO knows by name, with where it's kept on this computer, if anywhere.
/// </summary>
public partial class SecretItem(string name) : ObservableObject
{
    public string Name { get; } = name;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private string? _source;

    [ObservableProperty]
    private string _newValue = string.Empty;

    public bool IsSet => Source is not null;

    public string StatusText => Source is null
        ? "Not set on this computer"
        : $"Set ({Source})";

    partial void OnSourceChanged(string? value) => OnPropertyChanged(nameof(IsSet));
}
