namespace CALSAVO.Tui.Framework;

/// <summary>
/// Selection state for a <see cref="SelectableList{T}"/>. Retain instances across redraws
/// to preserve the highlighted row and scroll position.
/// </summary>
internal sealed class ListState
{
    /// <summary>Zero-based index of the highlighted row.</summary>
    public int Index { get; set; }

    /// <summary>First visible row when the list is scrolling.</summary>
    public int Offset { get; set; }
}
