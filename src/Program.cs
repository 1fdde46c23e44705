/*
 * Main keeps a named mutex owned for the whole WPF run, so a second start finds it taken until the
 * first launcher's application exits.
 */
using System;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media.Animation;

internal static class Program {
    [STAThread]
    static int Main(string[] args) {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        bool createdNew;
        // The Local\ prefix limits the name to this session, and createdNew comes back false when
        // another process already holds it.
        using (new Mutex(true, "Local\\ZalroNor." + typeof(Program).Assembly.GetName().Name, out createdNew)) {
            if (!createdNew) {
                return 0;
            }
            System.Windows.Application application = new System.Windows.Application();
            LauncherWindow window = new LauncherWindow();
            // Run blocks until shutdown, and its result becomes the process exit code.
            return application.Run(window);
        }
    }
}
