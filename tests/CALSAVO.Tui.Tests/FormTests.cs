/*
 * Drives the TUI form widgets with synthetic keys. Field tests call HandleKey directly and read
 * Value or Validate. Form.Edit and MultiField.Enter instead take their keys from the static Input
 * queue, which Input.Push fills before each call.
 */
using CALSAVO.Tui.Framework;

namespace CALSAVO.Tui.Tests;

public class FormTests
{
    private static ConsoleKeyInfo K(ConsoleKey key) => Ui.Key(key);

    private static ConsoleKeyInfo K(char c) => Ui.Key(c);

    [Fact]
    public void Text_field_edits_at_the_cursor()
    {
        // The field starts as "ac": Left puts the cursor before "c", "b" is inserted there, End
        // moves to the end, and Backspace drops "c".
        var field = new TextField("Name", "ac");
        var seen = new List<string>();
        foreach (var key in new[] { K(ConsoleKey.LeftArrow), K('b'), K(ConsoleKey.End), K(ConsoleKey.Backspace) })
        {
            field.HandleKey(key);
            seen.Add(field.Value);
        }
        // The character '\x15' with the Control flag (Ctrl+U) clears the whole value, which the
        // next assertion checks as empty.
        field.HandleKey(new ConsoleKeyInfo('\x15', ConsoleKey.U, false, false, true));

        Assert.Equal(["ac", "abc", "abc", "ab"], seen);
        // A new required field with no text fails validation with its label in the message.
        Assert.Equal((string.Empty, "Name is required"), (field.Value, new TextField("Name") { Required = true }.Validate()));
    }

    [Fact]
    public void Number_field_takes_only_digits_within_its_range()
    {
        // Starting at 4 with range 1 to 64, "x" is ignored and each 9 is appended, giving "499";
        // out-of-range text is kept and only reported by Validate.
        var field = new NumberField("Parallel queries", 4, 1, 64);
        foreach (var key in new[] { K('x'), K('9'), K('9') })
        {
            field.HandleKey(key);
        }

        Assert.Equal("499", field.Value);
        Assert.Equal("Parallel queries: enter 1 to 64", field.Validate());
    }

    [Fact]
    public void Form_saves_once_its_visible_fields_are_valid_and_cancels_on_escape()
    {
        var name = new TextField("Name") { Required = true };
        var hidden = new TextField("Folder") { Required = true, Visible = () => false };
        var form = new Form("Test", name, hidden);

        // The first F10 stops on the empty name; the hidden required field is not asked for.
        Input.Push([K(ConsoleKey.F10), K('x'), K(ConsoleKey.F10)]);
        // Edit returns true only once it has saved.
        Assert.True(form.Edit());
        Assert.Equal("x", name.Value);

        Input.Push([K('y'), K(ConsoleKey.Escape)]);
        // Escape cancels, so Edit returns false even after typing.
        Assert.False(form.Edit());
    }

    [Fact]
    public void Multi_field_takes_the_row_under_the_cursor_when_nothing_is_picked()
    {
        var lists = new MultiField("Database lists", ["a", "b", "c"], null) { Minimum = 1 };

        // Down moves to "b", and Enter with no pick selects that row.
        Input.Push([K(ConsoleKey.DownArrow), K(ConsoleKey.Enter)]);
        lists.Enter();
        Assert.Equal(["b"], lists.Selected);

        // Space picks "a" and takes "b" off again.
        Input.Push([K(ConsoleKey.Spacebar), K(ConsoleKey.DownArrow), K(ConsoleKey.Spacebar), K(ConsoleKey.Enter)]);
        lists.Enter();
        // The cursor starts again on "a" and the earlier "b" is still selected, so toggling both
        // leaves only "a".
        Assert.Equal(["a"], lists.Selected);

        // With nothing to choose, opening it keeps the empty selection.
        var none = new MultiField("Database lists", [], null) { Minimum = 1 };
        Input.Push([K(ConsoleKey.DownArrow), K(ConsoleKey.Spacebar), K(ConsoleKey.Enter)]);
        none.Enter();
        // Keys left in the shared static queue are dropped so they cannot reach a later test.
        Input.Discard();
        Assert.Empty(none.Selected);
    }
}
