using System.Runtime.InteropServices;

namespace CALSAVO.Tui.Framework;

/// <summary>
/// <c>Console.ReadKey</c> alone cannot report the mouse and, in a console without the VT input mode, delivers a
/// wheel click as a run of characters -- <c>ESC [ &lt; 64 ; 31 ; 21 M</c> -- with no escape event at all. On Windows this
/// class reads raw input records; everywhere it asks for mouse modes 1000/1006 and recognises the SGR sequences.
/// Either way every event, whether a key or a click, goes back to the application through
/// <see cref="TryRead"/>, so there is one notion of input.
/// </summary>
/// <remarks>
/// The Windows path turns QuickEdit Mode off, which would otherwise swallow the very clicks the menu is listening for.
/// </remarks>
internal static class Input
{
    private const char ESCAPE = '\u001B';
    private static readonly List<ConsoleKeyInfo> _raw = [];
    private static readonly Queue<ConsoleKeyInfo> _keys = [];

    /// <summary>Turns a mouse event into the keys it stands for.</summary>
    public static Func<MouseEvent, IEnumerable<ConsoleKeyInfo>>? Mouse { get; set; }

    public static void EnableMouse()
    {
        if (OperatingSystem.IsWindows()) WindowsConsole.Enable();
        // Button reporting, then SGR so that a click is one sequence with legible coordinates.
        Console.Write("\u001b[?1000h\u001b[?1006h");
    }

    public static void DisableMouse()
    {
        Console.Write("\u001b[?1006l\u001b[?1000l");
        if (OperatingSystem.IsWindows()) WindowsConsole.Restore();
    }

    public static bool TryRead(out ConsoleKeyInfo key)
    {
        ReadRaw();
        Parse();
        return _keys.TryDequeue(out key);
    }

    /// <summary>Anything that arrived while no screen was waiting for a key.</summary>
    public static void Discard() { while (TryRead(out _)) { } }

    /// <summary>Queues keys to be read as though they had been typed.</summary>
    public static void Push(IEnumerable<ConsoleKeyInfo> keys)
    {
        foreach (var key in keys) _keys.Enqueue(key);
    }

    /// <summary>Returns whether any raw input was taken, so <see cref="Parse"/> can ask for more to be sure of it.</summary>
    private static bool ReadRaw()
    {
        if (OperatingSystem.IsWindows()) return WindowsConsole.Read(_raw, OnMouse);
        // The UI refuses redirected input (Ui.RunAsync), so without a console only keys queued with Push arrive, as in tests.
        if (Console.IsInputRedirected) return false;
        bool any = false;
        while (Console.KeyAvailable) { _raw.Add(Console.ReadKey(intercept: true)); any = true; }
        return any;
    }

    // The console hands back one character per record, so an escape sequence arrives the same way typed text would.
    // Holding a buffer across reads is what lets a Left arrow be recognised as a Left arrow.
    private static void Parse()
    {
        while (_raw.Count > 0)
        {
            var first = _raw[0];
            if (first.KeyChar != ESCAPE || first.Modifiers != 0)
            {
                _keys.Enqueue(first.Key != ConsoleKey.None ? first : FromChar(first.KeyChar, false));
                _raw.RemoveAt(0);
                continue;
            }

            var outcome = ParseEscape(out int length);
            // Incomplete: wait for more input rather than guessing, but not forever.
            if (outcome == 0 && WaitForMore()) continue;
            if (outcome == 1) { _raw.RemoveRange(0, length); continue; }

            // Nothing followed, or it was not a sequence: a lone Escape key.
            _keys.Enqueue(new(ESCAPE, ConsoleKey.Escape, false, false, false));
            _raw.RemoveAt(0);
        }
    }

    /// <summary>
    /// Waits briefly for the rest of a sequence, so that half of one is not taken as an Escape followed by text.
    /// Sleeping rather than spinning.
    /// </summary>
    private static bool WaitForMore()
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(50);
        while (DateTime.UtcNow < deadline)
        {
            if (ReadRaw()) return true;
            Thread.Sleep(5);
        }
        return false;
    }

    /// <returns>
    ///  1 = recognised and consumed, 0 = incomplete, -1 = not a sequence, so the escape is a key of its own.
    /// </returns>
    private static int ParseEscape(out int length)
    {
        length = 0;
        if (_raw.Count < 2) return 0;

        char introducer = _raw[1].KeyChar;
        if (introducer != '[' && introducer != 'O')
        {
            // Not a sequence: two escapes are an Escape key and whatever the second one begins; an escape followed
            // by any other key is that key with Alt.
            if (_raw[1].KeyChar == ESCAPE) return -1;
            var key = _raw[1].Key != ConsoleKey.None ? _raw[1] : FromChar(_raw[1].KeyChar, false);
            _keys.Enqueue(new(key.KeyChar, key.Key,
                (key.Modifiers & ConsoleModifiers.Shift) != 0, true, (key.Modifiers & ConsoleModifiers.Control) != 0));
            length = 2;
            return 1;
        }

        int index = 2;
        char prefix = '\0';
        if (index < _raw.Count && _raw[index].KeyChar is '<' or '>' or '?')
        {
            prefix = _raw[index].KeyChar;
            index++;
        }

        var parameters = new List<int> { 0 };
        for (; index < _raw.Count; index++)
        {
            char c = _raw[index].KeyChar;
            if (char.IsAsciiDigit(c)) { parameters[^1] = Math.Min(100_000, parameters[^1] * 10 + (c - '0')); continue; }
            if (c == ';') { parameters.Add(0); continue; }
            if (c < '@' || c > '~') return -1;

            length = index + 1;
            if (prefix == '<') MouseReport(parameters, c);
            else if (prefix == '\0' && ToKey(introducer, parameters, c) is { } key) _keys.Enqueue(key);
            return 1;
        }
        return 0;
    }

    /// <summary>Button, then column, then row - one-based, as terminals number the screen.</summary>
    private static void MouseReport(List<int> parameters, char final)
    {
        if (parameters.Count < 3) return;
        int button = parameters[0] & ~(4 | 8 | 16);   // modifier bits - shift, alt and control can accompany a click
        int column = parameters[1] - 1, row = parameters[2] - 1;

        if (final == 'M' && button == 0) { OnMouse(new(row, column, MouseAction.Click)); return; }
        if (button == 64) OnMouse(new(row, column, MouseAction.WheelUp));
        else if (button == 65) OnMouse(new(row, column, MouseAction.WheelDown));
    }

    private static ConsoleKeyInfo? ToKey(char introducer, List<int> parameters, char final)
    {
        int modifiers = parameters.Count > 1 ? Math.Max(0, parameters[1] - 1) : 0;
        ConsoleKey? key = final switch
        {
            'A' => ConsoleKey.UpArrow,
            'B' => ConsoleKey.DownArrow,
            'C' => ConsoleKey.RightArrow,
            'D' => ConsoleKey.LeftArrow,
            'H' => ConsoleKey.Home,
            'F' => ConsoleKey.End,
            'P' => ConsoleKey.F1,
            'Q' => ConsoleKey.F2,
            'R' => ConsoleKey.F3,
            'S' => ConsoleKey.F4,
            'Z' => ConsoleKey.Tab,   // Shift-Tab
            '~' => parameters[0] switch
            {
                1 or 7 => ConsoleKey.Home,
                2 => ConsoleKey.Insert,
                3 => ConsoleKey.Delete,
                4 or 8 => ConsoleKey.End,
                5 => ConsoleKey.PageUp,
                6 => ConsoleKey.PageDown,
                11 or 12 or 13 or 14 or 15 => ConsoleKey.F1 + (parameters[0] - 11),
                17 or 18 or 19 or 20 or 21 => ConsoleKey.F6 + (parameters[0] - 17),
                23 or 24 => ConsoleKey.F11 + (parameters[0] - 23),
                _ => null,
            },
            _ => null,
        };
        if (key is null) return null;

        bool shift = (modifiers & 1) != 0 || final == 'Z';
        return new(key == ConsoleKey.Tab ? '\t' : '\0', key.Value, shift, (modifiers & 2) != 0, (modifiers & 4) != 0);
    }

    /// <summary>Maps a plain character to the key that types it.</summary>
    private static ConsoleKeyInfo FromChar(char c, bool alt) => c switch
    {
        '\r' => new('\r', ConsoleKey.Enter, false, alt, false),
        '\n' => new('\n', ConsoleKey.Enter, false, alt, true),
        '\t' => new('\t', ConsoleKey.Tab, false, alt, false),
        '\b' or '\u007f' => new('\b', ConsoleKey.Backspace, false, alt, c == '\b'),
        ' ' => new(' ', ConsoleKey.Spacebar, false, alt, false),
        ESCAPE => new(ESCAPE, ConsoleKey.Escape, false, alt, false),
        _ when c is >= '\x01' and <= '\x1a' => new(c, (ConsoleKey)('A' + c - 1), false, alt, true),
        _ when char.IsAsciiLetterLower(c) => new(c, (ConsoleKey)('A' + c - 'a'), false, alt, false),
        _ when char.IsAsciiLetterUpper(c) => new(c, (ConsoleKey)('A' + c - 'A'), true, alt, false),
        _ when char.IsAsciiDigit(c) => new(c, (ConsoleKey)('0' + c - '0'), false, alt, false),
        _ => new(c, ConsoleKey.None, false, alt, false),
    };

    private static void OnMouse(MouseEvent mouse)
    {
        if (Mouse is not null) Push(Mouse(mouse));
    }

    /// <summary>
    /// Windows console input, read as raw records so that mouse events arrive alongside the keys.
    /// </summary>
    private static class WindowsConsole
    {
        private const ushort KEY_EVENT = 0x0001, MOUSE_EVENT = 0x0002;
        private const uint ENABLE_MOUSE_INPUT = 0x0010, ENABLE_QUICK_EDIT_MODE = 0x0040,
                           ENABLE_EXTENDED_FLAGS = 0x0080, ENABLE_VIRTUAL_TERMINAL_INPUT = 0x0200;
        private const uint RIGHT_ALT_PRESSED = 0x0001, LEFT_ALT_PRESSED = 0x0002,
                           RIGHT_CTRL_PRESSED = 0x0004, LEFT_CTRL_PRESSED = 0x0008, SHIFT_PRESSED = 0x0010;
        private const uint FROM_LEFT_1ST_BUTTON_PRESSED = 0x0001, DOUBLE_CLICK = 0x0002, MOUSE_WHEELED = 0x0004;
        private const ushort VK_SHIFT = 0x10, VK_MENU = 0x12, VK_CAPITAL = 0x14, VK_NUMLOCK = 0x90, VK_SCROLL = 0x91;
        private static uint? _originalMode;
        private static readonly INPUT_RECORD[] _buffer = new INPUT_RECORD[128];

        [DllImport("kernel32.dll")] private static extern nint GetStdHandle(int handle);
        [DllImport("kernel32.dll")] private static extern int GetConsoleMode(nint handle, out uint mode);
        [DllImport("kernel32.dll")] private static extern int SetConsoleMode(nint handle, uint mode);
        [DllImport("kernel32.dll")] private static extern int GetNumberOfConsoleInputEvents(nint handle, out uint count);
        [DllImport("kernel32.dll")] private static extern int ReadConsoleInputW(nint handle, [Out] INPUT_RECORD[] buffer, uint length, out uint read);

        public static void Enable()
        {
            nint input = GetStdHandle(-10);
            if (GetConsoleMode(input, out uint mode) == 0) return;
            _originalMode ??= mode;

            // ENABLE_EXTENDED_FLAGS is what lets the QuickEdit bit be cleared at all. If the host rejects the whole
            // mode, try again without VT input so clicks at least keep working there.
            uint wanted = (mode | ENABLE_MOUSE_INPUT | ENABLE_EXTENDED_FLAGS | ENABLE_VIRTUAL_TERMINAL_INPUT) & ~ENABLE_QUICK_EDIT_MODE;
            if (SetConsoleMode(input, wanted) == 0)
                SetConsoleMode(input, wanted & ~ENABLE_VIRTUAL_TERMINAL_INPUT);
        }

        // Puts the original mode back, apart from the processed-input bit, which keeps its current setting.
        public static void Restore()
        {
            if (_originalMode is { } original)
            {
                nint input = GetStdHandle(-10);
                if (GetConsoleMode(input, out uint current) != 0)
                    SetConsoleMode(input, (original & ~1u) | (current & 1u));
                _originalMode = null;
            }
        }

        public static bool Read(List<ConsoleKeyInfo> raw, Action<MouseEvent> mouse)
        {
            nint input = GetStdHandle(-10);
            bool any = false;
            while (true)
            {
                if (GetNumberOfConsoleInputEvents(input, out uint available) == 0 || available <= 0) break;
                if (ReadConsoleInputW(input, _buffer, (uint)Math.Min(available, _buffer.Length), out uint read) == 0 || read == 0) break;
                for (int i = 0; i < read; i++)
                {
                    var record = _buffer[i];
                    if (record.EventType == KEY_EVENT && ToRaw(record.KeyEvent) is { } key)
                    {
                        for (int repeat = 0; repeat < Math.Max((ushort)1, record.KeyEvent.wRepeatCount); repeat++) raw.Add(key);
                        any = true;
                    }
                    else if (record.EventType == MOUSE_EVENT)
                    {
                        var m = record.MouseEvent;
                        int row = m.Y - Console.WindowTop, column = m.X - Console.WindowLeft;
                        if ((m.dwEventFlags & MOUSE_WHEELED) != 0)
                        {
                            mouse(new(row, column, (int)m.dwButtonState >> 16 > 0 ? MouseAction.WheelUp : MouseAction.WheelDown));
                            any = true;
                        }
                        else if ((m.dwEventFlags & ~DOUBLE_CLICK) == 0 && (m.dwButtonState & FROM_LEFT_1ST_BUTTON_PRESSED) != 0)
                        {
                            mouse(new(row, column, MouseAction.Click));
                            any = true;
                        }
                    }
                }
            }
            return any;
        }

        private static ConsoleKeyInfo? ToRaw(KEY_EVENT_RECORD k)
        {
            ushort virtualKey = k.wVirtualKeyCode;
            char character = (char)k.UnicodeChar;

            // Key-up carries nothing, except the release of Alt that delivers a character entered with Alt held down.
            if (k.bKeyDown == 0 && (virtualKey != VK_MENU || character == 0)) return null;

            // A key with a character is handed on as text; FromChar works out which key it was.
            if (character != 0) return new(character, ConsoleKey.None, false, false, false);

            if (virtualKey is >= VK_SHIFT and <= VK_MENU or VK_CAPITAL or VK_NUMLOCK or VK_SCROLL || virtualKey == 0)
                return null;
            return new((char)0, (ConsoleKey)virtualKey,
                (k.dwControlKeyState & SHIFT_PRESSED) != 0,
                (k.dwControlKeyState & (LEFT_ALT_PRESSED | RIGHT_ALT_PRESSED)) != 0,
                (k.dwControlKeyState & (LEFT_CTRL_PRESSED | RIGHT_CTRL_PRESSED)) != 0);
        }

        // The native record is a union: the key and mouse records share the bytes after the event type, so
        // `record.EventType` says which of them to read.
        [StructLayout(LayoutKind.Explicit)]
        private struct INPUT_RECORD
        {
            [FieldOffset(0)] public ushort EventType;
            [FieldOffset(4)] public KEY_EVENT_RECORD KeyEvent;
            [FieldOffset(4)] public MOUSE_EVENT_RECORD MouseEvent;
        }
        private struct KEY_EVENT_RECORD { public int bKeyDown; public ushort wRepeatCount; public ushort wVirtualKeyCode; public ushort wVirtualScanCode; public ushort UnicodeChar; public uint dwControlKeyState; }
        private struct MOUSE_EVENT_RECORD { public short X; public short Y; public uint dwButtonState; public uint dwControlKeyState; public uint dwEventFlags; }
    }
}
