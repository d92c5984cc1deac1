// Stand-in for the WebView2 browser control: it renders nothing and runs no script. It prints each
// script the add-in runs on the page, and lets the host post a message as the page would.
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2CreationProperties { }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public class CoreWebView2WebMessageReceivedEventArgs(string message) : EventArgs
    {
        public string TryGetWebMessageAsString() => message;
    }

    public class CoreWebView2
    {
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.WriteLine("page <- " + javaScript);
            return Task.FromResult("null");
        }

        /// <summary>Host side: the page posts a message, as window.chrome.webview.postMessage does.</summary>
        public void PostMessageFromPage(string message) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        Uri source;

        public bool AllowExternalDrop { get; set; }
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public System.Drawing.Color DefaultBackgroundColor { get; set; }
        public double ZoomFactor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// Navigation completes later, from the message loop, as the real control's does; the page
        /// is said missing when its file is not there.
        /// </summary>
        public Uri Source
        {
            get => source;
            set
            {
                source = value;
                // "file:///" before a path that starts with "/" makes its first folder the URI's host.
                string path = value.Host == "" ? value.LocalPath : "/" + value.Host + Uri.UnescapeDataString(value.AbsolutePath);
                Console.WriteLine(System.IO.File.Exists(path) ? $"page: {path}" : $"page not found: {path}");
                SynchronizationContext.Current.Post(_ => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()), null);
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2();
            return Task.CompletedTask;
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (CoreWebView2 != null) Console.WriteLine($"page size: {Width}x{Height}");
        }

        public void BeginInit() { }

        public void EndInit() { }
    }
}
