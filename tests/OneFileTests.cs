/*
 * Checks how the helper picks its server address, and that its exe carries WebView2 as resources
 * it can resolve. Cases set REMOTEVIEW_SERVER, which the whole process shares, so they run one at
 * a time and Dispose clears it. The last case copies the exe alone into a temporary folder, runs
 * it under mono and reads its log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteViewSupport.Tests
{
    // Choosing the server, and the exe that carries its own WebView2.
    public class OneFileTests : IDisposable
    {
        public void Dispose()
        {
            // xUnit disposes each case's instance after the case, so no address leaks into the
            // next case.
            Environment.SetEnvironmentVariable("REMOTEVIEW_SERVER", null);
        }

        /// <summary>
        /// A bare host gets https, and ws or wss in any case becomes http or https. Spaces are
        /// trimmed and a path gains a slash, while an unparsable address or none gives the default.
        /// </summary>
        [Theory]
        [InlineData("remoteview.example.com", "https://remoteview.example.com/")]
        [InlineData("http://localhost:8080", "http://localhost:8080/")]
        [InlineData(" ws://rv.example.com:81/a ", "http://rv.example.com:81/a/")]
        [InlineData("WSS://rv.example.com/", "https://rv.example.com/")]
        [InlineData("https://bad host", "https://support-server.example/")]
        [InlineData("", "https://support-server.example/")]
        public void ServerTakesEachFormAndFallsBackToTheDefault(string variable, string expected)
        {
            Environment.SetEnvironmentVariable("REMOTEVIEW_SERVER", variable);
            Assert.Equal(expected, Config.Server().ToString());
        }

        [Fact]
        public void ExeHoldsItsWebView2AndResolvesItBySimpleName()
        {
            foreach (string name in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" })
                Assert.NotEmpty(Program.Resource(name));
            Assert.Null(Program.Resource("Missing.dll"));

            // The private handler is called the way an assembly-resolve handler would be, with a
            // null sender.
            MethodInfo resolve = typeof(Program).GetMethod("ResolveEmbedded", BindingFlags.NonPublic | BindingFlags.Static);
            Func<string, Assembly> ask = name => (Assembly)resolve.Invoke(null, new object[] { null, new ResolveEventArgs(name) });
            // An arbitrary version still resolves, so only the simple name is matched.
            Assembly core = ask("Microsoft.Web.WebView2.Core, Version=9.9.9.9, Culture=neutral, PublicKeyToken=null");
            // The package's own, signed assembly, not the unsigned stand-in beside the tests.
            Assert.NotEmpty(core.GetName().GetPublicKeyToken());
            // Asking again by bare name must return the very same Assembly object.
            Assert.Same(core, ask("Microsoft.Web.WebView2.Core"));
            Assert.Null(ask("Missing"));
        }

        // The exe alone in a folder, as a customer gets it: here the real WebView2 it carries cannot run.
        [Fact]
        public void ExeAloneReadsServerTxtUnlessTheVariableIsSet()
        {
            // server.txt holds spaces and a CRLF that the helper is expected to trim.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string exe = Path.Combine(dir, "RemoteViewSupport.exe");
            Directory.CreateDirectory(dir);
            File.Copy(typeof(Program).Assembly.Location, exe);
            File.WriteAllText(Path.Combine(dir, "server.txt"), " file.example \r\n");

            string log = RunAlone(exe, "");
            Assert.Contains("start, server https://file.example/", log);
            Assert.Contains("startup failed", log);
            // XDG_DATA_HOME points at dir, so the data folder and the loader unpacked into it land
            // inside the temporary folder.
            Assert.True(File.Exists(Path.Combine(dir, "RemoteView Support", "loader-1.0.4258.31", "WebView2Loader.dll")));
            Assert.Contains("start, server https://variable.example/", RunAlone(exe, "variable.example"));
        }

        /// <summary>
        /// Deletes the old log so that only this run is read. It then polls up to 300 times, 100 ms
        /// apart (about 30 s), for the failure line, and kills the helper where it waits at its
        /// unanswered box.
        /// </summary>
        private static string RunAlone(string exe, string server)
        {
            string dir = Path.GetDirectoryName(exe);
            string logFile = Path.Combine(dir, "RemoteView Support", "support.log");
            File.Delete(logFile);
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["XDG_DATA_HOME"] = dir;
            start.EnvironmentVariables["REMOTEVIEW_SERVER"] = server;
            using (Process helper = Process.Start(start))
            {
                // It stops at its "could not start" message box, which nobody answers here.
                for (int i = 0; i < 300 && !(File.Exists(logFile) && File.ReadAllText(logFile).Contains("startup failed")); i++)
                    Thread.Sleep(100);
                helper.Kill();
            }
            return File.ReadAllText(logFile);
        }
    }
}
