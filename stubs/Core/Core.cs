/*
 * A stand-in for the WebView2 runtime, for Mono: only what src/Program.cs calls. The page side is the
 * README's line protocol on standard input and output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }
    public enum CoreWebView2WebErrorStatus { Unknown, ConnectionAborted }
    public class CoreWebView2EnvironmentOptions { }
    public class CoreWebView2Environment
    {
        /// <summary>
        /// The body is empty in this stub; the real method sets the folder that WebView2Loader.dll
        /// is loaded from and must be called before the first environment is created.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath) { }
        /// <summary>
        /// Only the user data folder is used here; the browser folder and options are ignored, and
        /// no runtime is looked for, whereas the real method fails when no WebView2 runtime can be
        /// found.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
            => new CoreWebView2WebResourceResponse { Content = content, Status = statusCode + " " + reasonPhrase, Headers = headers };
    }
    public class CoreWebView2Settings
    {
        public bool AreBrowserAcceleratorKeysEnabled, AreDefaultContextMenusEnabled, AreDevToolsEnabled, IsZoomControlEnabled, IsPinchZoomEnabled, IsStatusBarEnabled, AreHostObjectsAllowed;
    }
    public class CoreWebView2WebResourceRequest { public string Uri; }
    public class CoreWebView2WebResourceResponse { internal Stream Content; internal string Status, Headers; }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled; }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri; public bool Cancel; }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs { public CoreWebView2WebResourceRequest Request; public CoreWebView2WebResourceResponse Response; }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess; public CoreWebView2WebErrorStatus WebErrorStatus; }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { public CoreWebView2ProcessFailedKind ProcessFailedKind; }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string Text;
        public string Source;
        /// <summary>
        /// This always returns the text, while the real method throws ArgumentException when the
        /// page posted something other than a string.
        /// </summary>
        public string TryGetWebMessageAsString() => Text;
    }
    public class CoreWebView2
    {
        readonly SynchronizationContext ui = SynchronizationContext.Current;
        readonly List<string> filters = new List<string>();
        string source; bool muted;
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        internal CoreWebView2()
        {
            // The end of the input is no error: the window stays until it is closed.
            var input = Console.In;
            new Thread(() => { string line; while ((line = input.ReadLine()) != null) { var text = line; ui.Post(_ => Input(text), null); } }) { IsBackground = true }.Start();
        }
        public bool IsMuted
        {
            get => muted;
            set { if (muted != value) Console.WriteLine("muted " + value); muted = value; }
        }
        public void Navigate(string uri) => ui.Post(_ => Load(uri), null);
        /// <summary>
        /// The context is ignored, and Request matches only "*" or the exact URI, whereas real
        /// filters accept wildcards anywhere in the pattern.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) => filters.Add(uri);
        public void PostWebMessageAsString(string webMessageAsString) => Console.WriteLine("posted " + webMessageAsString);
        void Input(string line)
        {
            var parts = line.Split(new[] {' '}, 2); var text = parts.Length > 1 ? parts[1] : "";
            if (parts[0] == "navigate") Load(text);
            else if (parts[0] == "request") Request(text);
            else if (parts[0] == "message") WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, Text = text });
            else if (parts[0] == "crash") ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = CoreWebView2ProcessFailedKind.RenderProcessExited });
            else if (parts[0] == "open") {
                var open = new CoreWebView2NewWindowRequestedEventArgs();
                NewWindowRequested?.Invoke(this, open);
                Console.WriteLine((open.Handled ? "blocked " : "new window ") + text);
            }
        }
        void Load(string uri)
        {
            var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, start);
            if (start.Cancel) { Console.WriteLine("cancelled " + uri); return; }
            var success = Request(uri).StartsWith("2"); source = uri;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, WebErrorStatus = success ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.ConnectionAborted });
        }
        // No network is reached here: a request that no handler answers gets no response.
        string Request(string uri)
        {
            var a = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
            if (filters.Exists(f => f == "*" || f == uri)) WebResourceRequested?.Invoke(this, a);
            var r = a.Response; if (r == null) return "";
            var bytes = new MemoryStream(); r.Content?.CopyTo(bytes);
            Console.WriteLine(("response " + uri + " " + r.Status + " " + bytes.Length + " " + r.Headers.Replace("\r\n", " | ")).TrimEnd());
            return r.Status;
        }
    }
}
