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
    static object Call(string name, params object[] args) => typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

    sealed class Page : TextReader
    {
        internal readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
        public override string ReadLine() => Lines.TryTake(out var line, -1) ? line : null;
    }
    // Runs a window as Main makes it until it closes (at most 20 s) and returns the output. Each step
    // waits until the output holds its text, then acts.
    static string Play(params (string wait, Action<GameWindow, Page> act)[] steps)
    {
        var output = new StringWriter(); var page = new Page(); var (stdout, stdin) = (Console.Out, Console.In);
        Console.SetOut(TextWriter.Synchronized(output)); Console.SetIn(page);
        try {
            using (var window = new GameWindow((string)Call("Prepare"))) using (var timer = new Timer { Interval = 50 }) {
                int step = 0; var end = DateTime.Now.AddSeconds(20);
                timer.Tick += (s, a) => {
                    if (DateTime.Now > end) Application.ExitThread();
                    else if (step < steps.Length && output.ToString().Contains(steps[step].wait)) steps[step++].act(window, page);
                };
                timer.Start(); Application.Run(window);
            }
        } finally { page.Lines.CompleteAdding(); Console.SetOut(stdout); Console.SetIn(stdin); }
        return output.ToString();
    }
    const string Loaded = "response https://mahjong.invalid/ 200";

    [Fact] public void StartLoadsThePageInACentredWindow()
    {
        bool label = true; System.Drawing.Rectangle bounds = default, area = default;
        var output = Play((Loaded, (w, p) => {
            label = w.Controls.OfType<Label>().Single().Visible; bounds = w.Bounds; area = Screen.FromControl(w).WorkingArea; w.Close();
        }));
        Assert.Contains(Loaded + " OK 4", output);
        Assert.Contains("Content-Security-Policy: default-src 'none'", output);
        Assert.False(label);
        Assert.True(area.Contains(bounds), bounds + " outside " + area);
        Assert.InRange(bounds.X - area.X - (area.Right - bounds.Right), -1, 1);
        Assert.InRange(bounds.Y - area.Y - (area.Bottom - bounds.Bottom), -1, 1);
    }
    [Fact] public void PrepareWritesTheLoaderAndRewritesItWhenChanged()
    {
        byte[] loader = Program.Get("loader.x64"); var hash = (string)Call("Hash", loader);
        var folder = (string)Call("Prepare");
        Assert.Equal(Path.Combine(Program.Root, "Runtime", "x64-" + hash.Substring(0, 12)), folder);
        Assert.Equal(Program.Get("NOTICE"), File.ReadAllBytes(Path.Combine(folder, "NOTICE.txt")));
        File.WriteAllBytes(Path.Combine(folder, "WebView2Loader.dll"), new byte[] {1, 2, 3});
        File.WriteAllText(Path.Combine(folder, "LICENSE.txt"), "kept");
        Assert.Equal(folder, Call("Prepare"));
        Assert.Equal(loader, File.ReadAllBytes(Path.Combine(folder, "WebView2Loader.dll")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(folder, "LICENSE.txt")));
    }
    [Fact] public void ResolveHandsOutOnlyTheWebView2Assemblies()
    {
        foreach (var name in new[] {"Microsoft.Web.WebView2.Core", "Microsoft.Web.WebView2.WinForms"})
            Assert.Equal(name, ((Assembly)Call("Resolve", null, new ResolveEventArgs(name + ", Version=1.0.0.0, Culture=neutral"))).GetName().Name);
        Assert.Null(Call("Resolve", null, new ResolveEventArgs("System.Xml")));
    }
}
