using CALSAVO.Tui.Framework;

namespace CALSAVO.Tui.Tests;

public class ListActionTests
{
    private static readonly ListAction[] ACTIONS = [new('o', "open", "Open folder", false), new('r', "remove", "Remove from list", true)];

    private static (string, string?) Pick(IReadOnlyList<string> items, params ConsoleKeyInfo[] keys)
    {
        Input.Push(keys);
        return Views.List("Workspaces", new ListState(), ["Path"], items, s => [s], ACTIONS);
    }

    [Fact]
    public void An_action_that_needs_no_item_works_on_an_empty_list_and_is_handed_none()
    {
        // On an empty list R is ignored and O still answers.
        Assert.Equal(("open", null), Pick([], Ui.Key('r'), Ui.Key('o')));

        // With rows, O still gets no row (so it browses), while R gets the highlighted one.
        Assert.Equal(("open", null), Pick(["/a", "/b"], Ui.Key(ConsoleKey.DownArrow), Ui.Key('o')));
        Assert.Equal(("remove", "/b"), Pick(["/a", "/b"], Ui.Key(ConsoleKey.DownArrow), Ui.Key('r')));
    }

    [Fact]
    public void A_highlighted_row_with_square_brackets_is_drawn_as_text()
    {
        Input.Push([Ui.Key('o')]);
        Assert.Equal(("open", null), Views.List("Database lists", new ListState(), ["Filter"], ["^app[12]"], s => [Ui.Escape(s)], ACTIONS));

        Input.Push([Ui.Key(ConsoleKey.Enter)]);
        Assert.Equal(0, Views.ChooseIndex("Targets", null, [Ui.Escape("copy [daily]")]));
    }
}
