namespace CALSAVO.Tui.Framework;

/// <summary>
/// A single list-level action, bound to a key.
/// <para>
/// <see cref="NeedsItem"/> tells whether the action requires a selected row.
/// </para>
/// </summary>
internal sealed record ListAction(char Key, string Id, string Label, bool NeedsItem = true);
