/*
 * Entry point that first consumes one-click login arguments and then strips them from args. It
 * dispatches on args[0] to headless modes: self-test, texture dump, export, NMP build, screenshot,
 * three auth diagnostics and a GUI self-test. Most of these end through Environment.Exit with a
 * status code, and the auth diagnostics write a log file into the program's base directory. With
 * no mode flag it parses editor options and runs MapForm on the message loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Globalization;
using System.Diagnostics;
using System.Text;

namespace CsMapEditor
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // 一键登录：从启动参数读取授权票据或 token
            string kuToken = "", kuHandoff = "", kuTicket = "";
            // The bound i + 1 < args.Length ignores a flag given as the last argument with no
            // value. A repeated flag overwrites the earlier value.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--cyberen-token") kuToken = args[i + 1];
                else if (args[i] == "--cyberen-handoff") kuHandoff = args[i + 1];
                else if (args[i] == "--cyberen-ticket") kuTicket = args[i + 1];
            }
            // A ticket takes precedence over a token. KmAuth.Load runs before either so that
            // stored state is present first.
            if (kuTicket != "" || kuToken != "")
            {
                KmAuth.Load();
                if (kuTicket != "") KmAuth.ApplyLicense(kuTicket);
                else KmAuth.RedeemToken(kuToken);
            }
            // 授权/一键登录参数不能误当成地图路径
            {
                // Each flag and its following value are dropped:
                // ["--cyberen-token","abc","map.png"] becomes ["map.png"]. A flag given last
                // pushes i past the end and the loop stops. The later modes and the path parsing
                // therefore never see these pairs.
                List<string> cleaned = new List<string>();
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--cyberen-token" || args[i] == "--cyberen-handoff" || args[i] == "--cyberen-ticket")
                    {
                        // 这一项以及它后面的值都剔除
                        i++;
                        continue;
                    }
                    cleaned.Add(args[i]);
                }
                args = cleaned.ToArray();
            }

            if (args.Length > 0 && args[0] == "--selftest")
            {
                // 用于无界面自检的参数
                int cw = args.Length > 3 ? int.Parse(args[3], CultureInfo.InvariantCulture) : 128;
                // Cell width and height default to 128, and args[1] and args[2] are passed
                // straight to SelfTest.Run.
                int ch = args.Length > 4 ? int.Parse(args[4], CultureInfo.InvariantCulture) : 128;
                Environment.Exit(SelfTest.Run(args[1], args[2], cw, ch, true));
                return;
            }
            if (args.Length > 0 && args[0] == "--texdump")
            {
                // 探查工具：--texdump <光效.tex> <输出目录>
                Environment.Exit(SelfTest.Dump(args[1], args[2]));
                return;
            }
            if (args.Length > 0 && args[0] == "--export")
            {
                // --export <图片> <输出目录> [格宽] [格高] [起始ID] [png]
                Environment.Exit(RunExport(args));
                return;
            }
            if (args.Length > 0 && args[0] == "--nmp")
            {
                // 自检用：<宽> <高> <输出.nmp>
                int w = int.Parse(args[1], CultureInfo.InvariantCulture), h = int.Parse(args[2], CultureInfo.InvariantCulture);
                // The grid is counted in 128-pixel cells, rounded up: a width of 300 gives
                // (300+127)/128 = 3 columns.
                int gw = (w + 127) / 128, gh = (h + 127) / 128;
                using (Bitmap blank = new Bitmap(w, h))
                {
                    // Uses a blank bitmap, an empty id dictionary and a starting id of 35000, then
                    // builds the NMP bytes from the allocated ids.
                    int[,] ids = MapForm.AllocIds(blank,
                        new Dictionary<long, int>(), 35000, gw, gh);
                    byte[] nb = MapExport.BuildNmp(blank, ids, gw, gh, 0);
                    File.WriteAllBytes(args[3], nb);
                    // A side file records the size, the grid and the byte count next to the
                    // output.
                    File.WriteAllText(args[3] + ".txt", w + "x" + h + " grid " + gw + "x" + gh + " bytes " + nb.Length,
                        new UTF8Encoding(false));
                }
                Environment.Exit(0); return;
            }
            if (args.Length > 0 && args[0] == "--snap")
            {
                // 无界面截图：--snap <图片> <输出.png> [缩放档位] [画刷ID]
                MapForm.SuppressAuth = true;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Zoom index 3 is also the default of the normal launch below.
                int snapIdx = args.Length > 3 ? int.Parse(args[3], CultureInfo.InvariantCulture) : 3;
                int snapDemoId = args.Length > 4 ? int.Parse(args[4], CultureInfo.InvariantCulture) : 0;
                using (MapForm f = new MapForm(args[1], true))
                {
                    f.SetZoomIndex(snapIdx);
                    if (snapDemoId > 0) f.DemoHover(3, 6, snapDemoId);
                    // Show followed by DoEvents lets the form lay out and paint before
                    // DrawToBitmap captures it.
                    f.Show();
                    Application.DoEvents();
                    using (Bitmap bmp = new Bitmap(f.Width, f.Height))
                    {
                        f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                        bmp.Save(args[2], ImageFormat.Png);
                    }
                    f.Close();
                }
                Environment.Exit(0); return;
            }
            if (args.Length > 1 && args[0] == "--uiopen")
            {
                // 启动后 0.9 秒自动打开指定图片
                MapForm.SuppressAuth = true;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                MapForm f = new MapForm(null, false);
                // A WinForms timer ticks on the UI thread once Application.Run starts the message
                // loop. Stopping it inside the first tick makes it fire only once.
                var tk = new System.Windows.Forms.Timer();
                tk.Interval = 900;
                tk.Tick += delegate { tk.Stop(); f.OpenImageWithToast(args[1]); };
                tk.Start();
                Application.Run(f);
                return;
            }
            if (args.Length > 0 && args[0] == "--authlogin" && args.Length >= 5)
            {
                KmAuth.Load();
                // Server and Secret from the command line replace whatever Load read. The sixth
                // argument optionally sets GraceDays.
                KmAuth.Server = args[3]; KmAuth.Secret = args[4];
                if (args.Length >= 6) KmAuth.GraceDays = int.Parse(args[5], System.Globalization.CultureInfo.InvariantCulture);
                string err2 = KmAuth.Login(args[1], args[2]);
                // On success the log holds user, uid, expiry and only a masked token. On failure
                // it holds the error text, and the machine code is appended in both cases.
                File.WriteAllText(System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "authlogin.log"),
                    (err2 == "" ? "OK" : "FAIL") + "\r\n" + (err2 == "" ? "user=" + KmAuth.UserName
                        + " uid=" + KmAuth.Uid + " exp=" + KmAuth.Exp + " token=" + MaskSecret(KmAuth.Token) : err2)
                    + "\r\nmachine=" + KmAuth.Machine, new UTF8Encoding(false));
                // Exit code 0 means login succeeded and 2 means it failed.
                Environment.Exit(err2 == "" ? 0 : 2);
                return;
            }
            if (args.Length > 0 && args[0] == "--authcheck")
            {
                KmAuth.Load();
                KmAuth.Server = args[1]; KmAuth.Secret = args[2];
                KmAuth.LastCheck = 0;
                string cerr = KmAuth.Check();
                File.WriteAllText(System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "authcheck.log"),
                    (cerr == "" ? "OK" : "FAIL") + "\r\n" + (cerr == "" ? KmAuth.LastMsg : cerr) + "\r\nmachine=" + KmAuth.Machine, new UTF8Encoding(false));
                Environment.Exit(cerr == "" ? 0 : 2);
                return;
            }
            if (args.Length > 0 && args[0] == "--authinfo")
            {
                KmAuth.Load();
                File.WriteAllText(System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "authinfo.log"),
                    "licensed=" + KmAuth.Licensed + "\r\nuser=" + KmAuth.UserName + "\r\nexp=" + KmAuth.When(KmAuth.Exp)
                    + "\r\ntoken=" + MaskSecret(KmAuth.Token) + "\r\nmachine=" + KmAuth.Machine + "\r\nserver=" + KmAuth.Server, new UTF8Encoding(false));
                Environment.Exit(0);
                return;
            }
            // The result of RequireLicense(true) becomes PASS or BLOCK in the log, and a block
            // exits with 3.
            if (args.Length > 0 && args[0] == "--authgate")
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                MapForm f = new MapForm(null, false);
                bool pass = f.RequireLicense(true);
                File.WriteAllText(System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "authgate.log"),
                    (pass ? "PASS" : "BLOCK") + "\r\nmsg=" + KmAuth.LastMsg + "\r\nlicensed=" + KmAuth.Licensed + "\r\nuser=" + KmAuth.UserName, new UTF8Encoding(false));
                f.Dispose();
                Environment.Exit(pass ? 0 : 3);
                return;
            }
            if (args.Length > 0 && args[0] == "--guitest")
            {
                // 真实 GUI 对象自检：<图片> <输出目录>
                MapForm.SuppressAuth = true;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                MapForm f = new MapForm(null, false);
                string rep = f.GuiSelfTest(args[1], args[2]);
                Directory.CreateDirectory(args[2]);
                File.WriteAllText(System.IO.Path.Combine(args[2], "guitest.log"), rep, new UTF8Encoding(false));
                f.Dispose();
                // The exit code depends on whether the report text contains the PASS marker: 0
                // when it does, 1 otherwise.
                Environment.Exit(rep.Contains("结果：PASS") ? 0 : 1);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string path = null;
            bool demo = false;
            int zoomIdx = 3;
            int demoId = 0;
            string probeFile = null;
            // Accepts both the spaced form ("--zoom 5") and the joined form ("--zoom5", where
            // Substring(6) yields "5"; "--brush12" yields "12"). The exact-match checks run first,
            // and the length guards skip a bare joined prefix. Any argument not starting with "--"
            // becomes the path, and the last one wins.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--demo") demo = true;
                else if (args[i] == "--probe" && i + 1 < args.Length) probeFile = args[++i];
                else if (args[i] == "--brush" && i + 1 < args.Length) demoId = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i].StartsWith("--brush") && args[i].Length > 7) demoId = int.Parse(args[i].Substring(7), CultureInfo.InvariantCulture);
                else if (args[i] == "--zoom" && i + 1 < args.Length) zoomIdx = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i].StartsWith("--zoom") && args[i].Length > 6) zoomIdx = int.Parse(args[i].Substring(6), CultureInfo.InvariantCulture);
                else if (!args[i].StartsWith("--")) path = args[i];
            }
            MapForm form = new MapForm(path, demo);
            if (probeFile != null) form.ProbeFile = probeFile;
            // SetZoomIndex is called only when the index differs from the default 3.
            if (zoomIdx != 3) form.SetZoomIndex(zoomIdx);
            if (demoId > 0) form.DemoHover(3, 6, demoId);
            Application.Run(form);
        }

        /// <summary>日志中只记录 token 是否存在，不写出明文</summary>
        private static string MaskSecret(object secret)
        {
            // A null or empty secret logs as an empty string, and anything else logs as "***".
            string s = secret == null ? "" : secret.ToString();
            return s == "" ? "" : "***";
        }

        /// <summary>命令行"导出地图"</summary>
        private static int RunExport(string[] args)
        {
            // Exit codes are 9 for usage, 0 when at least one item was exported, 1 when none were,
            // and 3 on any exception. Grid size defaults to 128x128 and the start id to 35000.
            if (args.Length < 3)
            {
                Console.WriteLine("用法：--export <图片> <输出目录> [格宽] [格高] [起始ID]");
                return 9;
            }
            string file = args[1], dir = args[2];
            int gw = args.Length > 3 ? int.Parse(args[3], CultureInfo.InvariantCulture) : 128;
            int gh = args.Length > 4 ? int.Parse(args[4], CultureInfo.InvariantCulture) : 128;
            int startId = args.Length > 5 ? int.Parse(args[5], CultureInfo.InvariantCulture) : 35000;
            // Only the exact word "png" in the seventh position switches output mode.
            bool wantPng = args.Length > 6 && args[6] == "png";
            try
            {
                Directory.CreateDirectory(dir);
                using (Bitmap bmp = new Bitmap(file))
                {
                    string msg;
                    // Passing !wantPng and wantPng sets exactly one of the two output flags. The
                    // result message is written to export.log inside the output directory.
                    int n = MapExport.Run(bmp, new Dictionary<long, int>(), gw, gh, startId, dir,
                        !wantPng, wantPng, "Tiles", 25601, null, out msg);
                    File.WriteAllText(System.IO.Path.Combine(dir, "export.log"), msg, new UTF8Encoding(false));
                    return n > 0 ? 0 : 1;
                }
            }
            catch (Exception e)
            {
                // The catch also covers failures in CreateDirectory and in loading the image. If
                // the directory itself cannot be created, this write throws as well.
                File.WriteAllText(System.IO.Path.Combine(dir, "export.log"), "失败：" + e.Message + "\r\n" + e.StackTrace, new UTF8Encoding(false));
                return 3;
            }
        }
    }
}
