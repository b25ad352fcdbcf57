// Stand-in for Edge WebView2, which needs Windows: only what RemoteView Support calls. It fetches
// pages over HTTP and hands their html to the WinForms control; it runs no script.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        internal static string LoaderDllFolder;

        public static void SetLoaderDllFolderPath(string folderPath)
        {
            LoaderDllFolder = folderPath;
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder,
            string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // The runtime's own override: a folder that is not there means there is no runtime.
            string runtime = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(runtime) && !Directory.Exists(runtime))
                throw new WebView2RuntimeNotFoundException("No WebView2 runtime in " + runtime);
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        // A browser's defaults: everything on until the host turns it off.
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    // The real values: the helper is compiled against the real enum.
    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0,
        Timeout = 7,
        CannotConnect = 12,
        HostNameNotResolved = 13,
        OperationCanceled = 14
    }

    public class CoreWebView2NavigationCompletedEventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = status;
        }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited
    }

    public class CoreWebView2ProcessFailedEventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) { ProcessFailedKind = kind; }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public class CoreWebView2
    {
        // Set by the WinForms control, which shows the html of each page.
        internal Action<string> Show;

        internal CoreWebView2() { }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> DocumentTitleChanged;
        // Nothing here raises these two: no video plays and there is no browser process.
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void Navigate(string uri)
        {
            if (Starting(uri)) Fetch(uri);
        }

        public void NavigateToString(string htmlContent)
        {
            if (Starting("data:text/html;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent))))
                Loaded("about:blank", htmlContent, true, CoreWebView2WebErrorStatus.Unknown);
        }

        // A click on a link: target="_blank" asks for a new window, any other navigates here.
        internal void Follow(string href, string target)
        {
            Uri u;
            string uri = Uri.TryCreate(new Uri(Source), href, out u) ? u.AbsoluteUri : href;
            if (target == "_blank") NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri));
            else Navigate(uri);
        }

        private bool Starting(string uri)
        {
            CoreWebView2NavigationStartingEventArgs e = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, e);
            // As in Edge, a cancelled navigation completes as failed and leaves the page as it was.
            if (e.Cancel) NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled));
            return !e.Cancel;
        }

        private async void Fetch(string uri)
        {
            string html = "";
            bool ok = false;
            CoreWebView2WebErrorStatus status = CoreWebView2WebErrorStatus.Unknown;
            try
            {
                // Awaited, so the window keeps running; the rest comes back on its thread.
                using (WebResponse response = await WebRequest.Create(uri).GetResponseAsync())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    html = await reader.ReadToEndAsync();
                ok = true;
            }
            catch (WebException ex)
            {
                // An answer other than 2xx comes here too, as a ProtocolError: Unknown.
                status = ex.Status == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect
                    : ex.Status == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved
                    : ex.Status == WebExceptionStatus.Timeout ? CoreWebView2WebErrorStatus.Timeout
                    : CoreWebView2WebErrorStatus.Unknown;
            }
            Loaded(uri, html, ok, status);
        }

        private void Loaded(string source, string html, bool ok, CoreWebView2WebErrorStatus status)
        {
            Source = source;
            Show?.Invoke(html);
            Match m = Regex.Match(html, "<title[^>]*>(.*?)</title", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string title = m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : "";
            if (title != DocumentTitle)
            {
                DocumentTitle = title;
                DocumentTitleChanged?.Invoke(this, null);
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok, status));
        }
    }
}
