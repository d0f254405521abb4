/*
 * Runs a helper that registers global hotkeys on behalf of a client that talks to it over standard
 * input and output, with one JSON object per line in each direction. A background thread reads
 * stdin lines into a concurrent queue and wakes the main thread with a posted thread message. The
 * main thread runs the Win32 message loop, parses and applies each queued command, and reports
 * each hotkey press as a "fired" line. All hotkey state is touched only on the main thread.
 * Registrations are released when the loop ends.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal static class Program
{
    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private const uint MOD_NOREPEAT = 0x4000;
    private const uint WM_HOTKEY = 0x0312;
    private const uint WM_COMMAND_READY = 0x8001;
    private const uint WM_QUIT = 0x0012;
    /// <summary>
    /// Caps both an incoming stdin line in ReadCommands and the JSON length the serializer accepts.
    /// </summary>
    private const int MaximumLineLength = 16 * 1024;
    private const int MaximumBindings = 128;
    private const int MaximumDescriptions = 1024;

    /// <summary>
    /// The last lookup in TryParseBinding. It uses the default comparer, so names must match
    /// exactly in case: "Escape" is found, but "escape" is not.
    /// </summary>
    private static readonly Dictionary<string, uint> NamedKeys = new Dictionary<string, uint>
    {
        { "Backspace", 8 }, { "Tab", 9 }, { "Enter", 13 },
        { "Pause", 19 }, { "CapsLock", 20 }, { "Escape", 27 },
        { "Space", 32 }, { "PageUp", 33 }, { "PageDown", 34 },
        { "End", 35 }, { "Home", 36 }, { "ArrowLeft", 37 },
        { "ArrowUp", 38 }, { "ArrowRight", 39 }, { "ArrowDown", 40 },
        { "PrintScreen", 44 }, { "Insert", 45 }, { "Delete", 46 },
        { "NumpadMultiply", 106 }, { "NumpadAdd", 107 }, { "NumpadSubtract", 109 },
        { "NumpadDecimal", 110 }, { "NumpadDivide", 111 }, { "NumLock", 144 },
        { "ScrollLock", 145 }, { "AudioVolumeMute", 173 }, { "AudioVolumeDown", 174 },
        { "AudioVolumeUp", 175 }, { "MediaTrackNext", 176 }, { "MediaTrackPrevious", 177 },
        { "MediaStop", 178 }, { "MediaPlayPause", 179 }, { "Semicolon", 186 },
        { "Equal", 187 }, { "Comma", 188 }, { "Minus", 189 },
        { "Period", 190 }, { "Slash", 191 }, { "Backquote", 192 },
        { "BracketLeft", 219 }, { "Backslash", 220 }, { "BracketRight", 221 },
        { "Quote", 222 }, { "IntlBackslash", 226 }
    };

    /// <summary>
    /// Lines move through this queue from the reader thread to the message-loop thread. Every other
    /// static is used only on the main thread, apart from ThreadId, which is set before the reader
    /// starts.
    /// </summary>
    private static readonly ConcurrentQueue<string> Commands = new ConcurrentQueue<string>();
    private static readonly Dictionary<int, string> Registered = new Dictionary<int, string>();
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = MaximumLineLength, RecursionLimit = 8 };
    /// <summary>
    /// The id of the configure command whose set is active. While it is null, WM_HOTKEY messages
    /// are ignored, and a release only clears the set when its id equals this value.
    /// </summary>
    private static string Generation;
    /// <summary>
    /// Keeps counting across configurations, so a new set gets ids different from those just
    /// unregistered until the counter wraps.
    /// </summary>
    private static int NextKeyId = 1;
    private static uint ThreadId;

    [StructLayout(LayoutKind.Sequential)]
    private struct Point { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct Message
    {
        public IntPtr Window;
        public uint Id;
        public UIntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public Point Point;
        public uint Private;
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr window, int id);
    [DllImport("user32.dll")] private static extern int GetMessage(out Message message, IntPtr window, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool PeekMessage(out Message message, IntPtr window, uint min, uint max, uint remove);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint thread, uint message, UIntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    /// <summary>
    /// Writes one JSON document per line and flushes right away, so the client sees each reply
    /// without waiting for a buffer to fill.
    /// </summary>
    private static void Send(object value)
    {
        Console.WriteLine(Json.Serialize(value));
        Console.Out.Flush();
    }

    /// <summary>
    /// PeekMessage with remove flag 1 takes queued WM_HOTKEY messages off the queue. Old presses
    /// then cannot be reported under the next generation.
    /// </summary>
    private static void Clear()
    {
        foreach (var id in Registered.Keys) UnregisterHotKey(IntPtr.Zero, id);
        Registered.Clear();
        Generation = null;
        // Drop activations still queued for the ids just unregistered.
        Message discarded;
        while (PeekMessage(out discarded, IntPtr.Zero, WM_HOTKEY, WM_HOTKEY, 1)) { }
    }

    /// <summary>
    /// Modifiers must appear in the order Ctrl, Alt, Shift. For example, "Ctrl+Shift+KeyA" gives
    /// modifiers 0x4006 and key 65, while "Shift+Ctrl+KeyA" is rejected. MOD_NOREPEAT is always
    /// set, even when parsing fails.
    /// </summary>
    private static bool TryParseBinding(string value, out uint modifiers, out uint key)
    {
        modifiers = MOD_NOREPEAT;
        key = 0;
        if (value == null || value.Length > 64 || value == "Alt+F4" || value == "Ctrl+Alt+Delete") return false;
        var rest = value;
        if (rest.StartsWith("Ctrl+")) { modifiers |= MOD_CONTROL; rest = rest.Substring(5); }
        if (rest.StartsWith("Alt+")) { modifiers |= MOD_ALT; rest = rest.Substring(4); }
        if (rest.StartsWith("Shift+")) { modifiers |= MOD_SHIFT; rest = rest.Substring(6); }
        // "F" + n must rebuild the exact text, so "F05" and "F+5" fail. "F12" gives 0x70 + 11 =
        // 0x7B.
        if (rest.Length >= 2 && rest[0] == 'F')
        {
            int n;
            if (int.TryParse(rest.Substring(1), out n) && n >= 1 && n <= 24 && rest == "F" + n) { key = (uint)(0x70 + n - 1); return true; }
            return false;
        }
        // Letters and digits map to their own uppercase character code. For example, "KeyQ" gives
        // 81 and "Digit7" gives 55.
        if (rest.Length == 4 && rest.StartsWith("Key") && rest[3] >= 'A' && rest[3] <= 'Z') { key = rest[3]; return true; }
        if (rest.Length == 6 && rest.StartsWith("Digit") && rest[5] >= '0' && rest[5] <= '9') { key = rest[5]; return true; }
        // "Numpad3" gives 0x60 + 3 = 0x63.
        if (rest.Length == 7 && rest.StartsWith("Numpad") && rest[6] >= '0' && rest[6] <= '9') { key = 0x60u + rest[6] - '0'; return true; }
        return NamedKeys.TryGetValue(rest, out key);
    }

    /// <summary>
    /// The command's "id" must be a GUID in the hyphenated "D" form. It becomes the generation that
    /// owns the hotkey set.
    /// </summary>
    private static void HandleCommand(Dictionary<string, object> command)
    {
        object generationValue, keysValue;
        Guid ignored;
        if (!command.TryGetValue("id", out generationValue) || !(generationValue is string) || !Guid.TryParseExact((string)generationValue, "D", out ignored)) return;
        var generation = (string)generationValue;
        object actionValue;
        if (!command.TryGetValue("action", out actionValue)) return;

        var actionName = (string)actionValue;
        if (actionName == "release")
        {
            // A release carrying any other id is ignored, so a stale client cannot drop a newer
            // configuration.
            if (Generation == generation) Clear();
            return;
        }
        if (actionName != "configure" || !command.TryGetValue("keys", out keysValue)) return;
        var keys = keysValue as ArrayList;
        if (keys == null || keys.Count > MaximumBindings) return;

        var unique = new HashSet<string>();
        uint modifiers, key;
        // Checks every entry before touching the current set. A non-string entry, a duplicate or
        // an invalid binding aborts the whole command, and the old set stays active.
        foreach (var item in keys)
        {
            if (!(item is string) || !unique.Add((string)item) || !TryParseBinding((string)item, out modifiers, out key)) return;
        }

        Clear(); // Nothing can activate a partially replaced set.
        Generation = generation;
        var applied = new List<string>();
        var failed = new List<string>();
        foreach (string item in keys)
        {
            uint itemModifiers, itemKey;
            TryParseBinding(item, out itemModifiers, out itemKey);
            var id = NextKeyId++;
            // Ids wrap back to 1 after 0xBFFF and stay inside 1 to 0xBFFF, so every id passed to
            // RegisterHotKey is positive.
            if (NextKeyId > 0xBFFF) NextKeyId = 1;
            // Key 0x7B is always put in failed without being registered. A RegisterHotKey failure,
            // such as another process already owning the combination, also lands in failed rather
            // than stopping the loop.
            if (itemKey != 0x7B && RegisterHotKey(IntPtr.Zero, id, itemModifiers, itemKey)) { Registered[id] = item; applied.Add(item); }
            else failed.Add(item);
        }
        // The reply lists which bindings were applied and which failed under this generation.
        Send(new { type = "configured", generation, applied, failed });
    }

    /// <summary>
    /// Reads one character at a time, so a line is only complete once '\n' arrives. Each '\r' is
    /// dropped, so CRLF input works.
    /// </summary>
    private static void ReadCommands()
    {
        try
        {
            var current = new StringBuilder();
            int value;
            while ((value = Console.In.Read()) >= 0)
            {
                if (value == '\n')
                {
                    Commands.Enqueue(current.ToString());
                    current.Clear();
                    // Each completed line posts one wake-up message. The main loop drains the
                    // whole queue on each wake-up, so extra wake-ups are harmless.
                    PostThreadMessage(ThreadId, WM_COMMAND_READY, UIntPtr.Zero, IntPtr.Zero);
                }
                else if (value != '\r')
                {
                    // A line longer than MaximumLineLength stops reading altogether. The finally
                    // block then posts WM_QUIT and the helper shuts down.
                    if (current.Length >= MaximumLineLength) break;
                    current.Append((char)value);
                }
            }
        }
        finally { PostThreadMessage(ThreadId, WM_QUIT, UIntPtr.Zero, IntPtr.Zero); }
    }

    /// <summary>
    /// Both encodings are UTF-8 without a byte-order mark, so no BOM bytes come before the first
    /// JSON line.
    /// </summary>
    private static int Main(string[] args)
    {
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);
        // In describe mode nothing is registered. It reports the parse result of up to
        // MaximumDescriptions arguments and exits.
        if (args.Length > 0 && args[0] == "--describe")
        {
            var descriptions = new List<object>();
            for (var index = 1; index < args.Length && index <= MaximumDescriptions; index++)
            {
                uint modifiers, key;
                var valid = TryParseBinding(args[index], out modifiers, out key);
                descriptions.Add(new { binding = args[index], valid = valid, modifiers = modifiers, key = key });
            }
            Send(descriptions);
            return 0;
        }
        ThreadId = GetCurrentThreadId();
        Message initialize;
        // This first PeekMessage call creates the thread's message queue. Otherwise,
        // PostThreadMessage from the reader could fail before the main loop starts.
        PeekMessage(out initialize, IntPtr.Zero, 0, 0, 0);
        var reader = new Thread(ReadCommands);
        reader.IsBackground = true;
        reader.Start();
        try
        {
            Message message;
            // GetMessage returns 0 on the WM_QUIT posted by the reader and -1 on error, so either
            // ends the loop and the finally block unregisters everything.
            while (GetMessage(out message, IntPtr.Zero, 0, 0) > 0)
            {
                if (message.Id == WM_COMMAND_READY)
                {
                    string text;
                    while (Commands.TryDequeue(out text))
                    {
                        try
                        {
                            var command = Json.Deserialize<Dictionary<string, object>>(text);
                            if (command != null) HandleCommand(command);
                        }
                        catch { /* Bad client bytes never crash or widen hotkey ownership. */ }
                    }
                }
                else if (message.Id == WM_HOTKEY && Generation != null)
                {
                    string binding;
                    // For WM_HOTKEY, WParam carries the id passed to RegisterHotKey. It is looked
                    // up in Registered to report the binding text.
                    if (Registered.TryGetValue((int)message.WParam.ToUInt64(), out binding)) Send(new { type = "fired", generation = Generation, binding = binding });
                }
            }
        }
        finally { Clear(); }
        return 0;
    }
}
