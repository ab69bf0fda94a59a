/*
 * A stand-in for the WebView2 runtime's control, for Mono: only what src/Program.cs calls. No script
 * engine runs here: a script goes out on standard output and completes with "null".
 */
using System;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : System.Windows.Forms.Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public System.Drawing.Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public bool AllowExternalDrop { get; set; } = true;
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.CompletedTask;
        }
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.WriteLine("script " + javaScript);
            return Task.FromResult("null");
        }
    }
}
