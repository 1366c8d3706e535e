/*
 * Helpers the tests share for running the built CsMapEditor.exe under mono, reading what it
 * writes, making test pictures and walking WinForms controls. Start and Run launch the program in
 * its own output folder, so its logs and kmauth.ini land there and Log reads them back. StandIn
 * runs the Python licence script on a fixed port and waits until it accepts connections, so a test
 * class that uses it as a fixture starts only once the server is up. OneAtATime puts all test
 * classes in a single non-parallel collection.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CsMapEditor.Tests
{
    /// <summary>
    /// The tests start the built program and share the files it writes beside itself, so they run
    /// one at a time.
    /// </summary>
    [CollectionDefinition("OneAtATime", DisableParallelization = true)]
    public class OneAtATime { }

    /// <summary>Starts the built CsMapEditor.exe under mono, as a user does.</summary>
    public static class Exe
    {
        /// <summary>
        /// Trailing separators are trimmed so Here is the output folder itself and Here.Parent its
        /// configuration folder.
        /// </summary>
        static readonly DirectoryInfo Here = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
        public static readonly string Root = FindRoot();

        /// <summary>The program's own output folder, src/bin/(Debug|Release)/net48.</summary>
        public static readonly string Dir = Path.Combine(Root, "src", "bin",
            Here.Parent.Name, "net48");

        static string FindRoot()
        {
            DirectoryInfo d = Here;
            while (!File.Exists(Path.Combine(d.FullName, "src", "CsMapEditor.csproj"))) d = d.Parent;
            return d.FullName;
        }

        public static Process Start(params string[] args)
        {
            // Every argument is wrapped in double quotes so paths with spaces stay one argument.
            var sb = new StringBuilder("\"" + Path.Combine(Dir, "CsMapEditor.exe") + "\"");
            foreach (string a in args) sb.Append(" \"").Append(a).Append('"');
            // The working directory is the program folder, so relative files such as the *.log
            // outputs end up where Log reads them.
            var psi = new ProcessStartInfo("mono", sb.ToString()) { UseShellExecute = false, WorkingDirectory = Dir };
            return Process.Start(psi);
        }

        /// <summary>Runs the program to its end and returns its exit code.</summary>
        public static int Run(params string[] args)
        {
            using (Process p = Start(args))
            {
                // After two minutes the process is killed and the arguments go into the exception
                // message to show which run hung.
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(string.Join(" ", args)); }
                return p.ExitCode;
            }
        }

        public static string Log(string name)
        {
            return File.ReadAllText(Path.Combine(Dir, name), Encoding.UTF8);
        }

        public static string TempDir()
        {
            // Each call makes a new GUID-named folder under the system temp path, so runs never
            // share output.
            string d = Path.Combine(Path.GetTempPath(), "csmap-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>A smooth colour gradient, saved as PNG.</summary>
        public static string Picture(int w, int h)
        {
            string path = Path.Combine(TempDir(), "map.png");
            using (Bitmap b = Gradient(w, h)) b.Save(path, ImageFormat.Png);
            return path;
        }

        public static Bitmap Gradient(int w, int h)
        {
            var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    b.SetPixel(x, y, Color.FromArgb(255, x * 255 / w, y * 255 / h, 128));
            return b;
        }

        /// <summary>Every control on a window, nested ones included.</summary>
        public static System.Collections.Generic.IEnumerable<System.Windows.Forms.Control> All(System.Windows.Forms.Control c)
        {
            // Depth-first: each control comes before its own children.
            foreach (System.Windows.Forms.Control child in c.Controls)
            {
                yield return child;
                foreach (System.Windows.Forms.Control d in All(child)) yield return d;
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped again before the
            // number is returned.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>
    /// The licence server's stand-in (stubs/kmauth_server.py) on the port kmauth.ini names.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Fixed address that the Python script listens on.
        /// </summary>
        public const string Url = "http://127.0.0.1:8765/";
        /// <summary>
        /// Exact refusal text the tests expect from the script and from LoginForm.
        /// </summary>
        public const string Refusal = "该论坛账号不在论坛 VIP 用户组，无法授权。";
        readonly Process server;

        public StandIn()
        {
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Exe.Root, "stubs", "kmauth_server.py") + "\"")
                { UseShellExecute = false, RedirectStandardError = true };
            server = Process.Start(psi);
            // Reading stderr asynchronously keeps the redirected pipe from filling up and stalling
            // the script.
            server.BeginErrorReadLine();
            // Tries to connect up to 100 times, 100 ms apart (about 10 seconds), before giving up.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", 8765)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("licence stand-in did not start");
        }

        public void Dispose()
        {
            // The script may already have exited; only a running one is killed.
            if (!server.HasExited) server.Kill();
            server.Dispose();
        }
    }
}
