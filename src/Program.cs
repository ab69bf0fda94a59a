/*
 * Runs a single copy of a game window that hosts an embedded page in WebView2, with the WebView2
 * assemblies, the native loader DLL and the page all read from embedded resources. Main takes a
 * named mutex, or, if another copy already holds it, broadcasts a registered message so that
 * copy's window comes forward, and then exits. Prepare writes the loader for the current
 * architecture to disk before GameWindow starts WebView2 from that folder. The window serves the
 * page itself, blocks every other request and navigation, and trades string messages with the page
 * for pause, fullscreen, homepage and save-on-close.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
static class Program
{
    internal const string Title = "麻将连连看";
    internal static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralvalor", "MahjongConnect");
    /// <summary>
    /// Both copies register the same name and get the same message id. A result of 0 means
    /// registration failed, and every use checks for that.
    /// </summary>
    internal static readonly int BringBack = RegisterWindowMessage("Ralvalor.MahjongConnect.Show.4D31951F");

    [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern int RegisterWindowMessage(string name);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

    internal static Stream Open(string name) => typeof(Program).Assembly.GetManifestResourceStream(name);
    internal static byte[] Get(string name)
    {
        // Reads the whole resource in one call, so its size must fit in an int.
        using (Stream s = Open(name)) using (var r = new BinaryReader(s)) return r.ReadBytes((int)s.Length);
    }
    static System.Reflection.Assembly Resolve(object sender, ResolveEventArgs e)
    {
        var name = new System.Reflection.AssemblyName(e.Name).Name;
        // Supplies only the two WebView2 assemblies, loaded once from resources named after them. Any
        // other request returns null so normal resolution goes on.
        return name == "Microsoft.Web.WebView2.Core" || name == "Microsoft.Web.WebView2.WinForms" ? Array.Find(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == name) ?? System.Reflection.Assembly.Load(Get(name)) : null;
    }
    static string Hash(byte[] bytes)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
    }
    static string Prepare()
    {
        // A 32-bit process always takes x86. A 64-bit one takes arm64 only when the environment
        // variable says ARM64, and x64 otherwise.
        var arch = IntPtr.Size == 4 ? "x86" : Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "ARM64" ? "arm64" : "x64";
        var loader = Get("loader." + arch); var hash = Hash(loader);
        // The folder name carries the first 12 hex digits of the loader's hash, so each different
        // embedded loader gets its own folder.
        var folder = Path.Combine(Root, "Runtime", arch + "-" + hash.Substring(0, 12));
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, "WebView2Loader.dll");
        // The DLL is rewritten when it is missing or its bytes no longer hash to the embedded
        // copy. The text files are written only when missing.
        if (!File.Exists(target) || Hash(File.ReadAllBytes(target)) != hash) File.WriteAllBytes(target, loader);
        foreach (var file in new[] {"LICENSE", "NOTICE"}) {
            var path = Path.Combine(folder, file + ".txt");
            if (!File.Exists(path)) File.WriteAllBytes(path, Get(file));
        }
        return folder;
    }
    internal static void Error(Exception ex)
    {
        Environment.ExitCode = 1;
        // The runtime-missing case is matched by exception type name, and it gets its own install
        // message. Any other exception gets a general restart message, and the exception text is
        // added to either.
        var text = ex.GetType().Name == "WebView2RuntimeNotFoundException"
            ? "请安装 Microsoft Edge WebView2 运行时后重新启动游戏。"
            : "游戏启动或运行遇到问题，请重新打开。";
        System.Windows.Forms.MessageBox.Show(text + "\r\n\r\n" + ex.Message, Title,
            System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
    }
    [STAThread] static void Main(string[] args)
    {
        // Registered before GameWindow is created, because its fields use WebView2 types.
        AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        const string single = @"Local\Ralvalor.MahjongConnect.4D31951F";
        try {
            // The mutex is held until Run returns, since the using block ends only then.
            bool created; using (new System.Threading.Mutex(true, single, out created)) {
                // 0xffff is HWND_BROADCAST, so every top-level window receives the message, and
                // the running copy's WndProc acts on it.
                if (!created) { if (BringBack != 0) { PostMessage(new IntPtr(0xffff), BringBack, IntPtr.Zero, IntPtr.Zero); } return; }
                Run(Prepare());
            }
        } catch (Exception ex) { Error(ex); }
    }
    // Apart from Main, since Mono loads GameWindow's field types when it compiles the method that
    // creates it, which would be before Resolve is registered.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void Run(string loader)
    {
        using (var window = new GameWindow(loader)) System.Windows.Forms.Application.Run(window);
    }
}
sealed class GameWindow : System.Windows.Forms.Form
{
    const string GameUrl = "https://mahjong.invalid/", Homepage = "https://homepage.example/";
    readonly WebView2 web = new WebView2(); readonly string loader;
    bool ready, full, closing, allowClose;
    Rectangle windowRect; System.Windows.Forms.FormWindowState previous;
    System.Windows.Forms.Label loading;

    public GameWindow(string folder)
    {
        loader = folder;
        Text = Program.Title; Icon = new Icon(Program.Open("icon"), 64, 64);
        BackColor = Color.FromArgb(6, 53, 53);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
        var desk = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
        // The size is clamped to 90% of the work area and kept near a 1.47:0.64 shape. For a
        // 1920×1040 area, width = min(1728, 1528) = 1528 and height = min(936, 977) = 936.
        int width = Math.Min((int)(desk.Width * 0.9), (int)(desk.Height * 1.47));
        int height = Math.Min((int)(desk.Height * 0.9), (int)(width * 0.64));
        Size = new Size(width, height);
        float scale; using (var g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96f;
        // Scaled by screen DPI (at 144 DPI the factor is 1.5, giving 1140×780) but never larger
        // than the work area.
        MinimumSize = new Size(Math.Min((int)(760 * scale), desk.Width), Math.Min((int)(520 * scale), desk.Height));
        StartPosition = System.Windows.Forms.FormStartPosition.Manual; Location = new Point(desk.X + (desk.Width - Width) / 2, desk.Y + (desk.Height - Height) / 2);
        // The title label covers the window until Loaded hides it and brings the browser to the
        // front.
        loading = new System.Windows.Forms.Label { Text = Text, Font = new Font("KaiTi", 30f, FontStyle.Bold), ForeColor = Color.FromArgb(255, 223, 149), Dock = System.Windows.Forms.DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        Controls.Add(loading);
        web.DefaultBackgroundColor = BackColor; web.Dock = System.Windows.Forms.DockStyle.Fill; web.AllowExternalDrop = false; Controls.Add(web);
        Shown += Start; FormClosing += SaveAndClose;
        Deactivate += (s, a) => Pause();
        // Activation only unmutes, and it sends no message to the page.
        Activated += (s, a) => { if (ready && !closing && web.CoreWebView2 != null) web.CoreWebView2.IsMuted = false; };
        Resize += (s, a) => { if (WindowState == System.Windows.Forms.FormWindowState.Minimized) Pause(); };
    }
    protected override void WndProc(ref System.Windows.Forms.Message m)
    {
        // The bring-forward message is handled here and is not passed to the base procedure.
        if (Program.BringBack != 0 && m.Msg == Program.BringBack) {
            if (WindowState == System.Windows.Forms.FormWindowState.Minimized) WindowState = System.Windows.Forms.FormWindowState.Normal;
            Activate();
            if (ready) web.Focus();
        } else base.WndProc(ref m);
    }
    async void Start(object sender, EventArgs e)
    {
        try {
            // Must be set before CreateAsync so the environment loads the DLL that Prepare wrote.
            CoreWebView2Environment.SetLoaderDllFolderPath(loader);
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Root, "Profile"), null);
            // The window may have been closed while the await was pending.
            if (IsDisposed) return;
            await web.EnsureCoreWebView2Async(env);
            if (IsDisposed) return;
            var c = web.CoreWebView2; var s = c.Settings;
            s.AreBrowserAcceleratorKeysEnabled = s.AreDefaultContextMenusEnabled = s.AreDevToolsEnabled = false;
            s.IsZoomControlEnabled = s.IsPinchZoomEnabled = s.IsStatusBarEnabled = s.AreHostObjectsAllowed = false;
            c.NewWindowRequested += (_, a) => a.Handled = true;
            // Only the exact game URL may be navigated to. New-window requests are swallowed.
            c.NavigationStarting += (_, a) => a.Cancel = a.Uri != GameUrl;
            c.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            // Every request is intercepted. The game URL gets the "game" resource with a
            // restrictive content policy, and anything else gets an empty 204.
            c.WebResourceRequested += (_, a) => { if (a.Request.Uri == GameUrl) a.Response = env.CreateWebResourceResponse(new MemoryStream(Program.Get("game")), 200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; img-src data:; font-src data:; base-uri 'none'; form-action 'none'"); else a.Response = env.CreateWebResourceResponse(null, 204, "No Content", ""); };
            c.WebMessageReceived += Message; c.NavigationCompleted += Loaded;
            // The event is marshalled to the UI thread, and crashes that happen during a
            // save-on-close are ignored.
            c.ProcessFailed += (_, a) => { if (!closing && (a.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited || a.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)) BeginInvoke(new Action(() => Fail(new Exception("游戏显示进程已停止。")))); };
            c.Navigate(GameUrl);
        } catch (Exception ex) { if (!IsDisposed) Fail(ex); }
    }
    /// <summary>
    /// Setting allowClose lets the Close call pass SaveAndClose without trying to save.
    /// </summary>
    void Fail(Exception ex) { ready = false; allowClose = true; Program.Error(ex); Close(); }
    void Loaded(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess) { Fail(new Exception("无法载入牌桌。" + e.WebErrorStatus)); return; }
        ready = true; loading.Visible = false; web.BringToFront(); web.Focus();
    }
    /// <summary>
    /// Does nothing until the page has loaded or once closing has begun. Otherwise it mutes audio
    /// and tells the page to pause.
    /// </summary>
    void Pause() { if (ready && !closing && web.CoreWebView2 != null) { web.CoreWebView2.IsMuted = true; web.CoreWebView2.PostWebMessageAsString("pause"); } }
    void Message(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages are ignored before load, during closing, or when they come from any other
        // source.
        if (!ready || closing || e.Source != GameUrl) return;
        var request = e.TryGetWebMessageAsString();
        if (request == "fullscreen") { BeginInvoke(new Action(ToggleFull)); return; }
        if (request != "homepage") return;
        bool opened = false;
        // Opens the homepage through the shell, and the page is told "opened" or "failed".
        try { using (System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Homepage) { UseShellExecute = true })) opened = true; }
        catch (System.ComponentModel.Win32Exception) { }
        catch (InvalidOperationException) { }
        web.CoreWebView2.PostWebMessageAsString(opened ? "opened" : "failed");
    }
    void ToggleFull()
    {
        if (closing) return;
        if (!full) {
            // A maximized window's Bounds are the maximized ones, so RestoreBounds is kept
            // instead, letting the exit step restore the normal size and then re-maximize.
            previous = WindowState; windowRect = previous == System.Windows.Forms.FormWindowState.Normal ? Bounds : RestoreBounds;
            var screen = System.Windows.Forms.Screen.FromControl(this);
            // The window is set to Normal first, because a maximized window would not take the
            // screen bounds.
            WindowState = System.Windows.Forms.FormWindowState.Normal; FormBorderStyle = System.Windows.Forms.FormBorderStyle.None; Bounds = screen.Bounds;
        } else {
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable; Bounds = windowRect; WindowState = previous;
        }
        full = !full; web.CoreWebView2.PostWebMessageAsString(full ? "full" : "window"); web.Focus();
    }
    async void SaveAndClose(object sender, System.Windows.Forms.FormClosingEventArgs e)
    {
        // A Windows shutdown, or a window that never loaded, closes at once.
        if (!allowClose && ready && e.CloseReason != System.Windows.Forms.CloseReason.WindowsShutDown) {
            e.Cancel = true;
            // Further close attempts during the save stay cancelled.
            if (closing) return;
            closing = true;
            try {
                // Runs the page's tick (only if started and no modal is open) and then its save,
                // waiting at most 1200 ms.
                var save = web.ExecuteScriptAsync("if(started&&!modal.open)tick();save();");
                if (await Task.WhenAny(save, Task.Delay(1200)) == save) await save;
            } catch (InvalidOperationException) {
            } catch (COMException) {}
            allowClose = true;
            // Closes again after the save, and allowClose now lets this close go through.
            if (!IsDisposed) BeginInvoke(new Action(Close));
        }
    }
}
