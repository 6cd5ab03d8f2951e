using CommunityToolkit.Mvvm.ComponentModel;
using CALSAVO.Core.Plugins;

namespace CALSAVO.Gui.Models;

/// <summary>
/// One plugin setting, ready to edit: the stored value plus the declared description used to
/// label it (null where the plugin declares no setting under that name).
/// </summary>
public partial class PluginSettingItem : ObservableObject
{
    public PluginSettingItem(string name, PluginSetting? declared, string? value)
    {
        Name = name;
        Label = (declared?.Label ?? name) + (declared?.Required == true ? " *" : string.Empty);
        Description = declared?.Description;
        IsRequired = declared?.Required ?? false;
        IsSecret = declared?.Secret ?? false;
        Watermark = IsSecret ? "{secret:name}" : declared?.Default ?? string.Empty;
        _value = value ?? string.Empty;
    }

    public string Name { get; }

    /// <summary>
    /// The name as shown: marked required when the plugin declares it so.
    /// </summary>
    public string Label { get; }

    public string? Description { get; }
    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);
    public bool IsRequired { get; }
    public bool IsSecret { get; }

    public string Watermark { get; }

    [ObservableProperty]
    private string _value;
}
