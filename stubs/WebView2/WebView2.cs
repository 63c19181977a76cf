// Stands in for the Microsoft Edge WebView2 runtime and its WinForms control (package
// Microsoft.Web.WebView2), in the build for systems other than Windows. It plays the page's part: each
// line of JSON on the program's standard input arrives as a web message from the page; each message the
// program posts is written as one line to standard output and listed in the control, so a screenshot
// shows the traffic. Navigation succeeds when the page file exists. Members MainForm calls only.
using System.Text;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        // The runtime keeps its profile in the user data folder; one that can't be made fails the start, as on Windows.
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2
    {
        private static readonly StreamWriter Out = new(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        private static bool _listening;
        private readonly WinForms.WebView2 _view;
        internal CoreWebView2(WinForms.WebView2 view) { _view = view; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public void Navigate(string uri)
        {
            bool found = Uri.TryCreate(uri, UriKind.Absolute, out Uri u) && u.IsFile && File.Exists(u.LocalPath);
            _view.Show("page " + uri + (found ? "" : " (not found)"));
            // Completion comes later on the window thread, as the real one's does; then the page speaks.
            _view.BeginInvoke(new Action(() =>
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(found));
                if (found) Listen();
            }));
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (Out) Out.WriteLine(webMessageAsJson);
            _view.Show("<- " + webMessageAsJson);
        }

        // The page's part: each line on standard input is a message the page posts, delivered on the window thread.
        private void Listen()
        {
            if (_listening) return;
            _listening = true;
            new Thread(() =>
            {
                StreamReader input = new(Console.OpenStandardInput(), new UTF8Encoding(false));
                string? line;
                while ((line = input.ReadLine()) != null)
                {
                    string message = line.Trim();
                    if (message.Length == 0) continue;
                    try
                    {
                        _view.BeginInvoke(new Action(() =>
                        {
                            _view.Show("-> " + message);
                            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
                        }));
                    }
                    catch (InvalidOperationException) { return; }    // the window is gone
                }
            }) { IsBackground = true }.Start();
        }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success) { IsSuccess = success; }
        public bool IsSuccess { get; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    // The real control shows the page; this one lists the messages between the page and the program.
    public class WebView2 : ListBox
    {
        public WebView2() { HorizontalScrollbar = true; IntegralHeight = false; }

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        internal void Show(string line)
        {
            Items.Add(line);
            TopIndex = Items.Count - 1;
        }
    }
}
