using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace RemoteViewSupport
{
    // The one helper a customer launches. It hosts the viewer in Edge WebView2,
    // so there is nothing for the customer to do other than run the program.
    //
    // Connects to the default server. Point it somewhere else with an
    // environment variable or a file, without rebuilding -- handy for
    // trying out a new server before switching everyone:
    //
    //     set REMOTEVIEW_SERVER=http://localhost:8080
    //     or a one-word file called "server.txt" in the same folder as us
    internal static class Program
    {
        /// <summary>
        /// Cache keyed by the ".dll" file name, so a second resolve of the same name returns the
        /// same Assembly rather than loading the bytes again as a separate copy.
        /// </summary>
        private static readonly Dictionary<string, Assembly> Loaded = new Dictionary<string, Assembly>();

        [STAThread]
        static void Main()
        {
            // Must be installed before anything touches WebView2 types, since those dlls are only
            // found through this handler.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbedded;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Run();
        }

        // Keep this in its own method, so the jit has not loaded WebView2
        // by the time the handler above is installed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Run() { Application.Run(new SupportForm()); }

        // Our dlls are embedded in the exe and handed to .NET from here.
        static Assembly ResolveEmbedded(object sender, ResolveEventArgs args)
        {
            // Only the simple name is kept, so a request for any version or culture maps to the
            // one embedded resource of that name.
            string wanted = new AssemblyName(args.Name).Name + ".dll";
            // The lock covers lookup, load and insert together, so two threads resolving the same
            // name cannot both load it.
            lock (Loaded)
            {
                Assembly asm;
                if (Loaded.TryGetValue(wanted, out asm)) return asm;
                byte[] bytes = Resource(wanted);
                // Returning null lets .NET go on with its normal failure for names that are not
                // embedded.
                if (bytes == null) return null;
                asm = Assembly.Load(bytes);
                Loaded[wanted] = asm;
                return asm;
            }
        }

        internal static byte[] Resource(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                // A missing resource gives null rather than an exception; callers must check.
                if (s == null) return null;
                using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
            }
        }
    }
}
