/*
 * Runs the full-screen terminal UI: RunAsync enters the alternate screen, runs the app and then
 * restores the terminal. Screens call Show to set the title, content and footer hints, and then
 * call ReadKey. ReadKey redraws the screen and turns section digits, F13-based keys and Ctrl+C
 * into NavigateException or QuitException. Refresh renders the Root layout to a string, swaps
 * private-use marker characters for their shown characters while recording where each one landed,
 * and writes only the rows that changed. KeysFor hit-tests mouse clicks against those recorded
 * places and returns the keys registered for that spot.
 */
using System.Reflection;
using System.Text;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace CALSAVO.Tui.Framework;

internal static class Ui
{
    public const string ACCENT = "deepskyblue1";

    /// <summary>
    /// Refresh draws nothing unless RunAsync is currently running the app.
    /// </summary>
    private static bool _running;
    private static (string Text, bool Ok)? _status;
    private static bool _statusShown;
    private static (int Width, int Height) _size;
    /// <summary>
    /// Private-use code points mark clickable spots: the first block is for Clickable content, and
    /// the second is for frame targets that Refresh re-registers on every render.
    /// </summary>
    private const char CONTENT_FIRST = '\uE000';
    private const char CONTENT_LAST = '\uEFFF';
    private const char FRAME_FIRST = '\uF000';
    private const char FRAME_LAST = '\uF8FF';

    public static string? CurrentSection { get; set; }
    public static string? Workspace { get; set; }
    public static (string Text, bool Restricted)? License { get; set; }

    public static string Version
    {
        get
        {
            var info = typeof(Ui).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Build metadata after '+' is dropped; without the attribute, the assembly version's
            // first three parts are used, and "1.0.0" if that is missing too.
            if (info != null) return info.Split('+')[0];
            return typeof(Ui).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        }
    }

    public static async Task<int> RunAsync(Func<Task<int>> app)
    {
        if (Console.IsInputRedirected || Console.IsOutputRedirected)
        {
            AnsiConsole.MarkupLine("[red]The terminal UI needs an interactive terminal.[/] Use the calsavo command in scripts.");
            return 1;
        }

        // Ctrl+C arrives as a key so that ReadKey can raise QuitException; the old setting is
        // restored in finally.
        var treatControlC = Console.TreatControlCAsInput;
        Console.TreatControlCAsInput = true;
        Input.Mouse = KeysFor;
        EnterScreen();
        _running = true;

        try
        {
            return await app();
        }
        finally
        {
            _running = false;
            Input.DisableMouse();
            Console.TreatControlCAsInput = treatControlC;
            Console.CursorVisible = true;
            Console.Write("\x1b[?7h\x1b[?1049l");
        }
    }

    public static void Show(string title, IRenderable main, params (string Key, string Desc)[] hints)
    {
        _title = title;
        _main = main;
        _hints = hints;
        Refresh();
    }

    public static void EnterScreen()
    {
        // Switches to the alternate screen, turns wrapping off, homes the cursor and clears;
        // emptying _lines forces the next Refresh to rewrite every row.
        Console.Write("\x1b[?1049h\x1b[?7l\x1b[H\x1b[2J");
        Console.CursorVisible = false;
        Input.EnableMouse();
        _lines = [];
    }

    /// <summary>
    /// The returned marker goes into content markup; Refresh shows it as shown, and a click within
    /// span columns from it sends keys.
    /// </summary>
    public static string Clickable(char shown, int span, params ConsoleKeyInfo[] keys) =>
        Register(ref _nextContent, CONTENT_FIRST, CONTENT_LAST, new Target(shown, span, keys));

    private static string FrameClickable(char shown, int span, params ConsoleKeyInfo[] keys) =>
        Register(ref _nextFrame, FRAME_FIRST, FRAME_LAST, new Target(shown, span, keys));

    private static string Register(ref char next, char first, char last, Target target)
    {
        var at = next;
        // Wraps from last back to first, so a reused code point overwrites the older target in
        // _targets.
        next = next == last ? first : (char)(next + 1);
        _targets[at] = target;
        return at.ToString();
    }

    public static ConsoleKeyInfo Key(ConsoleKey key) =>
        new(key switch { ConsoleKey.Enter => '\r', ConsoleKey.Escape => '\x1b', ConsoleKey.Spacebar => ' ', ConsoleKey.Tab => '\t', _ => '\0' }, key, false, false, false);

    public static ConsoleKeyInfo Key(char c) =>
        new(c, (ConsoleKey)(char.IsAsciiLetter(c) ? char.ToUpperInvariant(c) : char.IsAsciiDigit(c) ? (int)ConsoleKey.D0 + (c - '0') : 0), false, false, false);

    public static ConsoleKeyInfo SectionKey(string id)
    {
        // "servers" at index 2 gives F15; an unknown id (IndexOf returns -1) falls back to F13,
        // the first section.
        var number = Sections.Select(s => s.Id).ToList().IndexOf(id);
        return new ConsoleKeyInfo('\0', ConsoleKey.F13 + Math.Max(0, number), false, false, false);
    }

    public static ConsoleKeyInfo[] Move(int from, int to) =>
        Enumerable.Repeat(Key(to > from ? ConsoleKey.DownArrow : ConsoleKey.UpArrow), Math.Abs(to - from)).ToArray();

    /// <summary>
    /// Single letters or digits are lowercased; any other unmapped label returns null, which leaves
    /// the hint unclickable.
    /// </summary>
    private static ConsoleKeyInfo[]? HintKeys(string key) => key switch
    {
        "Esc" => [Key(ConsoleKey.Escape)],
        "Enter" => [Key(ConsoleKey.Enter)],
        "F10" => [Key(ConsoleKey.F10)],
        "Space" => [Key(ConsoleKey.Spacebar)],
        "Tab" => [Key(ConsoleKey.Tab)],
        _ when key.Length == 1 && char.IsAsciiLetterOrDigit(key[0]) => [Key(char.ToLowerInvariant(key[0]))],
        _ => null,
    };

    private static IEnumerable<ConsoleKeyInfo> KeysFor(MouseEvent mouse)
    {
        if (mouse.Action == MouseAction.WheelUp) return [Key(ConsoleKey.UpArrow)];
        if (mouse.Action == MouseAction.WheelDown) return [Key(ConsoleKey.DownArrow)];
        // When spans overlap, the rightmost start wins; no match yields a default tuple whose null
        // Shown gives no keys.
        var places = _places.Where(p => p.Row == mouse.Row && p.Col <= mouse.Column && mouse.Column < p.Col + p.Shown.Span);
        return places.OrderByDescending(p => p.Col).FirstOrDefault().Shown?.Keys ?? Array.Empty<ConsoleKeyInfo>();
    }

    /// <summary>
    /// Escape sequences take no columns, registered markers become their shown character and are
    /// recorded at their row and column, and a surrogate pair counts as one column.
    /// </summary>
    private static string Place(string line, int row, List<(int Row, int Col, Target Shown)> places)
    {
        // Stays null until the first marker, so lines without markers come back unchanged.
        StringBuilder? rebuilt = null;
        var column = 0;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '\x1b' && i + 1 < line.Length)
            {
                var start = i;
                if (line[i + 1] == '[')
                {
                    // CSI: skips to the final byte, '@' through '~'.
                    for (i += 2; i < line.Length && (line[i] < '@' || line[i] > '~'); i++) { }
                }
                else if (line[i + 1] == ']')
                {
                    // OSC: runs up to BEL or ESC backslash.
                    i += 2;
                    while (i < line.Length && line[i] != '\x07' && !(line[i] == '\x1b' && i + 1 < line.Length && line[i + 1] == '\\')) i++;
                    if (i < line.Length && line[i] == '\x1b') i++;
                }
                // Math.Min keeps the copy inside the line when a sequence is cut off at its end.
                rebuilt?.Append(line, start, Math.Min(i, line.Length - 1) - start + 1);
            }
            else if (c is >= CONTENT_FIRST and <= FRAME_LAST && _targets.TryGetValue(c, out var target))
            {
                rebuilt ??= new StringBuilder(line, 0, i, line.Length);
                rebuilt.Append(target.Shown);
                places.Add((row, column, target));
                column++;
            }
            else
            {
                rebuilt?.Append(c);
                if (!char.IsLowSurrogate(c)) column++;
            }
        }
        return rebuilt?.ToString() ?? line;
    }

    public static void Refresh()
    {
        if (!_running) return;
        var width = Math.Max(40, Console.WindowWidth);
        var height = Math.Max(10, Console.WindowHeight);
        // A resize clears the screen and the row cache, so every row is rewritten.
        if ((width, height) != _size)
        {
            Console.Write("\x1b[H\x1b[2J");
            _size = (width, height);
            _lines = [];
        }
        var writer = new StringWriter();
        var console = AnsiConsole.Create(new AnsiConsoleSettings
        {
            Ansi = AnsiSupport.Yes,
            ColorSystem = (ColorSystemSupport)AnsiConsole.Profile.Capabilities.ColorSystem,
            Interactive = InteractionSupport.No,
            Out = new AnsiConsoleOutput(writer)
        });
        console.Profile.Width = width - 1;
        console.Profile.Height = height;
        console.Profile.Capabilities.Unicode = AnsiConsole.Profile.Capabilities.Unicode;
        // Header, navigation and footer re-register their targets on each render, so frame markers
        // restart from the first code point.
        _nextFrame = FRAME_FIRST;
        console.Write(new Root(height));
        var text = writer.ToString().Replace("\r\n", "\n");
        var lines = text.Split('\n');
        var places = new List<(int Row, int Col, Target Shown)>();
        for (var i = 0; i < lines.Length; i++) lines[i] = Place(lines[i], i, places);
        _places = places;
        var redraw = new StringBuilder();
        // Only rows that differ from the cache are written, each as a cursor move, the line, an
        // attribute reset and an erase to end of line; rows beyond the rendered text compare as
        // empty and are cleared when they had content.
        for (var i = 0; i < height; i++)
        {
            var line = i < lines.Length ? lines[i] : string.Empty;
            if (i >= _lines.Length || _lines[i] != line) redraw.Append("\x1b[").Append(i + 1).Append(";1H").Append(line).Append("\x1b[0m\x1b[K");
        }
        _lines = Enumerable.Range(0, height).Select(i => i < lines.Length ? lines[i] : string.Empty).ToArray();
        if (redraw.Length > 0)
        {
            Console.Out.Write(redraw.ToString());
            Console.Out.Flush();
        }
    }

    public static void Flash(string text, bool ok = true)
    {
        // The message appears above the main content on the next Refresh.
        _status = (text, ok);
        _statusShown = false;
    }

    public static ConsoleKeyInfo ReadKey(bool allowNavigation = true)
    {
        Refresh();
        // A status shown during this read is cleared after its key, so a Flash stays visible for
        // exactly one key press.
        _statusShown = _status is not null;
        var key = WaitKey(null)!.Value;
        if (_statusShown) _status = null;
        if (allowNavigation && key.Modifiers == 0 && CurrentSection is not null)
        {
            // Digits navigate only inside a section; with CurrentSection null they are returned as
            // ordinary keys.
            var section = Sections.FirstOrDefault(s => s.Key[0] == key.KeyChar);
            if (section != default) throw new NavigateException(section.Id);
        }
        // F13-based keys come from navigation clicks through SectionKey.
        if (allowNavigation && CurrentSection is not null && key.Key >= ConsoleKey.F13 && key.Key < ConsoleKey.F13 + Sections.Count)
        {
            throw new NavigateException(Sections[key.Key - ConsoleKey.F13].Id);
        }
        if (allowNavigation && key.Key == ConsoleKey.C && key.Modifiers == ConsoleModifiers.Control)
        {
            throw new QuitException();
        }
        return key;
    }

    public static ConsoleKeyInfo? WaitKey(TimeSpan? timeout)
    {
        // A null timeout never expires, which the ! in ReadKey relies on.
        var deadline = timeout is null ? DateTime.MaxValue : DateTime.UtcNow + timeout.Value;
        ConsoleKeyInfo key;
        while (!Input.TryRead(out key))
        {
            if (DateTime.UtcNow >= deadline) return null;
            Thread.Sleep(20);
            // Redraws if the window is resized while waiting.
            if ((Console.WindowWidth, Console.WindowHeight) != _size) Refresh();
        }
        return key;
    }

    public static readonly Color Accent = Color.DeepSkyBlue1;
    public static readonly Style Selected = new(Color.Black, Color.DeepSkyBlue1);

    /// <summary>
    /// List order sets each section's F13 offset in SectionKey; the tenth section uses key 0.
    /// </summary>
    public static readonly IReadOnlyList<Section> Sections =
    [
        new("1", "home", "Home"),
        new("2", "run", "Run a job"),
        new("3", "servers", "Servers"),
        new("4", "lists", "Database lists"),
        new("5", "jobs", "Jobs"),
        new("6", "targets", "Targets"),
        new("7", "plugins", "Plugins"),
        new("8", "license", "License"),
        new("9", "help", "Help"),
        new("0", "about", "About")
    ];

    private static string[] _lines = [];
    private static IRenderable _main = Text.Empty;
    private static string _title = string.Empty;
    private static IReadOnlyList<(string Key, string Desc)> _hints = [];
    private static readonly Dictionary<char, Target> _targets = [];
    private static char _nextContent = CONTENT_FIRST;
    private static char _nextFrame = FRAME_FIRST;
    private static List<(int Row, int Col, Target Shown)> _places = [];

    public static Dictionary<string, int> Counts { get; } = [];

    /// <summary>
    /// Height is the window height less nine rows, at least 5; width is the window width less 30
    /// with the navigation or 4 without it, at least 20.
    /// </summary>
    public static int MainHeight => Math.Max(5, Console.WindowHeight - 9);
    public static int MainWidth => Math.Max(20, Console.WindowWidth - (ShowNavigation ? 30 : 4));
    /// <summary>
    /// The navigation needs a current section and a window at least 96 columns wide.
    /// </summary>
    private static bool ShowNavigation => CurrentSection is not null && Console.WindowWidth >= 96;

    public static string Escape(string text) => Markup.Escape(text ?? string.Empty);

    /// <summary>
    /// Span is how many columns from the marker accept the click.
    /// </summary>
    private sealed record Target(char Shown, int Span, ConsoleKeyInfo[] Keys);

    public sealed record Section(string Key, string Id, string Label);

    private sealed class Root(int height) : IRenderable
    {
        public Measurement Measure(RenderOptions options, int maxWidth) => new(maxWidth, maxWidth);

        public IEnumerable<Segment> Render(RenderOptions options, int maxWidth)
        {
            // The header takes 3 rows and the footer 1, and the body gets the rest, with a
            // 26-column navigation when ShowNavigation holds.
            var layout = new Layout("root").SplitRows(
                new Layout("header").Size(3).Update(Header()),
                new Layout("body"),
                new Layout("footer").Size(1).Update(Footer()));
            if (Ui.ShowNavigation)
            {
                layout["body"].SplitColumns(
                    new Layout("nav").Size(26).Update(Navigation()),
                    new Layout("main").Update(MainArea()));
            }
            else
            {
                layout["body"].Update(MainArea());
            }
            return ((IRenderable)layout).Render(options with { Height = height }, maxWidth);
        }

        private static IRenderable Header()
        {
            var bar = new Grid().Expand();
            bar.AddColumn(new GridColumn().NoWrap());
            bar.AddColumn(new GridColumn().RightAligned());
            var tag = Ui.License is { } license
                ? license.Restricted ? "  [black on yellow] " + Ui.Escape(license.Text) + " [/]" : "  [black on green] " + Ui.Escape(license.Text) + " [/]"
                : string.Empty;
            // Width for the path is the window less 1, 4 and 2, less 32 for the title text, and
            // less the license tag, whose text gains four spaces.
            var room = Console.WindowWidth - 1 - 4 - 32 - 2 - (Ui.License is { } shown ? shown.Text.Length + 4 : 0);
            var line = Ui.Workspace is not null ? $"[grey]{Ui.Escape(Shorten(Ui.Workspace, room))}[/]" : "[grey]No workspace open[/]";
            line += tag;
            bar.AddRow(new Markup("[bold deepskyblue1]CALSAVO[/] [bold]Query Multiple Databases[/]"), new Markup(line));
            return new Panel(bar).Border(BoxBorder.Rounded).BorderColor(Ui.Accent).Expand();
        }

        private static string Shorten(string path, int room)
        {
            if (path.Length <= room) return path;
            // A 20-character path with room 10 becomes "…" followed by its last 9 characters;
            // below 8, nothing is shown.
            return room >= 8 ? "…" + path[^(room - 1)..] : string.Empty;
        }

        private static IRenderable Navigation()
        {
            List<IRenderable> items = [Text.Empty];
            foreach (var section in Ui.Sections)
            {
                var count = Ui.Counts.TryGetValue(section.Id, out var n) ? $" [grey]{n}[/]" : string.Empty;
                // A space marker spanning 24 columns makes the whole row clickable, sending the
                // section's F13-based key.
                var mark = Ui.FrameClickable(' ', 24, Ui.SectionKey(section.Id));
                items.Add(section.Id == Ui.CurrentSection
                    ? new Markup(mark + section.Key + "  " + Ui.Escape(section.Label).PadRight(17), Selected)
                    : new Markup($"{mark}[grey]{section.Key}[/]  {Ui.Escape(section.Label)}{count}"));
            }
            items.Add(Text.Empty);
            items.Add(new Markup($" [grey]Version {Ui.Escape(Ui.Version)}[/]"));
            return new Panel(new Rows(items)).Border(BoxBorder.Rounded).BorderColor(Color.Grey35).Expand();
        }

        private static IRenderable MainArea()
        {
            List<IRenderable> rows = [];
            if (Ui._status is { } status)
            {
                rows.Add(new Markup(status.Ok ? $"[green]✓ {Ui.Escape(status.Text)}[/]" : $"[red]✗ {Ui.Escape(status.Text)}[/]"));
                rows.Add(Text.Empty);
            }
            rows.Add(Ui._main);
            return new Panel(new Rows(rows)).Header($" [bold]{Ui.Escape(Ui._title)}[/] ").Border(BoxBorder.Rounded).BorderColor(Color.Grey35).Padding(1, 0, 1, 0).Expand();
        }

        private static IRenderable Footer()
        {
            var hints = Ui._hints.Select(h =>
            {
                var keys = Ui.HintKeys(h.Key);
                // The span covers the marker, key, space, space and description: "Esc" with "Back"
                // spans 3 + 4 + 3 = 10 columns.
                var mark = keys is null ? " " : Ui.FrameClickable(' ', h.Key.Length + h.Desc.Length + 3, keys);
                return $"[black on grey70]{mark}{Ui.Escape(h.Key)} [/] {Ui.Escape(h.Desc)}";
            }).ToList();
            // Not clickable; shown only when ReadKey treats digits as navigation.
            if (Ui.CurrentSection is not null) hints.Add("[black on grey70] 0-9 [/] Sections");
            return new Markup(" " + string.Join("  ", hints));
        }
    }
}
