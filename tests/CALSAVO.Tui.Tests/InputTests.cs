using System.Reflection;
using CALSAVO.Tui.Framework;

// The framework keeps its input queue in static state, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CALSAVO.Tui.Tests;

public class InputTests
{
    /// <summary>Hands the parser characters as the console delivers them, and returns the keys it makes of them.</summary>
    internal static List<ConsoleKeyInfo> Type(string text)
    {
        var raw = (List<ConsoleKeyInfo>)typeof(Input).GetField("_raw", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        raw.AddRange(text.Select(c => new ConsoleKeyInfo(c, c == '\x1b' ? ConsoleKey.Escape : ConsoleKey.None, false, false, false)));
        var keys = new List<ConsoleKeyInfo>();
        while (Input.TryRead(out var key))
        {
            keys.Add(key);
        }
        return keys;
    }

    [Theory]
    [InlineData("\x1b[A", ConsoleKey.UpArrow, (ConsoleModifiers)0)]
    [InlineData("\x1b[1;5C", ConsoleKey.RightArrow, ConsoleModifiers.Control)]
    [InlineData("\x1b[5~", ConsoleKey.PageUp, (ConsoleModifiers)0)]
    [InlineData("\x1b[Z", ConsoleKey.Tab, ConsoleModifiers.Shift)]
    [InlineData("\x1bOP", ConsoleKey.F1, (ConsoleModifiers)0)]
    [InlineData("\x1bx", ConsoleKey.X, ConsoleModifiers.Alt)]
    [InlineData("\x15", ConsoleKey.U, ConsoleModifiers.Control)]
    [InlineData("\x7f", ConsoleKey.Backspace, (ConsoleModifiers)0)]
    [InlineData("A", ConsoleKey.A, ConsoleModifiers.Shift)]
    public void Sequences_and_characters_become_one_key(string typed, ConsoleKey key, ConsoleModifiers modifiers)
    {
        var keys = Type(typed);

        Assert.Equal((key, modifiers), (Assert.Single(keys).Key, keys[0].Modifiers));
    }

    [Fact]
    public void Mouse_reports_become_the_keys_of_what_was_clicked()
    {
        var events = new List<MouseEvent>();
        Input.Mouse = mouse =>
        {
            events.Add(mouse);
            return [Ui.Key(ConsoleKey.Enter)];
        };
        try
        {
            // A click and its release, a wheel step, a click with Control held, then typed text.
            var keys = Type("\x1b[<0;35;7M\x1b[<0;35;7m\x1b[<65;1;2M\x1b[<16;3;4Mok");

            Assert.Equal([new(6, 34, MouseAction.Click), new(1, 0, MouseAction.WheelDown), new(3, 2, MouseAction.Click)], events);
            Assert.Equal([ConsoleKey.Enter, ConsoleKey.Enter, ConsoleKey.Enter, ConsoleKey.O, ConsoleKey.K], keys.Select(k => k.Key));
        }
        finally
        {
            Input.Mouse = null;
        }
    }
}
