/*
 * Hosts the viewer page in a WebView2 control filling a single window. On Load it unpacks the
 * embedded loader DLL into the data folder, creates a browser environment whose profile also lives
 * there, then locks down settings, wires the event handlers and navigates to the configured
 * server. The navigation handlers keep the window on the server's scheme, host and port and pass
 * other http or https links to the default browser. Failed loads are replaced by an inline offline
 * page with a retry link. Page fullscreen requests resize the window, and a crashed browser
 * process prompts for a reload.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RemoteViewSupport
{
    internal sealed class SupportForm : Form
    {
        private readonly WebView2 web = new WebView2();
        /// <summary>
        /// Read once at construction, so the first navigation, SameSite, the offline page and
        /// reloads all use the same address.
        /// </summary>
        private readonly Uri server = Config.Server();

        public SupportForm()
        {
            Text = "RemoteView Support";
            BackColor = Color.FromArgb(18, 21, 26);
            ClientSize = new Size(1280, 800);
            MinimumSize = new Size(640, 480);
            StartPosition = FormStartPosition.CenterScreen;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            // Matching the form colour keeps the control dark until the first page paints.
            web.DefaultBackgroundColor = BackColor;
            web.Dock = DockStyle.Fill;
            Controls.Add(web);

            // Setup is deferred to Load because it awaits, and OnLoad is async void, so it must
            // catch its own exceptions.
            Load += OnLoad;
        }

        private async void OnLoad(object sender, EventArgs e)
        {
            Config.Log("start, server " + server);
            try
            {
                // The loader and the browser's own data live in our data folder.
                string loaderDir = Path.Combine(Config.DataDir, "loader-1.0.4258.31");
                // The DLL is written only when absent, so a changed embedded loader reaches
                // existing machines only if the folder name changes.
                string loaderDll = Path.Combine(loaderDir, "WebView2Loader.dll");
                if (!File.Exists(loaderDll))
                {
                    Directory.CreateDirectory(loaderDir);
                    // If the resource were missing, a null array would make WriteAllBytes throw,
                    // which the general handler below reports.
                    File.WriteAllBytes(loaderDll, Program.Resource("WebView2Loader.dll"));
                }
                // This must be set before CreateAsync so the runtime loads the copied DLL.
                CoreWebView2Environment.SetLoaderDllFolderPath(loaderDir);

                string userDataDir = Path.Combine(Config.DataDir, "WebView2");
                // A null browser folder uses the installed Evergreen runtime, and the fixed user
                // data folder keeps cookies and storage between runs.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userDataDir, null);
                await web.EnsureCoreWebView2Async(env);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                Config.Log("WebView2 runtime missing");
                if (MessageBox.Show(this,
                        "This computer is missing Microsoft Edge WebView2, which RemoteView Support needs.\n\n" +
                        "It is free from Microsoft and takes a minute to install. Open the download page now?",
                        "RemoteView Support", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
                // This is the form passed to Application.Run, so closing it ends the program.
                Close();
                return;
            }
            catch (Exception ex)
            {
                Config.Log("startup failed: " + ex);
                MessageBox.Show(this, "RemoteView Support could not start:\n\n" + ex.Message,
                    "RemoteView Support", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            CoreWebView2Settings s = web.CoreWebView2.Settings;
            // The settings below turn off browser shortcuts, zoom, autofill and the status bar,
            // and DevTools open only when REMOTEVIEW_DEVTOOLS is exactly "1".
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.IsZoomControlEnabled = false;
            s.IsPinchZoomEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.IsStatusBarEnabled = false;
            s.AreDevToolsEnabled = Environment.GetEnvironmentVariable("REMOTEVIEW_DEVTOOLS") == "1";

            // Keep the window on the server. Anything else -- links in the
            // viewer, popups -- opens in the customer's own browser.
            web.CoreWebView2.NavigationStarting += OnNavigationStarting;
            web.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
            web.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            web.CoreWebView2.ContainsFullScreenElementChanged += OnFullScreenChanged;
            web.CoreWebView2.ProcessFailed += OnProcessFailed;
            web.CoreWebView2.DocumentTitleChanged += delegate
            {
                string title = web.CoreWebView2.DocumentTitle;
                // Example: the title "Session 42" gives "RemoteView Support - Session 42", while
                // an empty or "RemoteView" title leaves the plain name.
                Text = (string.IsNullOrEmpty(title) || title == "RemoteView") ? "RemoteView Support" : ("RemoteView Support - " + title);
            };

            web.CoreWebView2.Navigate(server.ToString());
        }

        private bool SameSite(Uri uri)
        {
            return uri != null && Uri.Compare(uri, server, UriComponents.SchemeAndServer,
                UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri u;
            // Addresses that cannot be parsed are cancelled without being opened anywhere.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u)) { e.Cancel = true; return; }
            if (u.Scheme == "data" || u.Scheme == "about") return; // our own offline page
            if (SameSite(u)) return;
            e.Cancel = true;
            // OpenExternal ignores anything other than http and https, so schemes such as mailto
            // are cancelled and dropped.
            OpenExternal(e.Uri);
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request handled stops WebView2 from opening its own window, and every
            // popup goes external, even one on the server's site.
            e.Handled = true;
            OpenExternal(e.Uri);
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Source is the address of the document now shown, and WebErrorStatus says why the
            // load failed.
            Config.Log("navigation " + (e.IsSuccess ? "ok" : "FAILED " + e.WebErrorStatus) + " " + web.CoreWebView2.Source);
            // A failed navigation, including a failed "Try again", replaces the page with the
            // offline message; a cancelled one (a link handed to the browser) leaves the page alone.
            if (e.IsSuccess || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
            // Leave a real message behind rather than Edge's generic error page.
            web.CoreWebView2.NavigateToString(
                "<!doctype html><meta charset=utf-8><body style=\"margin:0;height:100vh;display:grid;place-items:center;background:#12151a;color:#e6eaf0;font:15px/1.5 'Segoe UI',system-ui,sans-serif;text-align:center\">" +
                "<div><h2 style=\"margin:0 0 8px\">Cannot reach the RemoteView server</h2>" +
                "<p style=\"color:#8e99ab;margin:0 0 20px\">" + WebUtility.HtmlEncode(server.ToString()) + "<br>Check this computer's internet connection.</p>" +
                "<a href=\"" + WebUtility.HtmlEncode(server.ToString()) + "\" style=\"display:inline-block;padding:10px 22px;background:#2f7de1;color:#fff;border-radius:8px;text-decoration:none\">Try again</a></div></body>");
        }

        // HTML video fullscreen fills the screen rather than taking the window
        // chrome off permanently.
        /// <summary>
        /// These hold the state captured on entering fullscreen. Leaving fullscreen without
        /// entering first restores their default values.
        /// </summary>
        private FormWindowState stateBeforeFullScreen;
        private FormBorderStyle borderBeforeFullScreen;
        private void OnFullScreenChanged(object sender, object e)
        {
            if (web.CoreWebView2.ContainsFullScreenElement)
            {
                // The current state is captured before any change, so it can be restored on exit.
                stateBeforeFullScreen = WindowState;
                borderBeforeFullScreen = FormBorderStyle;
                // The border is removed before maximizing, so the maximized size carries no window
                // chrome.
                FormBorderStyle = FormBorderStyle.None;
                if (WindowState == FormWindowState.Maximized) WindowState = FormWindowState.Normal; // so Maximized re-applies on top of it
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                // These fields hold the values saved at the last entry into fullscreen.
                FormBorderStyle = borderBeforeFullScreen;
                WindowState = stateBeforeFullScreen;
            }
        }

        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            Config.Log("webview process failed: " + e.ProcessFailedKind);
            if (MessageBox.Show(this, "The viewer stopped unexpectedly. Reload it?", "RemoteView Support",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                web.CoreWebView2.Navigate(server.ToString());
        }

        private static void OpenExternal(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return;
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return;
            // Shell execution passes the address to the user's default browser, and a failure is
            // only logged, not shown to the user.
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception ex) { Config.Log("could not open " + url + ": " + ex.Message); }
        }
    }
}
