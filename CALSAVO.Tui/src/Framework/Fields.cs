/*
 * Provides the editable fields of a terminal form, each drawing itself as one line of Spectre
 * markup, taking keystrokes and checking its own value. A host works with them through Field: it
 * reads IsVisible, calls Render with whether the field has focus, passes keys to HandleKey and
 * handles the key itself when that returns false, calls Enter when EnterAction is not null, and
 * gathers Validate messages. TextField keeps the raw text plus a cursor and hands out a trimmed
 * Value; NumberField and PathField build on it. ChoiceField, MultiField and PathField open modal
 * pickers from Enter and write the outcome back into their own state.
 */
using CALSAVO.Tui.Screens;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CALSAVO.Tui.Framework;

internal abstract class Field
{
    protected Field(string label) => Label = label;

    public string Label { get; }
    public string? Hint { get; init; }
    /// <summary>
    /// Held as a delegate rather than a text, so the message can be worked out afresh each time it
    /// is read.
    /// </summary>
    public Func<string?>? Warning { get; init; }

    /// <summary>Hides the field while it returns false.</summary>
    public Func<bool>? Visible { get; init; }

    /// <summary>
    /// With no Visible delegate the field is always shown; the delegate is asked on every read, so
    /// visibility follows whatever state it looks at.
    /// </summary>
    public bool IsVisible => Visible?.Invoke() ?? true;

    /// <summary>
    /// Fields with nothing to check report no problem; null means valid, and a text is the message
    /// to show.
    /// </summary>
    public virtual string? Validate() => null;

    /// <summary>Label of what Enter does on this field, or null when it does nothing.</summary>
    public virtual string? EnterAction => null;

    public virtual void Enter() { }

    /// <summary>One line of content, kept to <paramref name="width"/> cells.</summary>
    public abstract string Render(bool selected, int width);

    /// <summary>Returns false when the key means nothing here.</summary>
    public abstract bool HandleKey(ConsoleKeyInfo key);
}

internal class TextField : Field
{
    /// <summary>
    /// _value is the raw text as typed, spaces included; _cursor is an insertion point from 0 to
    /// _value.Length, and every edit below keeps it in that range.
    /// </summary>
    private string _value;
    private int _cursor;

    public TextField(string label, string? value = null) : base(label)
    {
        _value = value ?? string.Empty;
        // The cursor starts after the last character, so typing appends.
        _cursor = _value.Length;
    }

    public string Value
    {
        // Reads are trimmed, so validation and callers never see leading or trailing spaces while
        // the edit keeps them; setting puts the cursor at the end.
        get => _value.Trim();
        set { _value = value ?? string.Empty; _cursor = _value.Length; }
    }

    public bool Required { get; init; }
    public bool Secret { get; init; }
    public string? Placeholder { get; set; }
    public Func<string, string?>? Validator { get; init; }

    /// <summary>Label of what Enter does on this field; <see cref="OnEnter"/> is handed the field.</summary>
    public string? EnterLabel { get; init; }
    public Action<TextField>? OnEnter { get; init; }

    public override string? EnterAction => EnterLabel;
    public override void Enter() => OnEnter?.Invoke(this);

    public override string Render(bool selected, int width)
    {
        // A secret shows that a value is there, not what it is, even while it is being typed.
        var text = Secret ? new string('•', _value.Length) : _value;
        if (!selected)
            return text.Length == 0
                ? "[grey]" + Ui.Escape(Placeholder ?? (Required ? "required" : "empty")) + "[/]"
                : Ui.Escape(Fit(text, width));

        // Only the selected view scrolls: the window starts so the cursor stays inside width. For
        // width 10 and the cursor at 15, start is 7, before holds 8 characters, the cursor takes 1
        // cell and after is cut to 10 - 8 - 1 = 1, filling exactly 10 cells.
        var start = Math.Max(0, _cursor - width + 2);
        var before = text[start.._cursor];
        // At the end of the text the cursor is drawn on a blank so it stays visible.
        var at = _cursor < text.Length ? text[_cursor].ToString() : " ";
        var after = _cursor + 1 < text.Length ? text[(_cursor + 1)..] : string.Empty;
        after = after.Length > width - before.Length - 1 ? after[..Math.Max(0, width - before.Length - 1)] : after;
        // With focus, the placeholder appears after the cursor only when the field is empty and
        // one is set; the "required"/"empty" wording is used only in the unselected view.
        var empty = text.Length == 0 && Placeholder is not null ? "[grey]" + Ui.Escape(Placeholder) + "[/]" : string.Empty;
        return $"[underline]{Ui.Escape(before)}[/][black on white]{Ui.Escape(at)}[/][underline]{Ui.Escape(after)}[/]{empty}";
    }

    /// <summary>
    /// Too-long text keeps width - 1 characters plus an ellipsis, e.g. "abcdefg" at width 5 becomes
    /// "abcd…"; Math.Max keeps at least one character when width is 1 or less.
    /// </summary>
    private static string Fit(string text, int width) => text.Length <= width ? text : text[..Math.Max(1, width - 1)] + "…";

    public override bool HandleKey(ConsoleKeyInfo key)
    {
        switch (key.Key)
        {
            // Left and Right stop at the ends instead of wrapping.
            case ConsoleKey.LeftArrow: _cursor = Math.Max(0, _cursor - 1); return true;
            case ConsoleKey.RightArrow: _cursor = Math.Min(_value.Length, _cursor + 1); return true;
            case ConsoleKey.Home: _cursor = 0; return true;
            case ConsoleKey.End: _cursor = _value.Length; return true;
            case ConsoleKey.Backspace:
                // Backspace deletes the character before the cursor and Delete the one under it;
                // both return true even when there is nothing to delete, so the key is never
                // passed on.
                if (_cursor > 0) { _value = _value.Remove(_cursor - 1, 1); _cursor--; }
                return true;
            case ConsoleKey.Delete:
                if (_cursor < _value.Length) _value = _value.Remove(_cursor, 1);
                return true;
            default:
                // Ctrl+U clears the whole text through the Value setter, which also puts the
                // cursor at 0.
                if (key.Key == ConsoleKey.U && key.Modifiers == ConsoleModifiers.Control)
                {
                    Value = string.Empty;
                    return true;
                }
                // Any printable character without Control is inserted at the cursor, with Shift
                // and Alt allowed; keys such as Enter, Tab, Up and Down fall through to false for
                // the host.
                if (!char.IsControl(key.KeyChar) && (key.Modifiers & ConsoleModifiers.Control) == 0)
                {
                    _value = _value.Insert(_cursor, key.KeyChar.ToString());
                    _cursor++;
                    return true;
                }
                return false;
        }
    }

    public override string? Validate()
    {
        // An empty or all-space value never reaches Validator, so a validator only sees trimmed,
        // non-empty text.
        if (Value.Length == 0) return Required ? $"{Label} is required" : null;
        return Validator?.Invoke(Value);
    }
}

/// <summary>
/// Keeps the number as text so TextField's editing works unchanged, and is always required.
/// </summary>
internal sealed class NumberField : TextField
{
    public NumberField(string label, int value, int min, int max) : base(label, value.ToString())
    {
        Min = min;
        Max = max;
        Required = true;
    }

    public int Min { get; }
    public int Max { get; }
    /// <summary>
    /// Text that does not parse yields Min, so Number always has a value; Validate is what reports
    /// the bad input.
    /// </summary>
    public int Number => int.TryParse(Value, out var number) ? number : Min;

    public override bool HandleKey(ConsoleKeyInfo key)
    {
        // Printable keys other than digits are swallowed by returning true, so they are neither
        // typed nor passed to the host; this includes a minus sign. Control keys and digits go on
        // to the text editing.
        if (!char.IsControl(key.KeyChar) && !char.IsDigit(key.KeyChar)) return true;
        return base.HandleKey(key);
    }

    public override string? Validate()
    {
        // The required and empty checks run first; after that the text must parse and lie in
        // Min..Max inclusive, e.g. with 1 to 12, "0" and "13" fail and "12" passes.
        return base.Validate() ?? (!int.TryParse(Value, out var number) || number < Min || number > Max
            ? $"{Label}: enter {Min} to {Max}"
            : null);
    }
}

/// <summary>A path written out, with Enter opening a browser over it.</summary>
internal sealed class PathField : TextField
{
    /// <summary>
    /// FileBrowser compares these to FileInfo.Extension, so they carry the leading dot; an empty
    /// array shows every file.
    /// </summary>
    public string[] Extensions { get; init; } = Array.Empty<string>();

    /// <summary>
    /// directories sets Folders, which makes the browser pick a folder instead of a file.
    /// </summary>
    public PathField(string label, string? value = null, bool directories = false) : base(label, value) => Folders = directories;

    public bool Folders { get; }

    /// <summary>Where the browser starts when the field is empty, and what a relative path is taken from.</summary>
    public string? BaseDirectory { get; init; }

    /// <summary>Turns the chosen path into the value kept; without it the chosen path is kept as it is.</summary>
    public Func<string, string>? Store { get; init; }

    public override string? EnterAction => "Browse";

    public override void Enter()
    {
        // The browser's start comes from the current text: an empty field uses BaseDirectory, a
        // rooted path or a missing BaseDirectory uses the text as is, and otherwise the two are
        // joined, e.g. "/data" and "in/a.csv" give "/data/in/a.csv".
        var start = Value.Length == 0 ? BaseDirectory
            : Path.IsPathRooted(Value) || BaseDirectory is null ? Value
            : Path.Combine(BaseDirectory, Value);
        var chosen = FileBrowser.Choose(Label, start, Folders, Extensions);
        // A cancelled browse leaves the value alone; a choice is passed through Store when one is
        // set and written via Value, which moves the cursor to the end.
        if (chosen is not null) Value = Store?.Invoke(chosen) ?? chosen;
    }
}

/// <summary>One option out of a small list, with the arrow keys.</summary>
internal sealed class ChoiceField : Field
{
    /// <summary>
    /// Each option pairs the text shown with the id that callers read back through Id.
    /// </summary>
    private readonly IReadOnlyList<(string Label, string Id)> _options;

    public ChoiceField(string label, IReadOnlyList<(string Label, string Id)> options, string selectedId) : base(label)
    {
        _options = options;
        // An id not among the options, or an empty list, leaves Index at 0.
        Index = Math.Max(0, options.ToList().FindIndex(o => o.Id == selectedId));
    }

    public int Index { get; private set; }
    /// <summary>
    /// With no options Id is empty instead of indexing into an empty list.
    /// </summary>
    public string Id => _options.Count == 0 ? string.Empty : _options[Index].Id;

    /// <summary>Called whenever the choice moves, so one field can lay out another.</summary>
    public Action? Changed { get; init; }

    public override string Render(bool selected, int width) =>
        _options.Count == 0
            ? "[grey]nothing to choose[/]"
            : selected ? $"[deepskyblue1]‹[/] {_options[Index].Label} [deepskyblue1]›[/]" : _options[Index].Label;

    public override string? EnterAction => "Choose";

    public override void Enter()
    {
        // Enter opens a full list positioned on the current choice; a negative result or the same
        // index changes nothing and does not raise Changed.
        var chosen = Views.ChooseIndex(Label, null, _options.Select(o => o.Label).ToList(), Index);
        if (chosen >= 0 && chosen != Index)
        {
            Index = chosen;
            Changed?.Invoke();
        }
    }

    public override bool HandleKey(ConsoleKeyInfo key)
    {
        if (_options.Count == 0) return false;
        switch (key.Key)
        {
            case ConsoleKey.LeftArrow:
                // Adding Count before subtracting keeps the index from going negative, so Left
                // wraps from the first option to the last: with 3 options, 0 becomes (0 + 3 - 1) %
                // 3 = 2.
                Index = (Index + _options.Count - 1) % _options.Count;
                Changed?.Invoke();
                return true;
            case ConsoleKey.Spacebar or ConsoleKey.RightArrow:
                // Space and Right step forward and wrap from the last option to the first; every
                // move raises Changed, even with a single option.
                Index = (Index + 1) % _options.Count;
                Changed?.Invoke();
                return true;
            default:
                return false;
        }
    }
}

/// <summary>Any number of options, changed in a pick-list with boxes that Enter opens.</summary>
/// <remarks>
/// <see cref="Minimum"/> decides what Enter takes in the pick-list; Escape keeps what was there.
/// </remarks>
internal sealed class MultiField : Field
{
    private readonly IReadOnlyList<string> _options;

    public MultiField(string label, IReadOnlyList<string> options, IEnumerable<string>? selected) : base(label)
    {
        _options = options;
        // Selected keeps the options' order and spelling: given names are matched ignoring case,
        // and names not among the options are dropped.
        Selected = options.Where(o => selected?.Contains(o, StringComparer.OrdinalIgnoreCase) == true).ToList();
    }

    public List<string> Selected { get; private set; }

    /// <summary>Fewest options that must be selected.</summary>
    public int Minimum { get; init; }

    /// <summary>Shown when none of the options is selected.</summary>
    public string? NoneText { get; init; }

    public override string Render(bool selected, int width) =>
        _options.Count == 0
            ? "[grey]nothing to choose[/]"
            : (Selected.Count == 0
                ? "[grey]" + Ui.Escape(NoneText ?? "none") + "[/]"
                : Ui.Escape(string.Join(", ", Selected))) +
              (selected ? "  [deepskyblue1](Enter to change)[/]" : string.Empty);

    public override string? EnterAction => "Change";

    public override void Enter()
    {
        if (_options.Count == 0) return;
        // Ticks are made on a copy, so Escape leaves Selected as it was.
        var picked = new HashSet<string>(Selected, StringComparer.OrdinalIgnoreCase);
        var index = 0;
        while (true)
        {
            var rows = new List<IRenderable> { new Markup("[bold]" + Ui.Escape(Label) + "[/]"), Text.Empty };
            for (var i = 0; i < _options.Count; i++)
            {
                var box = picked.Contains(_options[i]) ? "[deepskyblue1]■[/]" : "[grey]□[/]";
                // Each row gets a click target whose keys are those from Ui.Move(index, i)
                // followed by Space.
                var target = Ui.Clickable(' ', 1000, Ui.Move(index, i).Append(Ui.Key(ConsoleKey.Spacebar)).ToArray());
                rows.Add(i == index
                    ? new Markup($"{target}› {(picked.Contains(_options[i]) ? "■" : "□")} {Ui.Escape(_options[i])} ", Ui.Selected)
                    : new Markup($"{target}  {box} {Ui.Escape(_options[i])}"));
            }

            Ui.Show(Label, new Rows(rows),
                ("↑↓", "Move"),
                ("Space", "Select"),
                ("Enter", "Done"),
                ("Esc", "Cancel"));
            var key = Ui.ReadKey();
            switch (key.Key)
            {
                case ConsoleKey.Escape:
                    return;
                case ConsoleKey.UpArrow:
                    // Up and Down wrap around the list, adding Count first so the index stays
                    // non-negative.
                    index = (index + _options.Count - 1) % _options.Count;
                    break;
                case ConsoleKey.DownArrow:
                    index = (index + 1) % _options.Count;
                    break;
                case ConsoleKey.Spacebar:
                    // Space toggles: Remove fails only when the option was not ticked, and then it
                    // is added.
                    if (!picked.Remove(_options[index])) picked.Add(_options[index]);
                    break;
                case ConsoleKey.Enter:
                    // The selection is taken once it meets the minimum.
                    if (picked.Count == 0 && Minimum == 0 || picked.Count >= Minimum)
                    {
                        // The result is rebuilt in the options' order, not the order of ticking.
                        Selected = _options.Where(picked.Contains).ToList();
                        return;
                    }
                    // With nothing selected, the row under the cursor is taken.
                    if (picked.Count == 0)
                    {
                        // With Minimum 1 and nothing ticked, Enter on the third row selects just
                        // that option; this branch takes one option whatever Minimum is, so
                        // Validate still reports when Minimum is above 1.
                        Selected = [_options[index]];
                        return;
                    }
                    // Some options are ticked but fewer than Minimum, so Enter does nothing and
                    // the list stays open.
                    break;
            }
        }
    }

    /// <summary>
    /// The list only changes through Enter, so no key is handled in place.
    /// </summary>
    public override bool HandleKey(ConsoleKeyInfo key) => false;

    /// <summary>
    /// Checked here as well because the preselection given to the constructor can hold fewer than
    /// Minimum.
    /// </summary>
    public override string? Validate() => Selected.Count >= Minimum ? null : $"Select at least {Minimum} in {Label}";
}

internal sealed class ToggleField : Field
{
    public ToggleField(string label, bool value) : base(label) => Value = value;

    public bool Value { get; private set; }

    public override string Render(bool selected, int width) =>
        Value ? "[deepskyblue1]■[/] yes" : "[grey]□[/] no";

    public override string? EnterAction => "Switch";

    public override void Enter() => Value = !Value;

    public override bool HandleKey(ConsoleKeyInfo key)
    {
        // Enter, Space, Left and Right all flip the value; any other key goes back to the host.
        if (key.Key is not (ConsoleKey.Spacebar or ConsoleKey.LeftArrow or ConsoleKey.RightArrow)) return false;
        Value = !Value;
        return true;
    }
}
