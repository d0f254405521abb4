/*
 * Drives the built helper as a child process, as a user would. Each test either runs it with
 * --describe and parses the JSON array it prints, or sends JSON configure and release lines on its
 * standard input and reads JSON reply lines from its standard output. Key presses go separately,
 * as "modifiers key" lines appended to a per-test FIFO whose path the helper gets from
 * HOTKEY_KEYBOARD. The constructor creates that FIFO and Dispose kills any still-running helper
 * and deletes it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

// Each test runs the built Program.exe under mono, as a user runs it, with the stand-in for Windows from
// stubs/ and a FIFO as its keyboard.
public sealed class ProgramTests : IDisposable
{
    /// <summary>
    /// Two distinct ids, so a reply's generation shows which configure set is active.
    /// </summary>
    private const string A = "6f1c2d3e-0000-4000-8000-000000000001", B = "6f1c2d3e-0000-4000-8000-000000000002";
    /// <summary>
    /// Maps the test output folder onto the program's build folder, e.g.
    /// ".../tests/bin/Debug/net10.0/" becomes ".../src/bin/Debug/net48/Program.exe", so both
    /// projects must share that layout.
    /// </summary>
    private static readonly string Exe = AppContext.BaseDirectory.Replace("tests/bin", "src/bin").Replace("net10.0", "net48") + "Program.exe";
    /// <summary>
    /// A fresh Guid per test instance keeps concurrent tests from sharing one keyboard FIFO.
    /// </summary>
    private readonly string keyboard = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    /// <summary>
    /// Only the most recent Start is kept; Send, Press, Expect and Dispose all act on it.
    /// </summary>
    private Process process;

    [DllImport("libc")] private static extern int mkfifo(string path, uint mode);

    /// <summary>
    /// 0x180 is octal 600: read and write for the owner only.
    /// </summary>
    public ProgramTests() { mkfifo(keyboard, 0x180); }

    public void Dispose()
    {
        if (process != null && !process.HasExited) process.Kill();
        // File.Delete does not throw if the path is already gone.
        File.Delete(keyboard);
    }

    private Process Start(params string[] args)
    {
        // Input and output are redirected so tests can write requests and read replies line by
        // line.
        var info = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true };
        info.ArgumentList.Add(Exe);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["HOTKEY_KEYBOARD"] = keyboard;
        return process = Process.Start(info);
    }

    /// <summary>
    /// Reads output to the end, so this waits for the helper to exit; the array holds one entry per
    /// name, in order.
    /// </summary>
    private JsonArray Describe(params string[] names) => JsonNode.Parse(Start(names.Prepend("--describe").ToArray()).StandardOutput.ReadToEnd()).AsArray();

    /// <summary>
    /// In these tests 0x4000 is always set, Alt adds 1, Ctrl 2 and Shift 4, and a refused name
    /// reports key 0.
    /// </summary>
    private static void Check(JsonNode description, string binding, bool valid, uint modifiers, uint key)
    {
        Assert.Equal(binding, (string)description["binding"]);
        Assert.Equal(valid, (bool)description["valid"]);
        Assert.Equal(modifiers, (uint)description["modifiers"]);
        Assert.Equal(key, (uint)description["key"]);
    }

    /// <summary>
    /// Flushing makes the line leave the pipe now, before any press that follows.
    /// </summary>
    private void Send(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }

    /// <summary>
    /// Keys is object[] so a test can slip in a non-string key.
    /// </summary>
    private static string Configure(string id, params object[] keys) => JsonSerializer.Serialize(new { id, action = "configure", keys });

    private static string Release(string id) => JsonSerializer.Serialize(new { id, action = "release" });

    // Presses reach the helper on another channel than its input, so the lines written before a press are
    // given a moment to be read first.
    private void Press(uint modifiers, uint key) { Thread.Sleep(300); File.AppendAllText(keyboard, $"{modifiers} {key}\n"); }

    private void Expect(object reply)
    {
        // The timeout makes a missing reply fail the test instead of hanging it.
        var line = process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)).Result;
        // Reparsing normalizes whitespace, but property order must still match the anonymous
        // object's.
        Assert.Equal(JsonSerializer.Serialize(reply), JsonNode.Parse(line).ToJsonString());
    }

    private static object Configured(string generation, string[] applied, params string[] failed) => new { type = "configured", generation, applied, failed };

    private static object Fired(string generation, string binding) => new { type = "fired", generation, binding };

    [Fact]
    public void DescribeReadsEachName()
    {
        var descriptions = Describe("Ctrl+KeyA", "F5", "Shift+Ctrl+KeyA");
        Assert.Equal(3, descriptions.Count);
        Check(descriptions[0], "Ctrl+KeyA", true, 0x4002, 65);
        Check(descriptions[1], "F5", true, 0x4000, 0x74);
        // Shift is recorded, then Ctrl out of order ends the read with no key.
        Check(descriptions[2], "Shift+Ctrl+KeyA", false, 0x4004, 0);
    }

    [Fact]
    public void DescribeTakesModifiersInCtrlAltShiftOrderOnly()
    {
        var descriptions = Describe("Ctrl+Alt+Shift+KeyA", "Alt+Shift+KeyA", "Alt+Ctrl+KeyA", "Shift+Alt+KeyA");
        Check(descriptions[0], "Ctrl+Alt+Shift+KeyA", true, 0x4007, 65);
        Check(descriptions[1], "Alt+Shift+KeyA", true, 0x4005, 65);
        Assert.False((bool)descriptions[2]["valid"]);
        Assert.False((bool)descriptions[3]["valid"]);
    }

    [Fact]
    public void DescribeReadsF1ToF24Only()
    {
        // F0 to F25, then F01 and F+3; only indices 1 to 24 should be valid.
        var descriptions = Describe(Enumerable.Range(0, 26).Select(n => "F" + n).Append("F01").Append("F+3").ToArray());
        // Fn maps to 0x70 + n - 1, e.g. F5 gives 0x74.
        for (var n = 1; n <= 24; n++) Check(descriptions[n], "F" + n, true, 0x4000, (uint)(0x70 + n - 1));
        foreach (var index in new[] { 0, 25, 26, 27 }) Assert.False((bool)descriptions[index]["valid"]);
    }

    [Fact]
    public void DescribeReadsLettersDigitsNumpadAndNamedKeys()
    {
        var descriptions = Describe("KeyA", "KeyZ", "Digit0", "Numpad3", "Escape", "Keya", "Digit", "Numpad10", "Esc");
        Check(descriptions[0], "KeyA", true, 0x4000, 65);
        Check(descriptions[1], "KeyZ", true, 0x4000, 90);
        Check(descriptions[2], "Digit0", true, 0x4000, 48);
        Check(descriptions[3], "Numpad3", true, 0x4000, 0x63);
        Check(descriptions[4], "Escape", true, 0x4000, 27);
        for (var index = 5; index < 9; index++) Assert.False((bool)descriptions[index]["valid"]);
    }

    [Fact]
    public void DescribeRefusesReservedAndOverlongNames()
    {
        // Both refusals come before any modifier is read, which the modifiers field shows.
        var longest = "Ctrl+" + new string('x', 59);
        // longest is 64 characters and still has its Ctrl read; 65 characters is refused outright.
        var descriptions = Describe("Alt+F4", "Ctrl+Alt+Delete", "Alt+F5", longest, longest + "x");
        Check(descriptions[0], "Alt+F4", false, 0x4000, 0);
        Check(descriptions[1], "Ctrl+Alt+Delete", false, 0x4000, 0);
        Check(descriptions[2], "Alt+F5", true, 0x4001, 0x74);
        Check(descriptions[3], longest, false, 0x4002, 0);
        Check(descriptions[4], longest + "x", false, 0x4000, 0);
    }

    [Fact]
    public void ConfigureRepliesWithWhatRegisteredAndWhatFailed()
    {
        Start();
        Send(Configure(A, "Ctrl+KeyA", "F12", "Alt+Digit1"));
        // Applied keeps request order; F12 is listed under failed instead.
        Expect(Configured(A, new[] { "Ctrl+KeyA", "Alt+Digit1" }, "F12"));
    }

    [Fact]
    public void PressOfConfiguredHotkeySendsFired()
    {
        Start();
        Send(Configure(A, "Ctrl+KeyA", "Alt+Digit1"));
        Expect(Configured(A, new[] { "Ctrl+KeyA", "Alt+Digit1" }));
        Press(0x4001, 49);
        Expect(Fired(A, "Alt+Digit1"));
    }

    [Fact]
    public void InvalidConfigureGetsNoReplyAndKeepsTheSet()
    {
        Start();
        Send(Configure(A, "Ctrl+KeyA"));
        Expect(Configured(A, new[] { "Ctrl+KeyA" }));
        // Each line below breaks one rule: a reserved name, a non-string key, a duplicate key,
        // keys not an array, a bad id, malformed JSON. None gets a reply, and A's set keeps
        // firing.
        Send(Configure(B, "KeyB", "Alt+F4"));
        Send(Configure(B, "KeyB", 1));
        Send(Configure(B, "KeyB", "KeyB"));
        Send(JsonSerializer.Serialize(new { id = B, action = "configure", keys = "KeyB" }));
        Send(Configure("not-a-guid", "KeyB"));
        Send("{not json");
        Press(0x4002, 65);
        Expect(Fired(A, "Ctrl+KeyA"));
    }

    [Fact]
    public void ReleaseStopsTheActiveSetOnly()
    {
        Start();
        Send(Configure(A, "Ctrl+KeyA"));
        Expect(Configured(A, new[] { "Ctrl+KeyA" }));
        // Releasing an id that is not active changes nothing.
        Send(Release(B));
        Press(0x4002, 65);
        Expect(Fired(A, "Ctrl+KeyA"));
        Send(Release(A));
        Press(0x4002, 65);
        // A fired line for the released set would come before this reply.
        Send(Configure(B, "KeyB"));
        Expect(Configured(B, new[] { "KeyB" }));
    }

    [Fact]
    public void EndOfInputEndsTheHelper()
    {
        Start();
        Send(Configure(A, "Ctrl+KeyA"));
        Expect(Configured(A, new[] { "Ctrl+KeyA" }));
        // End of input should make the helper exit with code 0.
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(30000));
        Assert.Equal(0, process.ExitCode);
    }

    [Fact]
    public void LineOver16KiBEndsTheHelper()
    {
        Start();
        // A line of exactly 16 KiB is still read.
        var configure = Configure(A, "Ctrl+KeyA");
        // PadRight fills to 16384 characters and WriteLine adds the newline.
        Send(configure.PadRight(16 * 1024));
        Expect(Configured(A, new[] { "Ctrl+KeyA" }));
        Send(configure.PadRight(16 * 1024 + 1));
        Assert.True(process.WaitForExit(30000));
        Assert.Equal(0, process.ExitCode);
    }
}
