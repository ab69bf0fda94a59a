// The window's jobs, through the program's own code and the line protocol of stubs/ (README).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class Tests
{
    static Tests()
    {
        // Under Mono, LocalApplicationData is $XDG_DATA_HOME, read when Program sets its Root.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "MahjongConnect.Tests", Guid.NewGuid().ToString()));
    }
    /// <summary>
    /// The name must match exactly one non-public static method of Program. An exception thrown by
    /// that method reaches the test wrapped in a TargetInvocationException.
    /// </summary>
    static object Call(string name, params object[] args) => typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

    sealed class Page : TextReader
    {
        internal readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
        /// <summary>
        /// A timeout of -1 blocks until a line is added. It gives null only after CompleteAdding
        /// has been called and the queue is empty, which ends the stub's reader loop.
        /// </summary>
        public override string ReadLine() => Lines.TryTake(out var line, -1) ? line : null;
    }
    // Runs a window as Main makes it until it closes (at most 20 s) and returns the output. Each step
    // waits until the output holds its text, then acts.
    static string Play(params (string wait, Action<GameWindow, Page> act)[] steps)
    {
        // The console streams are saved so that the finally block can restore them for the next
        // test.
        var output = new StringWriter(); var page = new Page(); var (stdout, stdin) = (Console.Out, Console.In);
        // Standard input must be replaced before the window exists, because the stub reads
        // Console.In once, when its CoreWebView2 is constructed.
        Console.SetOut(TextWriter.Synchronized(output)); Console.SetIn(page);
        try {
            // The folder from Prepare is handed to the window. The Forms timer ticks on the UI
            // thread, so every step acts on the window from that thread.
            using (var window = new GameWindow((string)Call("Prepare"))) using (var timer = new Timer { Interval = 50 }) {
                int step = 0; var end = DateTime.Now.AddSeconds(20);
                timer.Tick += (s, a) => {
                    // The deadline ends the message loop even when a step never matched, so a
                    // stuck test returns its output instead of hanging.
                    if (DateTime.Now > end) Application.ExitThread();
                    else if (step < steps.Length && output.ToString().Contains(steps[step].wait)) steps[step++].act(window, page);
                };
                timer.Start(); Application.Run(window);
            }
        } finally { page.Lines.CompleteAdding(); Console.SetOut(stdout); Console.SetIn(stdin); }
        return output.ToString();
    }
    /// <summary>
    /// The stub prints "response", the URI, the status, the byte count and the headers, so this
    /// matches the game page answered with a status beginning with 200.
    /// </summary>
    const string Loaded = "response https://mahjong.invalid/ 200";

    [Fact] public void StartLoadsThePageInACentredWindow()
    {
        bool label = true; System.Drawing.Rectangle bounds = default, area = default;
        var output = Play((Loaded, (w, p) => {
            label = w.Controls.OfType<Label>().Single().Visible; bounds = w.Bounds; area = Screen.FromControl(w).WorkingArea; w.Close();
        }));
        // The page must come back as 200 OK with a body whose printed byte count starts with 4.
        Assert.Contains(Loaded + " OK 4", output);
        // The stub joins the headers with " | ", so a single header can be searched for on its
        // own.
        Assert.Contains("Content-Security-Policy: default-src 'none'", output);
        Assert.False(label);
        Assert.True(area.Contains(bounds), bounds + " outside " + area);
        // The left and right margins may differ by at most one pixel to allow for rounding. For
        // example, a 1001-pixel window in a 1920-pixel area leaves margins of 459 and 460, a
        // difference of -1.
        Assert.InRange(bounds.X - area.X - (area.Right - bounds.Right), -1, 1);
        Assert.InRange(bounds.Y - area.Y - (area.Bottom - bounds.Bottom), -1, 1);
    }
    [Fact] public void PrepareWritesTheLoaderAndRewritesItWhenChanged()
    {
        byte[] loader = Program.Get("loader.x64"); var hash = (string)Call("Hash", loader);
        var folder = (string)Call("Prepare");
        // The folder name combines the architecture with the first 12 characters of the loader's
        // hash.
        Assert.Equal(Path.Combine(Program.Root, "Runtime", "x64-" + hash.Substring(0, 12)), folder);
        Assert.Equal(Program.Get("NOTICE"), File.ReadAllBytes(Path.Combine(folder, "NOTICE.txt")));
        // The loader is corrupted and LICENSE.txt is edited. The second Prepare must restore the
        // loader's bytes while leaving the edited LICENSE.txt as it is.
        File.WriteAllBytes(Path.Combine(folder, "WebView2Loader.dll"), new byte[] {1, 2, 3});
        File.WriteAllText(Path.Combine(folder, "LICENSE.txt"), "kept");
        Assert.Equal(folder, Call("Prepare"));
        Assert.Equal(loader, File.ReadAllBytes(Path.Combine(folder, "WebView2Loader.dll")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(folder, "LICENSE.txt")));
    }
    [Fact] public void ResolveHandsOutOnlyTheWebView2Assemblies()
    {
        foreach (var name in new[] {"Microsoft.Web.WebView2.Core", "Microsoft.Web.WebView2.WinForms"}) {
            // Resolve takes the sender and the event arguments. A full display name and a bare
            // name must yield the very same Assembly object, while any other name yields null.
            var first = (Assembly)Call("Resolve", null, new ResolveEventArgs(name + ", Version=1.0.0.0, Culture=neutral"));
            Assert.Equal(name, first.GetName().Name);
            Assert.Same(first, Call("Resolve", null, new ResolveEventArgs(name)));
        }
        Assert.Null(Call("Resolve", null, new ResolveEventArgs("System.Xml")));
    }
    /// <summary>
    /// The stub's reader thread posts each queued line to the UI thread, so the lines are handled
    /// in order after the current step returns.
    /// </summary>
    static Action<GameWindow, Page> Send(params string[] lines) => (w, p) => { foreach (var line in lines) p.Lines.Add(line); };
    /// <summary>
    /// The window's private bool fields are set directly, so that the "ready" and "closing"
    /// branches can be reached without waiting for real timing.
    /// </summary>
    static void Field(GameWindow w, string name, bool value) => typeof(GameWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(w, value);
    static void WndProc(GameWindow w, int id) => typeof(GameWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(w, new object[] {Message.Create(w.Handle, id, IntPtr.Zero, IntPtr.Zero)});

    [Fact] public void BringBackRestoresAMinimizedWindowAndOtherMessagesGoToTheBase()
    {
        var state = FormWindowState.Minimized;
        // WM_CLOSE passes to the base handler, which closes the window and ends Play. The "script
        // " asserted below shows that this close went through the window's closing handling.
        var output = Play((Loaded, (w, p) => { w.WindowState = state; WndProc(w, Program.BringBack); state = w.WindowState; WndProc(w, 0x10); })); // WM_CLOSE
        Assert.Equal(FormWindowState.Normal, state);
        Assert.Contains("script ", output);
    }
    [Fact] public void OnlyTheGameIsServedAndNavigatedTo()
    {
        var output = Play((Loaded, Send("request https://x.invalid/a.js", "navigate https://x.invalid/", "open https://x.invalid/")), ("blocked", (w, p) => w.Close()));
        // The "\n" separators assume Console.WriteLine ends lines with "\n", as Mono does on Unix.
        // The 204 line ends at its byte count because the stub trims the trailing space left by
        // empty headers.
        Assert.Contains("response https://x.invalid/a.js 204 No Content 0\ncancelled https://x.invalid/\nblocked https://x.invalid/", output);
    }
    [Fact] public void DeactivatingOrMinimizingPausesAndActivatingUnmutes()
    {
        var other = new Form();
        // Showing another form deactivates the window, which mutes it and posts pause. Activating
        // it again unmutes it, and minimizing mutes it and posts pause a second time; the final
        // wait text includes the earlier lines so it can match only after that second pause.
        var output = Play((Loaded, (w, p) => other.Show()), ("posted pause", (w, p) => { other.Close(); w.Activate(); }),
            ("muted False", (w, p) => w.WindowState = FormWindowState.Minimized), ("muted False\nmuted True\nposted pause", (w, p) => w.Close()));
        Assert.Contains("muted True\nposted pause\nmuted False\nmuted True\nposted pause\n", output);
    }
    [Fact] public void FullscreenCoversTheScreenAndComesBack()
    {
        var seen = new object[4];
        // The values are stored as tuples so that Assert.Equal compares bounds, state and border
        // field by field. Full screen must equal the screen's bounds with no border, and leaving
        // it must restore all three starting values.
        Play((Loaded, (w, p) => { seen[0] = (w.Bounds, w.WindowState, w.FormBorderStyle); p.Lines.Add("message fullscreen"); }),
            ("posted full", (w, p) => { seen[1] = (w.Bounds, w.FormBorderStyle); seen[2] = (Screen.FromControl(w).Bounds, FormBorderStyle.None); p.Lines.Add("message fullscreen"); }),
            ("posted window", (w, p) => { seen[3] = (w.Bounds, w.WindowState, w.FormBorderStyle); w.Close(); }));
        Assert.Equal(seen[2], seen[1]); Assert.Equal(seen[0], seen[3]);
    }
    [Fact] public void HomepageTellsThePageWhenItCannotBeOpened()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        try {
            // With PATH holding only the data folder, no program on the usual path is found; the
            // finally block restores PATH for the tests that follow.
            Environment.SetEnvironmentVariable("PATH", Program.Root);
            Assert.Contains("posted failed", Play((Loaded, Send("message homepage")), ("posted failed", (w, p) => w.Close())));
        } finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
    [Fact] public void ClosingSavesThePageThenCloses()
    {
        bool closed = false;
        var output = Play((Loaded, (w, p) => { w.FormClosed += (s, a) => closed = true; w.Close(); }));
        // The stub prints each script it is given and completes it with "null", so this line shows
        // the save script ran before the window closed.
        Assert.Contains("script if(started&&!modal.open)tick();save();", output);
        Assert.True(closed);
    }
    [Fact] public void ACrashShowsTheMessageBoxAndExitsWithOne()
    {
        string box = null;
        Play((Loaded, (w, p) => {
            // The message box blocks inside its own modal loop, but this timer still ticks. It
            // records the title of any form other than the window, closes that form and then stops
            // itself.
            var timer = new Timer { Interval = 100, Enabled = true };
            timer.Tick += (s, a) => { foreach (var f in Application.OpenForms.OfType<Form>().Where(f => f != w).ToList()) { box = f.Text; f.Close(); timer.Dispose(); } };
            p.Lines.Add("crash");
        }));
        Assert.Equal(Program.Title, box); Assert.Equal(1, Environment.ExitCode);
        // The exit code is reset so that the crash's 1 does not become the exit code of the whole
        // test run.
        Environment.ExitCode = 0;
    }
    [Fact] public void MessagesBeforeTheLoadOrWhileClosingAreIgnoredAndClosingStaysCancelled()
    {
        bool open = false;
        // Lines are handled in order, so the response for the marker request proves that the
        // preceding message had already been ignored.
        var output = Play((Loaded, (w, p) => { Field(w, "ready", false); Send("message fullscreen", "request https://x.invalid/1")(w, p); }),
            ("x.invalid/1", (w, p) => { Field(w, "ready", true); Field(w, "closing", true); Send("message fullscreen", "request https://x.invalid/2")(w, p); }),
            ("x.invalid/2", (w, p) => { w.Close(); open = w.Visible; Application.ExitThread(); }));
        Assert.DoesNotContain("posted full", output); Assert.DoesNotContain("script if", output); Assert.True(open);
    }
}
