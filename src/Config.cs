/*
 * Works out which server the viewer loads and appends lines to a local log file. Server() tries
 * the REMOTEVIEW_SERVER environment variable first, then a server.txt file beside the executable,
 * then the built-in default, and every candidate passes through Normalise so the caller gets an
 * absolute Uri. DataDir is shared with SupportForm, which keeps the WebView2 loader and browser
 * profile there next to the log.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace RemoteViewSupport
{
    internal static class Config
    {
        private const string DefaultServer = "https://support-server.example/";

        public static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RemoteView Support");

        public static Uri Server()
        {
            string text = Environment.GetEnvironmentVariable("REMOTEVIEW_SERVER");
            // An empty variable counts as unset, and any error reading the file is swallowed, so
            // both cases fall through to the default.
            if (string.IsNullOrEmpty(text))
            {
                try
                {
                    string file = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "server.txt");
                    // Trim drops the newline an editor leaves at the end, and an empty file also
                    // ends at the default.
                    if (File.Exists(file)) text = File.ReadAllText(file).Trim();
                }
                catch (Exception) { }
            }
            return Normalise(string.IsNullOrEmpty(text) ? DefaultServer : text);
        }

        // Accepts "remoteview.example.com", "http://192.168.1.5:8080",
        // "wss://remoteview.example.com/" and so on -- whatever is handed over --
        // and always returns something that ends in "/" ready to load.
        private static Uri Normalise(string text)
        {
            text = text.Trim();
            if (text.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)) text = "https://" + text.Substring(6);
            else if (text.StartsWith("ws://", StringComparison.OrdinalIgnoreCase)) text = "http://" + text.Substring(5);
            else if (!text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                     !text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                text = "https://" + text;
            if (!text.EndsWith("/")) text += "/";
            Uri uri;
            // Text that still fails to parse, such as one containing spaces, silently falls back
            // to the default server.
            return Uri.TryCreate(text, UriKind.Absolute, out uri) ? uri : new Uri(DefaultServer);
        }

        /// <summary>
        /// Each line is stamped with local time, and any I/O failure is ignored so logging never
        /// interrupts the caller.
        /// </summary>
        public static void Log(string line)
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                File.AppendAllText(Path.Combine(DataDir, "support.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
