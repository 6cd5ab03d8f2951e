using Spectre.Console;
using Spectre.Console.Rendering;

namespace CALSAVO.Tui.Framework;

/// <summary>
/// A modal multi-field text editor: up/down through the fields, F10 saves, Esc cancels.
/// </summary>
internal sealed class Form(string title, params Field[] fields)
{
    public string SaveLabel { get; init; } = "Save";

    /// <summary>Rendered above the fields.</summary>
    public IRenderable? Intro { get; init; }

    /// <summary>Cross-field validation, run once every visible field has passed its own.</summary>
    public Func<string?>? Validate { get; init; }

    public string Title { get; } = title;
    public List<Field> Fields { get; } = fields.ToList();

    /// <summary>Returns true if they saved, false if they cancelled.</summary>
    public bool Edit()
    {
        int index = 0;
        string? error = null;
        while (true)
        {
            var visible = Fields.Where(f => f.IsVisible).ToList();
            index = Math.Clamp(index, 0, visible.Count);

            Render(visible, index, error);

            var key = Ui.ReadKey(false);
            // Keys that arrived together with the first one are handled before the form is drawn again.
            while (true)
            {
            Field? field = index < visible.Count ? visible[index] : null;
            if (key.Key == ConsoleKey.Escape) return false;
            if (key.Key == ConsoleKey.F10 || (field is null && key.Key == ConsoleKey.Enter))
            {
                error = Check(visible, ref index);
                if (error is not null) break;
                return true;
            }

            if (key.Key == ConsoleKey.UpArrow || (key.Key == ConsoleKey.Tab && key.Modifiers == ConsoleModifiers.Shift))
                index = Math.Max(0, index - 1);
            else if (key.Key is ConsoleKey.Tab or ConsoleKey.DownArrow)
                // Past the last row is Save, so the selection has somewhere it can land; the keycap isn't a
                // field, it's what a click or F10 presses.
                index = Math.Min(visible.Count, index + 1);
            else if (field is not null && field.HandleKey(key))
                error = null;
            else if (field is not null && key.Key == ConsoleKey.Enter)
            {
                // Enter runs the field's action if it has one, and otherwise moves on to the next field.
                if (field.EnterAction is not null) { field.Enter(); error = null; }
                else index++;
            }

            if (!Input.TryRead(out key)) break;
            visible = Fields.Where(f => f.IsVisible).ToList();
            }
        }
    }

    private string? Check(List<Field> visible, ref int index)
    {
        for (int i = 0; i < visible.Count; i++)
        {
            string? problem = visible[i].Validate();
            if (problem is not null) { index = i; return problem; }
        }
        return Validate?.Invoke();
    }

    private void Render(List<Field> visible, int index, string? error)
    {
        // The value column takes all the room the labels leave.
        int labelWidth = Math.Min(24, visible.Select(f => f.Label.Length).DefaultIfEmpty(10).Max() + 2);
        int valueWidth = Math.Max(10, Ui.MainWidth - labelWidth - 8);

        var grid = new Grid().AddColumn(new GridColumn().Width(labelWidth).NoWrap().PadRight(2)).AddColumn(new GridColumn());
        for (int i = 0; i < visible.Count; i++)
        {
            var field = visible[i];
            bool selected = i == index;
            bool hasAction = field.EnterAction is not null;
            // Unselected rows move the selection to themselves when clicked; clicking the selected one of a field
            // with an action opens it.
            string mark = selected
                ? Ui.Clickable('›', 1000, hasAction ? [Ui.Key(ConsoleKey.Enter)] : [])
                : Ui.Clickable(' ', 1000, Ui.Move(index, i));

            grid.AddRow(
                new Markup(selected ? $"[bold deepskyblue1]{mark} {Ui.Escape(field.Label)}[/]" : $"{mark} [grey]{Ui.Escape(field.Label)}[/]"),
                new Markup(field.Render(selected, valueWidth)));
            if (selected && field.Hint is not null)
                grid.AddRow(Text.Empty, new Markup($"[grey]{Ui.Escape(field.Hint)}[/]"));
            string? warning = field.Warning?.Invoke();
            if (warning is not null) grid.AddRow(Text.Empty, new Markup($"[yellow]{Ui.Escape(warning)}[/]"));
        }
        grid.AddRow(Text.Empty, Text.Empty);
        string saveMark = Ui.Clickable(index == visible.Count ? ' ' : '[', SaveLabel.Length + 4, Ui.Key(ConsoleKey.F10));
        grid.AddRow(Text.Empty, index == visible.Count ? new Markup(saveMark + Ui.Escape(SaveLabel) + " ", Ui.Selected)
                              : new Markup($"[deepskyblue1]{saveMark} {Ui.Escape(SaveLabel)} ]][/]"));

        var content = new List<IRenderable>();
        if (Intro is not null) { content.Add(Intro); content.Add(Text.Empty); }
        content.Add(grid);
        if (error is not null) { content.Add(Text.Empty); content.Add(new Markup($"[red]{Ui.Escape(error)}[/]")); }

        var focused = index < visible.Count ? visible[index] : null;
        // Only the keys that apply to the field under the cursor, so a keycap in the status line means something.
        var hints = new List<(string, string)> { ("↑↓", "Fields") };
        if (focused is TextField) hints.Add(("Type", "Edit"));
        if (focused is ChoiceField) hints.Add(("←→", "Change"));
        if (focused?.EnterAction is { } verb) hints.Add(("Enter", verb));
        hints.Add(focused is null ? ("Enter", SaveLabel) : ("F10", SaveLabel));
        hints.Add(("Esc", "Cancel"));
        Ui.Show(Title, new Rows(content), hints.ToArray());
    }
}
