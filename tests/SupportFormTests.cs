using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace RemoteViewSupport.Tests
{
    // The window as Program starts it, on the WebView2 stand-in, with the server on 127.0.0.1.
    public class SupportFormTests : IDisposable
    {
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// FreePort picks an unused loopback port as each instance is made, so each case listens on
        /// its own prefix.
        /// </summary>
        private readonly string server = "http://127.0.0.1:" + FreePort() + "/";
        private readonly string logFile = Path.Combine(Config.DataDir, "support.log");
        /// <summary>
        /// The shared log's length before this case, so that Log skips lines written by earlier
        /// cases.
        /// </summary>
        private readonly int logStart;

        public SupportFormTests()
        {
            listener.Prefixes.Add(server);
            listener.Start();
            // Serves requests one at a time on a pool thread; once Close runs, GetContext throws,
            // and that ends the loop.
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The root page is titled "Agent Desk", any other "RemoteView".
                try
                {
                    for (HttpListenerContext c; (c = listener.GetContext()) != null; c.Response.Close())
                    {
                        byte[] page = Encoding.UTF8.GetBytes("<title>" + (c.Request.Url.AbsolutePath == "/" ? "Agent Desk" : "RemoteView") + "</title>");
                        c.Response.OutputStream.Write(page, 0, page.Length);
                    }
                }
                catch (Exception) { } // closed
            });
            Environment.SetEnvironmentVariable("REMOTEVIEW_SERVER", server);
            logStart = File.Exists(logFile) ? File.ReadAllText(logFile).Length : 0;
        }

        public void Dispose()
        {
            listener.Close();
            // These variables are process-wide, so each one a case may set is cleared.
            foreach (string name in new[] { "REMOTEVIEW_SERVER", "REMOTEVIEW_DEVTOOLS", "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER" })
                Environment.SetEnvironmentVariable(name, null);
        }

        [Fact]
        public void StartShowsTheServerWithItsTitleAndSettings()
        {
            using (SupportForm form = Started())
            {
                CoreWebView2Settings s = Core(form).Settings;
                Assert.False(s.AreBrowserAcceleratorKeysEnabled || s.IsZoomControlEnabled || s.IsPinchZoomEnabled ||
                    s.IsPasswordAutosaveEnabled || s.IsGeneralAutofillEnabled || s.IsStatusBarEnabled || s.AreDevToolsEnabled);
                Core(form).Navigate(server + "more");
                // A page titled RemoteView leaves the bare caption, with no suffix.
                Until(() => form.Text == "RemoteView Support");
            }
            // Set before the next window opens; with it, DevTools must stay on.
            Environment.SetEnvironmentVariable("REMOTEVIEW_DEVTOOLS", "1");
            using (SupportForm form = Started())
                Assert.True(Core(form).Settings.AreDevToolsEnabled);
        }

        [Fact]
        public void OnlyTheServerOpensInTheWindow()
        {
            using (SupportForm form = Started())
            {
                string cancelled = "";
                // Added after the window's own handler, so it sees the Cancel the window set; an
                // address that is not cancelled adds nothing.
                Core(form).NavigationStarting += (sender, e) => cancelled += e.Cancel ? e.Uri + " " : "";
                foreach (string uri in new[] { "http://elsewhere.example/", "mailto:a@elsewhere.example", "file:///etc/hosts", "no address" })
                    Core(form).Navigate(uri);
                // A cancelled address leaves the viewer as it was, not the offline page.
                Assert.Equal(server, Core(form).Source);
                Core(form).Navigate(server + "more");
                Until(() => Core(form).Source == server + "more");
                Assert.Equal("http://elsewhere.example/ mailto:a@elsewhere.example file:///etc/hosts no address ", cancelled);
                // Only the web address is handed on, and Mono cannot open it.
                Assert.Contains("could not open http://elsewhere.example/:", Log());
                // The mailto, file and malformed addresses are not handed on, so exactly one
                // attempt is logged.
                Assert.Single(Regex.Matches(Log(), "could not open"));
            }
        }

        [Fact]
        public void PopupsGoToTheBrowser()
        {
            using (SupportForm form = Started())
            {
                // Built through the internal constructor; the window must mark it handled.
                CoreWebView2NewWindowRequestedEventArgs popup = Args<CoreWebView2NewWindowRequestedEventArgs>("http://elsewhere.example/");
                Raise(form, "NewWindowRequested", popup);
                Assert.True(popup.Handled);
                Assert.Contains("could not open http://elsewhere.example/", Log());
            }
        }

        [Fact]
        public void UnreachableServerShowsTheOfflinePage()
        {
            string closed = "http://127.0.0.1:" + FreePort() + "/";
            Environment.SetEnvironmentVariable("REMOTEVIEW_SERVER", closed);
            using (SupportForm form = Open())
            {
                LinkLabel page = (LinkLabel)Web(form).Controls[0];
                Until(() => page.Text.Contains("Cannot reach the RemoteView server\n" + closed));
                LinkLabel.Link link = page.Links[0];
                Assert.Equal("Try again", page.Text.Substring(link.Start, link.Length));
                Assert.Equal(closed, ((string[])link.LinkData)[0]);
                Assert.Contains("navigation FAILED CannotConnect " + closed, Log());
                Assert.Equal("RemoteView Support", form.Text);
            }
        }

        [Fact]
        public void FullscreenTakesTheWindowAndGivesItBack()
        {
            using (SupportForm form = Started())
            {
                // The property has a private setter, so it is set by reflection before the change
                // event is raised.
                PropertyInfo full = typeof(CoreWebView2).GetProperty("ContainsFullScreenElement");
                // Mono's WindowState asks X, where nothing maximises without a window manager; what
                // the window asked for is in Mono's own field.
                FieldInfo asked = typeof(Form).GetField("window_state", Hidden);
                full.SetValue(Core(form), true);
                Raise(form, "ContainsFullScreenElementChanged", null);
                Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
                Assert.Equal(FormWindowState.Maximized, asked.GetValue(form));
                full.SetValue(Core(form), false);
                Raise(form, "ContainsFullScreenElementChanged", null);
                Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
                Assert.Equal(FormWindowState.Normal, asked.GetValue(form));
            }
        }

        [Fact]
        public void CrashAsksAndReloadsTheServer()
        {
            using (SupportForm form = Started())
            {
                // Armed first: the timer keeps polling until a box appears, whenever the window
                // shows it.
                Answer(DialogResult.Yes);
                Raise(form, "ProcessFailed", Args<CoreWebView2ProcessFailedEventArgs>(CoreWebView2ProcessFailedKind.BrowserProcessExited));
                // A second successful load of the root page shows that the window reloaded after
                // Yes.
                Until(() => Regex.Matches(Log(), "navigation ok " + server).Count == 2);
                Assert.Contains("webview process failed: BrowserProcessExited", Log());
            }
        }

        [Fact]
        public void MissingRuntimeAsksThenCloses()
        {
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "/no-webview2-here");
            Answer(DialogResult.No);
            // Open, not Started, because no page ever loads; after No, the window is expected to
            // dispose itself.
            using (SupportForm form = Open())
            {
                Until(() => form.IsDisposed);
                Assert.Contains("WebView2 runtime missing", Log());
            }
        }

        private static SupportForm Open()
        {
            // The viewer's awaits come back to this thread, as to a UI thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            SupportForm form = new SupportForm();
            form.Show();
            return form;
        }

        /// <summary>
        /// The root page's title in the caption marks that the server page has loaded.
        /// </summary>
        private static SupportForm Started()
        {
            SupportForm form = Open();
            Until(() => form.Text == "RemoteView Support - Agent Desk");
            return form;
        }

        private static WebView2 Web(SupportForm form)
        {
            return (WebView2)typeof(SupportForm).GetField("web", Hidden).GetValue(form);
        }

        private static CoreWebView2 Core(SupportForm form)
        {
            return Web(form).CoreWebView2;
        }

        // Raises one of the viewer's events, as the browser would.
        private static void Raise(SupportForm form, string name, object args)
        {
            ((Delegate)typeof(CoreWebView2).GetField(name, Hidden).GetValue(Core(form))).DynamicInvoke(Core(form), args);
        }

        /// <summary>
        /// Builds event args through their internal one-argument constructor, which public code
        /// cannot call.
        /// </summary>
        private static T Args<T>(object value)
        {
            return (T)Activator.CreateInstance(typeof(T), Hidden, null, new[] { value }, null);
        }

        // Answers the next message box: under Mono it is a form that its DialogResult closes.
        private static void Answer(DialogResult answer)
        {
            // Ticks every 50 ms on this thread, also inside a box's modal loop. It disposes itself
            // after the one answer, and setting DialogResult closes the box with it.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
            timer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms)
                    if (box.GetType().Name == "MessageBoxForm")
                    {
                        timer.Dispose();
                        box.DialogResult = answer;
                        return;
                    }
            };
        }

        private static void Until(Func<bool> done)
        {
            // DoEvents lets timers and continuations posted to this thread run; after 10 s, the
            // final check fails the case.
            for (Stopwatch w = Stopwatch.StartNew(); !done() && w.Elapsed.TotalSeconds < 10; Thread.Sleep(10))
                Application.DoEvents();
            Assert.True(done());
        }

        private string Log()
        {
            // Only the text added since this instance was made.
            return File.ReadAllText(logFile).Substring(logStart);
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port, and stopping the probe releases it for
            // the caller to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
