/*
 * Static helpers that draw full-screen terminal views with Spectre.Console and loop on key presses
 * until the user picks a result. Show records the last main renderable and title in _current and
 * _currentTitle. Confirm and BusyAsync draw through Ui.Show directly, so that record is left
 * untouched; they paint the recorded view as an underlay and restore it afterwards. List and
 * DataTable return string ids ("back", "open" or an action id), ChooseIndex returns an index or
 * -1, and Menu maps that index to a value. Each loop recomputes its visible size from
 * Ui.MainHeight on every pass, so a height change applies at the next key.
 */
using System.Data;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CALSAVO.Tui.Framework;

internal static class Views
{
    /// <summary>
    /// Frames cycled by BusyAsync and SpinnerFrame, taken modulo the array length.
    /// </summary>
    static readonly string[] SPINNER = ["⠋", "⠙", "⠹", "⠸", "⠼", "⠴", "⠦", "⠧", "⠇", "⠏"];

    /// <summary>
    /// The last view drawn through Show. Confirm and BusyAsync repaint it beneath their own content
    /// and then restore it.
    /// </summary>
    static IRenderable _current = Text.Empty;
    static string _currentTitle = string.Empty;

    static void Show(string title, IRenderable main, params (string keys, string action)[] hints)
    {
        _current = main;
        _currentTitle = title;
        Ui.Show(title, main, hints);
    }

    public static (string, T?) List<T>(
        string title, ListState state, IReadOnlyList<string> columns, IReadOnlyList<T> items,
        Func<T, string[]> cells, IReadOnlyList<ListAction> actions, IRenderable? intro = null,
        string? empty = null, bool openOnEnter = true) where T : class
    {
        while (true)
        {
            // The index is clamped here rather than in the key handlers, so Up, Down and the page
            // keys can move it out of range freely. For example, with 5 items an index of 9 after
            // PageDown becomes 4, and an empty list pins it to 0.
            state.Index = items.Count == 0 ? 0 : Math.Clamp(state.Index, 0, items.Count - 1);
            int introLines = intro is null ? 0 : 4;
            // The number of visible rows is the main height minus table chrome and the 4 lines an
            // intro takes, with a minimum of 3. For example, a height of 20 with an intro gives 20
            // - 4 - 4 = 12.
            int size = Math.Max(3, Ui.MainHeight - 4 - introLines);
            // The scroll window follows the selection. With size 12, offset 0 and index 14, the
            // offset becomes 3 and rows 3 to 14 show.
            if (state.Index < state.Offset)
            {
                state.Offset = state.Index;
            }

            if (state.Index >= state.Offset + size)
            {
                state.Offset = state.Index - size + 1;
            }

            var content = new List<IRenderable>();
            if (intro is not null)
            {
                content.Add(intro);
                content.Add(Text.Empty);
            }

            if (items.Count == 0)
            {
                content.Add(new Markup($"[grey]{Ui.Escape(empty ?? "Nothing here yet.")}[/]"));
            }
            else
            {
                var grid = new Table().Border(TableBorder.Simple).BorderColor(Color.Grey35).Expand();
                // A one-character, unlabelled first column holds the selection marker.
                grid.AddColumn(new TableColumn(string.Empty).Width(1).NoWrap());
                foreach (string column in columns)
                {
                    grid.AddColumn(new TableColumn($"[grey]{Ui.Escape(column)}[/]"));
                }

                for (int i = state.Offset; i < Math.Min(items.Count, state.Offset + size); i++)
                {
                    bool selected = i == state.Index;
                    // Only the selected row carries the '›' marker, and its clickable keys include
                    // Enter only when Enter opens items.
                    string marker = selected ? Ui.Clickable('›', 1000, openOnEnter ? new[] { Ui.Key(ConsoleKey.Enter) } : Array.Empty<ConsoleKeyInfo>()) : Ui.Clickable(' ', 1000, Ui.Move(state.Index, i));
                    var row = new List<IRenderable> { new Markup(selected ? $"[{Ui.ACCENT}]{marker}[/]" : marker) };
                    // Selected cells have their markup stripped and escaped, so a cell's own
                    // colours cannot override the Ui.Selected highlight; other cells keep their
                    // markup.
                    row.AddRange(cells(items[i]).Select(c => selected
                        ? (IRenderable)new Markup(Markup.Escape(Markup.Remove(c)), Ui.Selected)
                        : new Markup(c)));
                    grid.AddRow(row);
                }

                // The position caption appears only when the items do not all fit on one screen.
                if (items.Count > size)
                {
                    grid.Caption($"[grey]{state.Index + 1} of {items.Count}[/]");
                }

                content.Add(grid);
            }

            var keys = new List<(string keys, string action)>();
            if (items.Count > 0)
            {
                keys.Add(("↑↓", "Move"));
                if (openOnEnter)
                {
                    keys.Add(("Enter", "Open"));
                }
            }

            // Actions that need an item are hidden from the hints while the list is empty,
            // matching the lookup below.
            keys.AddRange(actions
                .Where(a => !a.NeedsItem || items.Count > 0)
                .Select(a => (char.ToUpperInvariant(a.Key).ToString(), a.Label)));
            keys.Add(("Esc", "Back"));

            Show(title, new Rows(content), keys.ToArray());
            var key = Ui.ReadKey(true);
            switch (key.Key)
            {
                case ConsoleKey.UpArrow:
                    state.Index--;
                    continue;
                case ConsoleKey.DownArrow:
                    state.Index++;
                    continue;
                case ConsoleKey.PageUp:
                    state.Index -= size;
                    continue;
                case ConsoleKey.PageDown:
                    state.Index += size;
                    continue;
                case ConsoleKey.Home:
                    state.Index = 0;
                    continue;
                case ConsoleKey.End:
                    state.Index = items.Count - 1;
                    continue;
                case ConsoleKey.Backspace:
                case ConsoleKey.Escape:
                    return ("back", null);
                // Enter returns "open" only for a non-empty list with openOnEnter set; otherwise
                // it falls through to the action lookup like any other key.
                case ConsoleKey.Enter when items.Count > 0 && openOnEnter:
                    return ("open", items[state.Index]);
            }

            // Action keys match KeyChar without regard to case, and item-bound actions are ignored
            // on an empty list. A key that matches nothing simply redraws the list.
            var action = actions.FirstOrDefault(a => char.ToLowerInvariant(a.Key) == char.ToLowerInvariant(key.KeyChar) && (!a.NeedsItem || items.Count > 0));
            if (action is not null)
            {
                // The current item accompanies only actions that need one; other actions return
                // null.
                return (action.Id, action.NeedsItem && items.Count > 0 ? items[state.Index] : null);
            }
        }
    }

    public static string Menu(string title, IRenderable? content, IReadOnlyList<(string, string)> options, int selected = 0)
    {
        int index = ChooseIndex(title, content, options.Select(o => o.Item1).ToList(), selected);
        // Cancelling returns null even though the declared type is non-nullable string, so callers
        // must check for null.
        return index < 0 ? null! : options[index].Item2;
    }

    public static int ChooseIndex(string title, IRenderable? content, IReadOnlyList<string> labels, int selected = 0, string? question = null)
    {
        // The starting selection is clamped to the labels; with no labels it is 0.
        int current = Math.Clamp(selected, 0, Math.Max(0, labels.Count - 1));
        int offset = 0;
        while (true)
        {
            // Pasted content reserves 10 lines of height, while a bare list reserves only 2; the
            // minimum is 3 rows.
            int size = Math.Max(3, Ui.MainHeight - (content is null ? 2 : 10));
            if (current < offset)
            {
                offset = current;
            }

            if (current >= offset + size)
            {
                offset = current - size + 1;
            }

            var lines = new List<IRenderable>();
            if (content is not null)
            {
                lines.Add(content);
                lines.Add(Text.Empty);
            }

            if (question is not null)
            {
                lines.Add(new Markup($"[bold]{question}[/]"));
            }

            for (int i = offset; i < Math.Min(labels.Count, offset + size); i++)
            {
                string marker = Ui.Clickable(' ', 1000, i == current ? new[] { Ui.Key(ConsoleKey.Enter) } : Ui.Move(current, i).Append(Ui.Key(ConsoleKey.Enter)).ToArray());
                lines.Add(i == current
                    ? new Markup($"{marker}› {Markup.Escape(Markup.Remove(labels[i]))} ", Ui.Selected)
                    : new Markup($"{marker}  {labels[i]}") as IRenderable);
            }

            // The "n of m" line is added only when the labels overflow the window.
            if (labels.Count > size)
            {
                lines.Add(new Markup($"[grey]   {current + 1} of {labels.Count}[/]"));
            }

            Show(title, new Rows(lines), ("↑↓", "Move"), ("Enter", "Choose"), ("Esc", "Back"));
            var key = Ui.ReadKey(true);
            switch (key.Key)
            {
                case ConsoleKey.UpArrow:
                    // Up and Down wrap around the ends (Up on 0 goes to the last label), whereas
                    // PageUp and PageDown stop at the ends.
                    current = current == 0 ? labels.Count - 1 : current - 1;
                    continue;
                case ConsoleKey.DownArrow:
                    current = current == labels.Count - 1 ? 0 : current + 1;
                    continue;
                case ConsoleKey.PageUp:
                    current = Math.Max(0, current - size);
                    continue;
                case ConsoleKey.PageDown:
                    current = Math.Min(labels.Count - 1, current + size);
                    continue;
                case ConsoleKey.Home:
                    current = 0;
                    continue;
                case ConsoleKey.End:
                    current = labels.Count - 1;
                    continue;
                case ConsoleKey.Enter:
                    return current;
                case ConsoleKey.Escape:
                case ConsoleKey.Backspace:
                    return -1;
            }
        }
    }

    public static bool Confirm(string question, bool defaultYes = false, string? detail = null, bool danger = false)
    {
        // Danger prompts use red for both the highlighted default and the border.
        string tone = danger ? "red" : Ui.ACCENT;
        var lines = new List<IRenderable> { new Markup($"[bold]{Ui.Escape(question)}[/]") };
        if (detail is not null)
        {
            lines.Add(new Markup($"[grey]{Ui.Escape(detail)}[/]"));
        }

        lines.Add(Text.Empty);
        string yes = Ui.Clickable(' ', 7, Ui.Key('y'));
        string no = Ui.Clickable(' ', 6, Ui.Key('n'));
        // The default answer is drawn on a solid background, which tells the user what Enter
        // returns.
        lines.Add(new Markup(defaultYes
            ? $"[black on {tone}]{yes}Y [/] Yes  {no}[grey]N[/] No"
            : $"{yes}[grey]Y[/] Yes  [black on {tone}]{no}N [/] No"));

        var box = new Panel(new Rows(lines)).Border(BoxBorder.Double).BorderColor(danger ? Color.Red : Ui.Accent).Padding(2, 1);
        // The underlay is captured before drawing, and Ui.Show is used instead of Show so _current
        // still names the view behind the prompt.
        var underlay = _current;
        string underlayTitle = _currentTitle;
        Ui.Show(underlayTitle, new Rows(box, Text.Empty, underlay),
            ("Y", "Yes"), ("N", "No"), ("Esc", "Cancel"));
        try
        {
            while (true)
            {
                var key = Ui.ReadKey(false);
                switch (key.Key)
                {
                    case ConsoleKey.Y: return true;
                    case ConsoleKey.N:
                    case ConsoleKey.Escape: return false;
                    // Enter returns the default; any other key not listed is ignored and the loop
                    // reads again.
                    case ConsoleKey.Enter: return defaultYes;
                }
            }
        }
        finally
        {
            // Whichever way the loop ends, including by exception, the underlay is redrawn without
            // the prompt. It is redrawn without key hints.
            Ui.Show(underlayTitle, underlay);
        }
    }

    public static void Message(string title, IRenderable content)
    {
        Show(title, content, ("Enter", "Close"), ("Esc", "Back"));
        bool closed;
        do
        {
            var key = Ui.ReadKey(true);
            // Keys other than Enter, Escape and Backspace are ignored.
            closed = key.Key is ConsoleKey.Enter or ConsoleKey.Escape or ConsoleKey.Backspace;
        } while (!closed);
    }

    /// <summary>Scrolls long multi-line text; Enter, Esc or Backspace dismisses it.</summary>
    public static void ScrollText(string title, string text, string? caption = null)
    {
        // CRLF is normalised first so splitting on '\n' leaves no stray '\r' on each line.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        int top = 0;
        while (true)
        {
            int size = Ui.MainHeight - 2;
            top = Math.Clamp(top, 0, Math.Max(0, lines.Length - size));
            var rows = new List<IRenderable>();
            if (caption is not null)
            {
                rows.Add(new Markup($"[grey]{Ui.Escape(caption)}[/]"));
            }

            var grid = new Grid().AddColumn(new GridColumn().RightAligned().PadRight(2)).AddColumn();
            for (int i = top; i < Math.Min(lines.Length, top + size); i++)
            {
                // Line numbers are one-based. Text is used rather than Markup, so brackets in the
                // content print literally, and tabs become four spaces.
                grid.AddRow(new Markup($"[grey]{i + 1}[/]"), new Text(lines[i].Replace("\t", "    ")));
            }

            rows.Add(grid);
            Show(title, new Rows(rows), ("↑↓", "Scroll"), ("Esc", "Back"));
            var key = Ui.ReadKey(true);
            switch (key.Key)
            {
                case ConsoleKey.UpArrow:
                    top--;
                    continue;
                case ConsoleKey.DownArrow:
                    top++;
                    continue;
                case ConsoleKey.PageUp:
                    top -= size;
                    continue;
                case ConsoleKey.PageDown:
                    top += size;
                    continue;
                case ConsoleKey.Backspace:
                case ConsoleKey.Enter:
                case ConsoleKey.Escape:
                    return;
                default:
                    continue;
            }
        }
    }

    /// <summary>
    /// Runs `work` on a worker task while the underlay keeps repainting at 80 ms, so
    /// an in-flight request stays visibly alive.
    /// </summary>
    public static async Task<T> BusyAsync<T>(string text, Func<Task<T>> work)
    {
        // The view below the spinner is captured once, so repeated spinner frames never become the
        // underlay.
        var previous = _current;
        string title = _currentTitle;
        // Task.Run starts the work on the thread pool, so this loop keeps drawing while it runs.
        var task = Task.Run(work);
        int frame = 0;
        while (!task.IsCompleted)
        {
            Ui.Show(title, new Rows(
                new Markup($"[{Ui.ACCENT}]{SPINNER[frame++ % SPINNER.Length]}[/] {Ui.Escape(text)}"),
                Text.Empty,
                previous));
            // This wakes either when the work completes or after 80 ms, whichever comes first;
            // each wake draws the next frame.
            await Task.WhenAny(task, Task.Delay(80));
            Input.Discard();
        }

        // Put back the view that was on screen before the spinner.
        Ui.Show(title, previous);
        // The previous view is restored before the task is awaited, so it is back on screen even
        // when the work throws and the exception surfaces here.
        return await task;
    }

    public static string SpinnerFrame(int frame)
    {
        // The frame is wrapped so callers can pass an ever-growing counter.
        return SPINNER[frame % SPINNER.Length];
    }

    public static IRenderable Details(params IEnumerable<(string label, string? value)> rows)
    {
        var grid = new Grid().AddColumn(new GridColumn().PadRight(3).NoWrap()).AddColumn();
        // Rows with a null or empty value are dropped. The value is rendered as Text, so markup
        // characters in it print literally, while the label is escaped into Markup.
        foreach ((string? label, string? value) in rows.Where(r => !string.IsNullOrEmpty(r.value)))
        {
            grid.AddRow(new Markup($"[grey]{Ui.Escape(label)}[/]"), new Text(value ?? string.Empty));
        }

        return grid;
    }

    /// <summary>
    /// Pages through a table read-only: rows ride along with PgUp/PgDn, columns with ←/→
    /// for wide selects. Returns "back" or the id of the chosen action; the caller
    /// decides what it means.
    /// </summary>
    public static string DataTable(string title, DataTable data, IRenderable? header, IReadOnlyList<ListAction> actions)
    {
        // `page` snaps to whole screenfuls so PgUp/PgDn tile the rows exactly instead of
        // drifting by the viewport height; `column` is the first visible column, and
        // stepping past either end is clamped on the next pass.
        int page = 0, column = 0;
        while (true)
        {
            // Seven lines are reserved for the table chrome and caption, plus three more when
            // there is a header.
            int size = Math.Max(3, Ui.MainHeight - 7 - (header is null ? 0 : 3));
            // The page start is clamped to the last whole page. With 25 rows and size 10, the
            // maximum is 24 / 10 * 10 = 20; an empty table gives 0.
            page = Math.Clamp(page, 0, Math.Max(0, data.Rows.Count - 1) / size * size);
            column = Math.Clamp(column, 0, Math.Max(0, data.Columns.Count - 1));

            // Taking columns until the next one would push the total past the viewport;
            // the first column is always taken.
            int budget = Ui.MainWidth - 4;
            var columns = new List<DataColumn>();
            for (int i = column; i < data.Columns.Count; i++)
            {
                int width = ColumnWidth(data, data.Columns[i], page, size);
                if (columns.Count > 0 && budget - width - 3 < 0)
                {
                    break;
                }

                budget -= width + 3;
                columns.Add(data.Columns[i]);
            }

            var grid = new Table().Border(TableBorder.Rounded).BorderColor(Color.Grey35);
            foreach (DataColumn dataColumn in columns)
            {
                grid.AddColumn(new TableColumn($"[bold]{Ui.Escape(dataColumn.ColumnName)}[/]").NoWrap());
            }

            // Only the current page's rows are rendered; column widths are measured on the same
            // slice.
            foreach (DataRow row in data.Rows.Cast<DataRow>().Skip(page).Take(size))
            {
                grid.AddRow(columns.Select(c => (IRenderable)new Markup(FormatValue(row[c]))));
            }

            int last = Math.Min(data.Rows.Count, page + size);
            // An empty table reads "Rows 0-0 of 0".
            grid.Caption($"[grey]Rows {(data.Rows.Count == 0 ? 0 : page + 1)}-{last} of {data.Rows.Count}, columns {column + 1}-{column + columns.Count} of {data.Columns.Count}[/]");
            var lines = new List<IRenderable>();
            if (header is not null)
            {
                lines.Add(header);
                lines.Add(Text.Empty);
            }

            lines.Add(grid);
            var keys = new List<(string, string)> { ("PgUp PgDn", "Rows"), ("←→", "Columns") };
            keys.AddRange(actions.Select(a => (char.ToUpperInvariant(a.Key).ToString(), a.Label)));
            keys.Add(("Esc", "Back"));
            Show(title, new Rows(lines), keys.ToArray());
            var key = Ui.ReadKey(true);
            switch (key.Key)
            {
                case ConsoleKey.PageDown:
                case ConsoleKey.DownArrow:
                    // PageDown and Down only advance while rows remain beyond this page, whereas
                    // PageUp relies on the clamp at the top of the loop. Both arrow keys move by
                    // whole pages.
                    if (page + size < data.Rows.Count)
                    {
                        page += size;
                    }

                    continue;
                case ConsoleKey.PageUp:
                case ConsoleKey.UpArrow:
                    page -= size;
                    continue;
                case ConsoleKey.RightArrow:
                    column++;
                    continue;
                case ConsoleKey.LeftArrow:
                    column--;
                    continue;
                case ConsoleKey.Home:
                    page = 0;
                    column = 0;
                    continue;
                case ConsoleKey.Backspace:
                case ConsoleKey.Escape:
                    return "back";
            }

            // Action keys match KeyChar without regard to case; any other key redraws.
            var action = actions.FirstOrDefault(a => char.ToLowerInvariant(a.Key) == char.ToLowerInvariant(key.KeyChar));
            if (action is not null)
            {
                return action.Id;
            }
        }
    }

    /// <summary>
    /// The width is the longest of the header and the visible cells, with markup stripped so tags
    /// are not counted, and it is capped at 40. For example, a header "id" over cells 12 and 3045
    /// gives 4.
    /// </summary>
    static int ColumnWidth(DataTable data, DataColumn column, int row, int pageSize)
    {
        // Natural width of the visible rows, capped so one long value cannot
        // starve the rest of the screen.
        int width = column.ColumnName.Length;
        foreach (DataRow r in data.Rows.Cast<DataRow>().Skip(row).Take(pageSize))
        {
            width = Math.Max(width, Markup.Remove(FormatValue(r[column])).Length);
        }

        return Math.Min(width, 40);
    }

    public static string FormatValue(object? value)
    {
        // DateTime and DateTimeOffset must come before the IFormattable case, which they would
        // otherwise match. The result is Spectre markup, so callers wrap it in Markup.
        return value switch
        {
            null or DBNull => "[grey]NULL[/]",
            DateTime d => d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            // No trailing ".0000000" on fractional seconds, no raw T separator.
            DateTimeOffset o => o.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture),
            byte[] b => $"[grey]({b.Length} bytes)[/]",
            decimal or double or float or int or long or short or byte => Ui.Escape(((IFormattable)value).ToString(null, System.Globalization.CultureInfo.CurrentCulture)),
            IFormattable f => Ui.Escape(f.ToString(null, System.Globalization.CultureInfo.CurrentCulture)),
            _ => Ui.Escape(Truncate(value.ToString() ?? string.Empty, 40)),
        };
    }

    static string Truncate(string text, int length)
    {
        // The result is exactly length characters: length - 1 kept plus the ellipsis. For example,
        // a 50-character string with length 40 keeps 39 characters and adds "…".
        return text.Length <= length ? text : text[..(length - 1)] + "…";
    }
}
