/*
 * Wraps a configured Target for the targets list, passing through its name, type and description
 * and computing Destination from the target on each read.
 */
using CALSAVO.Core.Models.Configuration;

namespace CALSAVO.Gui.ViewModels;

/// <summary>Row displayed in the configured targets list.</summary>
public class TargetRow(Target target)
{
    public Target Target { get; } = target;

    public string Name => Target.Name;

    public Target.TargetType Type => Target.Type;

    public string Description => Target.Description;

    public string Destination => Target.DescribeDestination();
}
