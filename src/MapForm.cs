/*
 * Runs a WinForms tile-map editor over one background image, with two grids on top of it: 128x128
 * tiles that carry numeric tile IDs, and flat 128x64 blocks that carry flag bits. Mouse input goes
 * through ScreenToBlock to ApplyAt, which edits the TypeState selected by curType. Each of the
 * twelve types keeps its own undo and redo stacks. DrawCanvas and the thumbnail then redraw from
 * that state, using bitmap caches that the zoom debounce timer and thumbDirty keep current. Saving
 * builds an .nmp or .gmp through AllocIds and MapExport.BuildNmp, and exporting cuts tiles through
 * MapExport.Run; both first pass the KmAuth licence gate. GuiSelfTest drives the same paths in
 * code and returns a text report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CsMapEditor
{
    // 传世地图编辑器 - WinForms 版

    public class MapForm : Form
    {
        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// GuiSelfTest uses this to queue a real WM_MOUSEWHEEL to the canvas handle, so the message
        /// goes through the message loop and WheelFilter as a user's wheel would.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Public and static, so it can be changed before LoadRemoteIcon runs; the worker reads it
        /// when it creates the request.
        /// </summary>
        public static string IconUrl = "https://downloads.example/icons/map-editor.ico";

        static void IconLog(string msg)
        {
            // Any failure while writing the log is swallowed, so logging can never break icon
            // loading.
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(KmAuth.ExeDir(), "icon_debug.log"),
                DateTime.Now.ToString("HH:mm:ss") + " " + msg + "\r\n", System.Text.Encoding.UTF8); } catch {}
        }
        // 任务栏图标放在网上：启动后台拉取，失败就用 exe 自带（或资源里）的旧图标
        public static void LoadRemoteIcon(Form f)
        {
            // The outer try only guards the queueing itself; failures during the download are
            // caught inside the worker.
            try
            {
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        // The request runs on a thread-pool thread, so a slow or unreachable host
                        // does not hold up the window from opening.
                        var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(IconUrl);
                        // The request and the stream reads each give up after four seconds, so a
                        // stalled host ends in the catch below.
                        req.Timeout = 4000; req.ReadWriteTimeout = 4000; req.UserAgent = "CybeRenMap/1.0";
                        byte[] data;
                        using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                        using (var s = resp.GetResponseStream())
                        using (var ms = new MemoryStream())
                        {
                            // Reads the whole body into memory in 8 KB chunks, so its length can
                            // be checked before anything is decoded.
                            var b = new byte[8192]; int n;
                            while ((n = s.Read(b, 0, b.Length)) > 0) ms.Write(b, 0, n);
                            data = ms.ToArray();
                        }
                        // A response under 100 bytes counts as a failure and is only logged; the
                        // form keeps the icon it already has.
                        if (data == null || data.Length < 100) { IconLog("fail small " + (data == null ? 0 : data.Length)); return; }
                        // Bytes that are not a valid icon throw here, and the outer catch logs the
                        // exception type and message.
                        var ic = new System.Drawing.Icon(new MemoryStream(data));
                        // The Icon is built on the worker but assigned on the UI thread through
                        // BeginInvoke. If the form has no handle, BeginInvoke throws and the form
                        // simply keeps its old icon.
                        try { f.BeginInvoke((MethodInvoker)(() => { try { f.Icon = ic; } catch {} })); } catch {}
                        IconLog("ok " + data.Length);
                    }
                    catch (Exception ex) { IconLog("fail " + ex.GetType().Name + " " + ex.Message); }
                });
            }
            catch {}
        }
        /// <summary>
        /// The per-type arrays are filled first, because Cur, UpdateStats and the handlers wired up
        /// by the Build methods all index into them.
        /// </summary>
        public MapForm(string startupImage, bool demo)
        {
            for (int i = 0; i < TypeCount; i++)
            {
                types[i] = new TypeState();
                undoStack[i] = new Stack<TypeState>();
                redoStack[i] = new Stack<TypeState>();
            }
            // Only queues the background download, so the constructor goes on at once.
            LoadRemoteIcon(this);
            Text = "酷客地图软件QQ000000000";
            ClientSize = new Size(1200, 900);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(240, 240, 240);
            Font = new Font("Microsoft YaHei", 9);
            AutoScaleMode = AutoScaleMode.None;
            // Docked controls are laid out by their order in Controls, so changing the order of
            // these Build calls changes which panel takes each edge around the filled canvas host.
            BuildCenter();
            BuildStatus();
            BuildRight();
            BuildTop();

            // One-shot debounce timer. Each ScheduleZoomRebuild restarts it, so the tick fires 180
            // ms after the last zoom step. Until then DrawCanvas stretches the stale zoom cache.
            zoomTimer = new Timer();
            zoomTimer.Interval = 180;
            // Stopping first makes the tick run once. Clearing zoomPending and dropping the cache
            // lets the next paint rebuild the background at the exact current zoom.
            zoomTimer.Tick += delegate
            {
                zoomTimer.Stop();
                zoomPending = false;
                DropZoomCache();
                if (canvas != null) canvas.Invalidate();
            };

            // Zoom with wheel over anywhere on the canvas (incl. while dragging)
            wheelFilter = new WheelFilter(this);
            // The filter applies to the whole application thread. The checks in PreFilterMessage
            // limit it to wheel messages over the visible canvas.
            Application.AddMessageFilter(wheelFilter);
            // Remove the global filter and the probe timer when the form closes
            FormClosed += delegate { Application.RemoveMessageFilter(wheelFilter); ProbeFile = null; };

            // A startup path that does not exist is ignored, and the editor opens with no image.
            if (startupImage != null && File.Exists(startupImage))
                LoadImage(startupImage);
            // RunDemo returns at once when no image was loaded.
            if (demo) RunDemo();
            UpdateStats();

            // Runs last, so lblLic and lblStat already exist when the licence state is shown.
            InitAuthAsync();
        }
        // ------------------------------------------------------------------ geometry
        public static readonly string[] TypeNames = new string[]
            { "Tiles","Tiles2","Tiles3","Tiles4","Tiles5","Tiles6","SmTiles","SmTiles2","SmTiles3","SmTiles4","SmTiles5","SmTiles6" };
        /// <summary>
        /// Must equal TypeNames.Length, since the state arrays are sized by it and cboType indexes
        /// TypeNames with the same index.
        /// </summary>
        public const int TypeCount = 12;

        /// <summary>
        /// Tile width and height in world pixels; Cols, Rows, TilePxX and TilePxY all derive from
        /// these two values.
        /// </summary>
        const int cw = 128, ch = 128; // 图上只有瓦片；障碍格固定扁长 128x64（server 判定）
        /// <summary>
        /// Parallel to the cboZoom items: item i selects ZoomStops[i], so index 3 is 0.50, the same
        /// as the initial zoom.
        /// </summary>
        static readonly double[] ZoomStops = { 0.05, 0.10, 0.25, 0.50, 0.75, 1.00 };
        /// <summary>
        /// EnsureBaseThumb scales the image so its longer side is at most this many pixels.
        /// </summary>
        const int BaseMax = 2048; // 底图解析度上限（长边），保证缩到 5% 也清晰

        /// <summary>
        /// On-screen size of one tile at the current zoom; at zoom 0.5 a tile covers 64x64 canvas
        /// pixels.
        /// </summary>
        double TilePxX { get { return cw * zoom; } }
        double TilePxY { get { return ch * zoom; } }
        // 障碍格：放编辑器（屏幕）上固定成扁的 128x64，这样生成服务端碰撞会显示一样的范围
        static int BlockW { get { return 128; } }
        static int BlockH { get { return 64; } }
        /// <summary>
        /// On-screen size of one block; at zoom 0.5 it is 64x32 canvas pixels.
        /// </summary>
        double BlockPxX { get { return BlockW * zoom; } }
        double BlockPxY { get { return BlockH * zoom; } }
        /// <summary>
        /// Rounds up, so a partial tile at the right or bottom edge still counts. A 1000x700 image
        /// gives 8 columns and 6 rows; with no image both are 0.
        /// </summary>
        int Cols { get { return image != null ? (image.Width + cw - 1) / cw : 0; } }
        int Rows { get { return image != null ? (image.Height + ch - 1) / ch : 0; } }
        /// <summary>
        /// Same rounding up on the 128x64 grid: a 1000x700 image gives 8 block columns and
        /// (700+63)/64 = 11 block rows.
        /// </summary>
        int BlockCols { get { return image != null ? (image.Width + BlockW - 1) / BlockW : 0; } }
        int BlockRows { get { return image != null ? (image.Height + BlockH - 1) / BlockH : 0; } }
        // 小地图格（server 底图一直是 64x32，真实按 64/32 切，与障碍/主图无关）
        int MiniCols { get { return image != null ? image.Width / 64 : 0; } }
        /// <summary>
        /// Unlike the other grids this truncates, so partial cells are dropped: 1000x700 gives
        /// 15x21 mini cells.
        /// </summary>
        int MiniRows { get { return image != null ? image.Height / 32 : 0; } }

        // ------------------------------------------------------------------ state

        Bitmap image;
        string imagePath = "";
        /// <summary>
        /// One editable state per type; switching cboType changes only which entry Cur returns.
        /// </summary>
        TypeState[] types = new TypeState[TypeCount];
        /// <summary>
        /// Undo and redo history is per type as well, so undoing under one type never touches
        /// another.
        /// </summary>
        Stack<TypeState>[] undoStack = new Stack<TypeState>[TypeCount];
        Stack<TypeState>[] redoStack = new Stack<TypeState>[TypeCount];
        /// <summary>
        /// Follows cboType.SelectedIndex and picks the entries in types, undoStack and redoStack.
        /// </summary>
        int curType;
        /// <summary>
        /// 0.5 matches the initial cboZoom selection; SetZoomPoint keeps it within 0.02 to 4.0.
        /// </summary>
        double zoom = 0.5;
        /// <summary>
        /// Set while SyncZoomText writes cboZoom.Text. If that write changes the selected index,
        /// ApplyZoom would otherwise run again in the middle of a zoom.
        /// </summary>
        bool suppressZoom;
        IMessageFilter wheelFilter;
        /// <summary>
        /// dragging lasts from mouse down to mouse up; erasing holds whether the press was a right
        /// click; paintingBlock chooses the block brush over the tile brush.
        /// </summary>
        bool dragging, erasing, paintingBlock;
        /// <summary>
        /// Block coordinates under the cursor; -1 means no hover frame is drawn.
        /// </summary>
        int hoverBx = -1, hoverBy = -1;

        Button btnOpen, btnSave, btnExport, btnBlock, btnUndo, btnRedo, btnAuth;
        ComboBox cboFmt, cboType, cboZoom;
        CheckBox chkGrid, chkBlock, chkMask, chkAuto;
        Label lblCell, lblWorld, lblImgSize, lblStat, lblBrush, lblBrushVal, lblLic;
        TextBox txtTile, txtNmp;
        TrackBar tbBrush;
        Panel canvasHost;
        MapCanvas canvas;
        StatusStrip status;
        ToolStripStatusLabel statusLabel;

        /// <summary>
        /// Always read through curType, so after DoUndo or DoRedo replaces types[curType], every
        /// caller sees the new object.
        /// </summary>
        TypeState Cur { get { return types[curType]; } }

        /// <summary>
        /// Packs the row into the high 32 bits and the column into the low 32 bits, so Key(3, 2) =
        /// (2 &lt;&lt; 32) | 3. Readers get the column back with key &amp; 0xffffffff and the row
        /// with key &gt;&gt; 32.
        /// </summary>
        static long Key(int cx, int cy) { return ((long)cy << 32) | (uint)cx; }

        Label MakeLabel(string text, int x, int y, int w)
        {
            return new Label { Text = text, AutoSize = false,
                Location = new Point(x, y), Size = new Size(w, 20),
                TextAlign = ContentAlignment.MiddleLeft };
        }

        Button MakeButton(string text, int x, int y, int w, EventHandler h)
        {
            var b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, 30),
                FlatStyle = FlatStyle.System };
            b.Click += h;
            return b;
        }

        /// <summary>
        /// The SelectedIndex assignments come before the handlers are attached, so building the
        /// toolbar triggers neither UpdateStats nor ApplyZoom.
        /// </summary>
        void BuildTop()
        {
            var panel = new Panel { Dock = DockStyle.Top, Height = 46 };
            Controls.Add(panel);
            panel.Controls.Add(btnOpen = MakeButton("打开背景图", 8, 8, 92, OnOpenImage));
            panel.Controls.Add(MakeLabel("导出格式", 106, 12, 58));
            // Index 0 means TEX and index 1 means PNG; OnExport reads only the index.
            cboFmt = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(166, 9), Size = new Size(74, 24) };
            cboFmt.Items.AddRange(new object[] { "TEX", "PNG" });
            cboFmt.SelectedIndex = 0;
            panel.Controls.Add(cboFmt);
            panel.Controls.Add(MakeLabel("类型", 246, 12, 32));
            cboType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(280, 9), Size = new Size(96, 24) };
            cboType.Items.AddRange(TypeNames);
            cboType.SelectedIndex = 0;
            // The thumbnail shows the current type's blocks, so it is marked dirty whenever the
            // type changes.
            cboType.SelectedIndexChanged += delegate
            {
                curType = cboType.SelectedIndex;
                thumbDirty = true; UpdateStats();
            };
            panel.Controls.Add(cboType);
            panel.Controls.Add(btnSave = MakeButton("保存", 386, 8, 56, OnSave));
            panel.Controls.Add(btnExport = MakeButton("切图导出", 448, 8, 84, OnExport));
            panel.Controls.Add(MakeLabel("缩放", 540, 12, 32));
            // An editable combo, so SyncZoomText can show zoom values between the stops, such as
            // 62% after a wheel step.
            cboZoom = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Location = new Point(574, 9), Size = new Size(64, 24) };
            cboZoom.Items.AddRange(new object[] { "5%","10%","25%","50%","75%","100%" });
            cboZoom.SelectedIndex = 3;
            // Choosing a stop zooms around the centre of the visible area; see ApplyZoom.
            cboZoom.SelectedIndexChanged += delegate { ApplyZoom(); };
            panel.Controls.Add(cboZoom);
            panel.Controls.Add(chkGrid = new CheckBox { Text = "网格", Checked = true, Location = new Point(648, 11), Size = new Size(56, 22) });
            chkGrid.CheckedChanged += delegate { InvalidateCanvas(); };
            panel.Controls.Add(chkBlock = new CheckBox { Text = "障碍", Checked = true, Location = new Point(706, 11), Size = new Size(56, 22) });
            chkBlock.CheckedChanged += delegate { InvalidateCanvas(); };
            panel.Controls.Add(chkMask = new CheckBox { Text = "遮挡", Checked = true, Location = new Point(762, 11), Size = new Size(56, 22) });
            chkMask.CheckedChanged += delegate { InvalidateCanvas(); };
            panel.Controls.Add(lblCell = MakeLabel("格子值: 0x0", 824, 12, 116));
            panel.Controls.Add(lblWorld = MakeLabel("世界坐标: (0, 0)", 944, 12, 180));
        }

        void BuildRight()
        {
            var panel = new Panel { Dock = DockStyle.Right, Width = 208, BackColor = Color.FromArgb(240, 240, 240) };
            Controls.Add(panel);
            panel.Controls.Add(MakeLabel("工具栏:", 8, 6, 190));

            // The thumbnail control gets a reference back to this form through Owner.
            thumb = new ThumbBox();
            thumb.Owner = this;
            thumb.Location = new Point(8, 30);   // 框紧跟"工具栏:"字下面，贴在图片上方
            thumb.Size = new Size(190, 120);
            panel.Controls.Add(thumb);
            lblImgSize = MakeLabel("图片: 0x0", 8, 154, 190);
            panel.Controls.Add(lblImgSize);

            panel.Controls.Add(btnBlock = new Button
            {
                Text = "画障碍", Location = new Point(8, 176), Size = new Size(84, 28),
                FlatStyle = FlatStyle.System
            });
            // Switches between the tile brush and the block brush. The status text shows the brush
            // width in blocks and the block size.
            btnBlock.Click += delegate
            {
                paintingBlock = !paintingBlock;
                btnBlock.Text = paintingBlock ? "画障碍*" : "画障碍";
                statusLabel.Text = paintingBlock ? ("障碍模式：左键标障碍 / 右键清除，笔宽 "
                    + tbBrush.Value + " 格（" + BlockW + "x" + BlockH + "），再点一次回瓦片笔") : "瓦片模式：左键放瓦片 / 右键擦除";
                InvalidateCanvas();
            };
            // Brush width in blocks, from 1 to 8; the block brush paints an N×N square of blocks
            // starting at the block under the cursor.
            tbBrush = new TrackBar
            {
                Minimum = 1, Maximum = 8, Value = 1, TickStyle = TickStyle.BottomRight,
                SmallChange = 1, LargeChange = 1,
                Location = new Point(8, 202), Size = new Size(132, 30)
            };
            // lblBrushVal and lblBrush are created after this handler is attached, so the null
            // checks cover a change that fires before they exist. Width 3 reads 384x192.
            tbBrush.ValueChanged += delegate
            {
                if (lblBrush != null) lblBrush.Text = "障碍大小: " + tbBrush.Value + " 格（"
                + (BlockW * tbBrush.Value) + "x" + (BlockH * tbBrush.Value) + "）";
                if (lblBrushVal != null) lblBrushVal.Text = tbBrush.Value + " 格";
                InvalidateCanvas();
            };
            panel.Controls.Add(tbBrush);
            // 大数字显示，放在滑块右边
            lblBrushVal = MakeLabel(tbBrush.Value + " 格", 146, 212, 56);
            lblBrushVal.ForeColor = Color.FromArgb(30, 30, 30);
            panel.Controls.Add(lblBrushVal);
            // The initial text is written out directly because ValueChanged has not fired for the
            // starting value of 1.
            lblBrush = MakeLabel("障碍大小: 1 格（" + BlockW + "x" + BlockH + "）", 8, 252, 190);
            lblBrush.ForeColor = Color.FromArgb(30, 30, 30);
            panel.Controls.Add(lblBrush);

            panel.Controls.Add(MakeLabel("Tile ID:", 8, 278, 190));
            // Start value for new tile IDs. TileBase reads it and falls back to 35000 when the
            // text is not a positive integer.
            txtTile = new TextBox { Text = "35000", Location = new Point(8, 298), Size = new Size(190, 24) };
            panel.Controls.Add(txtTile);
            // When checked, ApplyAt writes the placed ID plus one back into txtTile, so the next
            // tile continues the sequence.
            panel.Controls.Add(chkAuto = new CheckBox { Text = "自动递增", Checked = true, Location = new Point(8, 328), Size = new Size(120, 22) });
            panel.Controls.Add(MakeLabel("NMP ID:", 8, 356, 190));
            txtNmp = new TextBox { Text = "25601", Location = new Point(8, 376), Size = new Size(190, 24) };
            panel.Controls.Add(txtNmp);

            // Filled by UpdateStats; the licence code also writes short messages here.
            lblStat = new Label { Location = new Point(8, 410), Size = new Size(192, 110) };
            panel.Controls.Add(lblStat);

            // Undo and redo act only on the currently selected type's stacks.
            panel.Controls.Add(btnUndo = MakeButton("撤销", 8, 522, 92, delegate { DoUndo(); }));
            panel.Controls.Add(btnRedo = MakeButton("重做", 104, 522, 92, delegate { DoRedo(); }));

            // —— 论坛 VIP 授权（底部）
            panel.Controls.Add(btnAuth = MakeButton("授权登录", 8, 560, 188, delegate { OpenAuthDialog(); }));
            lblLic = new Label
            {
                Location = new Point(8, 594), Size = new Size(192, 44),
                ForeColor = Color.FromArgb(170, 60, 60), Text = "未授权：请用论坛 VIP 账号登录"
            };
            panel.Controls.Add(lblLic);
        }

        // ------------------------------------------------------------------ VIP 授权

        // 保存/切图导出前必须是 VIP
        public bool RequireLicense() { return RequireLicense(false); }
        /// <summary>
        /// With a cached licence, KmAuth.Check must return an empty string; any other string is the
        /// reason it failed. Otherwise the user gets a message and the login dialog, unless silent
        /// is set.
        /// </summary>
        public bool RequireLicense(bool silent)
        {
            // UpdateLicLabel runs on both branches, so the label reflects whatever Check just did
            // to the licence state.
            if (KmAuth.Licensed) { string why = KmAuth.Check(); UpdateLicLabel(); if (why == "") return true; }
            else UpdateLicLabel();
            // Silent callers get false without any dialog or message box.
            if (silent) return false;
            MessageBox.Show(this, (KmAuth.LastMsg == "" ? "本软件需要论坛 VIP 授权后才能保存和切图导出。" : KmAuth.LastMsg)
                + "\r\n\r\n请点右侧「授权登录」，用论坛 VIP 账号登录一次即可。", "需要授权",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            // After the dialog closes, the result is whatever KmAuth.Licensed now holds, so a
            // successful login lets the save or export go ahead in the same click.
            OpenAuthDialog();
            return KmAuth.Licensed;
        }

        /// <summary>
        /// Only a DialogResult.OK from LoginForm counts as a successful login; any other close only
        /// refreshes the label.
        /// </summary>
        void OpenAuthDialog()
        {
            var f = new LoginForm();
            if (f.ShowDialog(this) == DialogResult.OK)
            {
                // Records the time of this check and persists the state, so the next start begins
                // from the saved login.
                KmAuth.LastCheck = KmAuth.NowUnix();
                KmAuth.Save();
                UpdateLicLabel();
                lblStat.Text = "授权成功：" + KmAuth.UserName + "\r\n有效期至 " + KmAuth.When(KmAuth.Exp);
                MessageBox.Show(this, "授权成功，VIP 功能已解锁。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            UpdateLicLabel();
        }

        /// <summary>
        /// Returns early while the right panel has not been built yet, since lblLic is created
        /// there.
        /// </summary>
        void UpdateLicLabel()
        {
            if (lblLic == null) return;
            if (KmAuth.Licensed)
            {
                // 名义到期优先：论坛"剩余天数"接口有延迟，VIP 人可能早就满了但还显示剩余几十天
                long VipExpSeen = KmAuth.VipExp > 0 ? KmAuth.VipExp : (KmAuth.Exp > KmAuth.BoxExp ? KmAuth.Exp : KmAuth.BoxExp);
                // Whole days left, truncated: 1.9 days of seconds shows as 1. The expiry used is
                // VipExp when set, otherwise the later of Exp and BoxExp.
                long d = (VipExpSeen - KmAuth.NowUnix()) / 86400;
                // An expiry already in the past shows 0 days rather than a negative count.
                if (d < 0) d = 0;
                lblLic.ForeColor = Color.FromArgb(20, 130, 70);
                lblLic.Text = "VIP：" + KmAuth.UserName + "\r\n剩余 " + d + " 天（" + KmAuth.When(VipExpSeen) + "）";
            }
            else { lblLic.ForeColor = Color.FromArgb(170, 60, 60); lblLic.Text = "未授权：请用论坛 VIP 账号登录"; }
        }

        // 启动时先走本地缓存过一次 VIP 门禁，再在后台静默刷新
        bool authInited = false;
        /// <summary>
        /// When true, InitAuthAsync returns before loading the cached licence or starting its
        /// refresh timer.
        /// </summary>
        public static bool SuppressAuth = false; // 供验收脚本自动化使用
        // 调试探针：把鼠标滚轮缩放时的状态实时写到这个文件，供验收脚本读
        public string ProbeFile { get { return probeFileField; } set { probeFileField = value; if (probeTimer != null) probeTimer.Dispose(); probeTimer = null; if (value != null) { System.Windows.Forms.Timer pt = probeTimer = new System.Windows.Forms.Timer(); pt.Interval = 1000; pt.Tick += delegate { WriteProbe("tick"); }; pt.Start(); } } }
        /// <summary>
        /// Each assignment to ProbeFile disposes the previous timer, and a non-null one starts a 1 s
        /// timer that rewrites the probe file.
        /// </summary>
        string probeFileField;
        System.Windows.Forms.Timer probeTimer;
        /// <summary>
        /// WriteProbe reports paintTotalMs / paintCount as the average paint time, or 0 while
        /// paintCount is 0.
        /// </summary>
        public int paintCount = 0;
        public int lastClipW, lastClipH;
        public double paintTotalMs;
        /// <summary>
        /// Overwrites the probe file with one line: tag, zoom percent, canvas size, scroll offset
        /// and paint statistics. It does nothing while ProbeFile is null, and write errors are
        /// swallowed.
        /// </summary>
        void WriteProbe(string tag)
        {
            if (ProbeFile == null) return;
            try
            {
                // The guard keeps an empty counter from dividing by zero.
                double avg = paintCount > 0 ? paintTotalMs / paintCount : 0;
                System.IO.File.WriteAllText(ProbeFile,
                    tag + " zoom=" + (int)Math.Round(zoom * 100.0) + " canvas=" + canvas.Width + "x" + canvas.Height
                    + " scroll=" + (-canvasHost.AutoScrollPosition.X) + "," + (-canvasHost.AutoScrollPosition.Y)
                    + " paint n=" + paintCount + " avg=" + Math.Round(avg, 2) + "ms lastClip=" + lastClipW + "x" + lastClipH);
            }
            catch { }
        }

        /// <summary>
        /// Loads the cached licence at once and then defers the refresh check to a short UI-thread
        /// timer.
        /// </summary>
        void InitAuthAsync()
        {
            // authInited makes repeated calls on the same form do nothing.
            if (authInited) return; authInited = true;
            if (SuppressAuth) return;
            KmAuth.Load();
            UpdateLicLabel();
            // A one-shot 400 ms timer on the UI thread: the check runs after the message loop has
            // started, and its result can update labels directly.
            var t = new System.Windows.Forms.Timer { Interval = 400 };
            t.Tick += delegate
            {
                t.Stop(); t.Dispose();
                // The check is made only when a token was loaded; without one the label keeps the
                // unlicensed text.
                if (KmAuth.Token != "")
                {
                    string why = KmAuth.Check();
                    UpdateLicLabel();
                    if (why != "") lblStat.Text = "授权提醒：" + why;
                }
            };
            t.Start();
        }

        // 右侧定位缩略图
        ThumbBox thumb;

        /// <summary>
        /// The canvas is a child of an auto-scrolling panel. SetZoomPoint and UpdateStats size it
        /// to image size × zoom, so the panel's scrollbars cover the whole scaled image.
        /// </summary>
        void BuildCenter()
        {
            canvasHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(20, 26, 30) };
            Controls.Add(canvasHost);

            // Starts at a placeholder size that fits the no-image hint; loading an image resizes
            // it.
            canvas = new MapCanvas();
            canvas.Owner = this;
            canvas.Location = new Point(0, 0);
            canvas.Size = new Size(400, 300);
            canvas.Cursor = Cursors.Cross;
            canvas.MouseDown += OnCanvasMouseDown;
            canvas.MouseMove += OnCanvasMouseMove;
            canvas.MouseUp += OnCanvasMouseUp;
            // Clears the hover frame when the pointer leaves the canvas, so no brush outline stays
            // behind.
            canvas.MouseLeave += delegate
            {
                // The old frame is computed before the hover values are reset, because HoverRectPx
                // needs them.
                var old = Rectangle.Empty;
                if (image != null && hoverBx >= 0 && hoverBy >= 0) old = HoverRectPx(hoverBx, hoverBy);
                hoverBx = -1; hoverBy = -1;
                // The old frame is grown 5 px so its 2 px pen edge is repainted too; without a
                // known frame the whole canvas and thumbnail are invalidated.
                if (!old.IsEmpty) { old.Inflate(5, 5); canvas.Invalidate(old); } else InvalidateCanvas();
            };
            canvasHost.Controls.Add(canvas);

            // 窗口变大/变小时跟着重算缩略图的黄框
            canvasHost.Resize += delegate { RefreshThumb(); };
        }

        /// <summary>
        /// The single status label is reused by every mode switch, zoom and export message.
        /// </summary>
        void BuildStatus()
        {
            status = new StatusStrip();
            statusLabel = new ToolStripStatusLabel("就绪");
            status.Items.Add(statusLabel);
            Controls.Add(status);
        }

        // ------------------------------------------------------------------ zoom / pan

        void ApplyZoom()
        {
            // Skips zoom requests caused by SyncZoomText, and any request while no image is
            // loaded.
            if (suppressZoom) return;
            if (image == null) return;
            // After a wheel zoom to a value between stops nothing is selected, and the current
            // zoom is kept.
            double nz = cboZoom.SelectedIndex >= 0 ? ZoomStops[cboZoom.SelectedIndex] : zoom;
            // 切 5%～100% 也是绕当前画面中心缩放，右边看不到的区域不会冒出来
            int cx = -canvasHost.AutoScrollPosition.X + canvasHost.ClientSize.Width / 2;
            int cy = -canvasHost.AutoScrollPosition.Y + canvasHost.ClientSize.Height / 2;
            // The anchor is the canvas point at the centre of the visible area: scroll offset plus
            // half the client size. Switching stops keeps that spot in place.
            SetZoomPoint(nz, cx, cy);
        }

        /// <summary>
        /// Sets the zoom to nz while keeping the world point under canvas point (canvasX, canvasY)
        /// at the same position in the viewport. It also resizes the canvas, moves the scroll and
        /// schedules the cache rebuild.
        /// </summary>
        public void SetZoomPoint(double nz, int canvasX, int canvasY)
        {
            // Wheel zoom can go past the combo's stops, but only within 0.02 to 4.0.
            if (image == null) return;
            if (nz < 0.02) nz = 0.02;
            if (nz > 4.0) nz = 4.0;
            // 记下鼠标指着的那个世界点
            int sx0 = -canvasHost.AutoScrollPosition.X;
            int sy0 = -canvasHost.AutoScrollPosition.Y;
            // The world point under the anchor, computed with the old zoom before zoom is
            // replaced.
            double wx = canvasX / zoom;
            double wy = canvasY / zoom;
            // Worked example: old zoom 0.5, scroll 100, canvasX 400, so the viewport offset is 300
            // and wx is 800. New zoom 0.625 puts that point at canvas 500, newSx is 100, and the
            // new scroll is 200, so the point is still 300 px into the viewport.
            zoom = nz;
            // 画布永远刚好等于图片放大后的大小，任何缩放比例都塞得下
            canvas.Size = new Size((int)Math.Round(image.Width * zoom), (int)Math.Round(image.Height * zoom));
            // 把那个世界点维持在鼠标下面
            int newSx = (int)Math.Round(wx * zoom) - canvasX;
            int newSy = (int)Math.Round(wy * zoom) - canvasY;
            // Adds back the old scroll because canvasX was a canvas coordinate, not a viewport
            // coordinate.
            int nsx = newSx + sx0, nsy = newSy + sy0;
            if (nsx < 0) nsx = 0;
            if (nsy < 0) nsy = 0;
            // AutoScrollPosition is set with positive values but read back negated. The panel
            // clamps values past the scroll range.
            canvasHost.AutoScrollPosition = new Point(nsx, nsy);
            // Until the debounce fires, paints stretch the previous zoom cache instead of
            // rebuilding it for every wheel step.
            ScheduleZoomRebuild();
            SyncZoomText();
            InvalidateCanvas();
            UpdateStats();
        }

        /// <summary>
        /// A factor of 1.25 followed by 0.8 returns to the same zoom, since the product is 1.
        /// </summary>
        public void ZoomAtPoint(int canvasX, int canvasY, double factor)
        {
            SetZoomPoint(zoom * factor, canvasX, canvasY);
        }

        /// <summary>
        /// Shows the rounded percentage. Math.Round rounds halves to even, so zoom 0.625 shows
        /// "62%".
        /// </summary>
        void SyncZoomText()
        {
            // Writing Text can select a matching item or clear the selection, which raises
            // SelectedIndexChanged; the flag makes ApplyZoom ignore that.
            suppressZoom = true;
            cboZoom.Text = ((int)Math.Round(zoom * 100.0)).ToString(CultureInfo.InvariantCulture) + "%";
            suppressZoom = false;
        }

        // 画布上的滚轮缩放（无论有没有按住拖拽写障碍）
        void OnCanvasWheel(object s, MouseEventArgs e)
        {
            // Every wheel message is one step: any positive delta zooms in by 1.25 and anything
            // else zooms out by 0.8, whatever the delta's size.
            if (image == null) return;
            // 正常滚轮缩放（每下乘 1.25）
            ZoomAtPoint(e.X, e.Y, e.Delta > 0 ? 1.25 : 0.8);
            // 缩放后光标下换了格子，同步预览框 + 世界坐标
            int bx, by; ScreenToBlock(e.X, e.Y, out bx, out by);
            // Hover and the world label are recomputed after the zoom, because the block under the
            // same canvas point has changed.
            hoverBx = bx; hoverBy = by;
            lblWorld.Text = "世界坐标: (" + bx + ", " + by + ")";
            statusLabel.Text = "缩放 " + (int)Math.Round(zoom * 100.0) + "%（滚轮可继续缩放）";
            // Leaves a "wheel" line in the probe file when one is set.
            WriteProbe("wheel");
        }

        // 消息层拦截：窗体收到的 WM_MOUSEWHEEL 落在画布上时也走滚轮缩放
        protected override void WndProc(ref Message m)
        {
            // This path only sees wheel messages that WheelFilter did not already consume and that
            // were sent to the form itself.
            if (m.Msg == WheelFilter.WM_MOUSEWHEEL && image != null && canvas != null && canvasHost != null)
            {
                // lParam holds screen coordinates as signed 16-bit values, X in the low word and Y
                // in the high word; the short casts keep negative positions on monitors left of or
                // above the primary one.
                long lp = (long)m.LParam;
                int sx = unchecked((short)(lp & 0xffff));
                int sy = unchecked((short)((lp >> 16) & 0xffff));
                // The wheel delta is the signed high word of wParam: +120 for one notch away from
                // the user, -120 for one notch toward.
                int delta = unchecked((short)(((long)m.WParam >> 16) & 0xffff));
                Point p = canvas.PointToClient(new Point(sx, sy));
                // The point must lie on the canvas and inside the host's visible client area,
                // because the scaled canvas runs on under the panels around it.
                if (p.X >= 0 && p.Y >= 0 && p.X < canvas.Width && p.Y < canvas.Height
                    && canvasHost.ClientRectangle.Contains(canvasHost.PointToClient(new Point(sx, sy))))
                {
                    // Returns without calling base, so a handled wheel message does not also
                    // scroll the form.
                    OnCanvasWheel(this, new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, delta)); return;
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Any index outside 0..5 falls back to stop 3, which is 50%.
        /// </summary>
        public void SetZoomIndex(int i)
        {
            if (i < 0 || i > 5) i = 3;
            int cx = canvasHost.ClientSize.Width / 2 + -canvasHost.AutoScrollPosition.X;
            int cy = canvasHost.ClientSize.Height / 2 + -canvasHost.AutoScrollPosition.Y;
            SetZoomPoint(ZoomStops[i], cx, cy);
        }

        /// <summary>
        /// Puts the editor in block mode with a hover frame at (bx, by). brush must be between 1
        /// and 8, or the TrackBar throws.
        /// </summary>
        public void DemoHover(int bx, int by, int brush)
        {
            paintingBlock = true;
            btnBlock.Text = "画障碍*";
            tbBrush.Value = brush;
            hoverBx = bx; hoverBy = by;
            lblWorld.Text = "世界坐标: (" + bx + ", " + by + ")";
            InvalidateCanvas();
        }

        /// <summary>
        /// The thumbnail is invalidated too, since its yellow frame follows every redraw-worthy
        /// change.
        /// </summary>
        void InvalidateCanvas()
        {
            if (canvas != null) canvas.Invalidate();
            if (thumb != null) thumb.Invalidate();
        }

        /// <summary>
        /// Scaled copy of the image whose longer side is at most BaseMax; it is rebuilt only when
        /// the image size changes.
        /// </summary>
        Bitmap baseThumb;       // 底图缩略图（只放大缩小一次，之后越滚越快）
        int baseThumbImgW = -1, baseThumbImgH = -1;

        Bitmap EnsureBaseThumb()
        {
            if (image == null) return null;
            // The cache is keyed on the image size alone, so zooming never rebuilds it.
            if (baseThumb != null && baseThumbImgW == image.Width && baseThumbImgH == image.Height) return baseThumb;
            if (baseThumb != null) { baseThumb.Dispose(); baseThumb = null; }
            // The scale never exceeds 1, so small images are copied at full size. An 8192x4096
            // image gives scale 0.25 and a 2048x1024 copy.
            double scale = Math.Min(1.0, (double)BaseMax / Math.Max(image.Width, image.Height));
            int tw = Math.Max(1, (int)Math.Round(image.Width * scale));
            int th = Math.Max(1, (int)Math.Round(image.Height * scale));
            var bmp = new Bitmap(tw, th, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.DrawImage(image, new Rectangle(0, 0, tw, th));
            }
            baseThumb = bmp;
            baseThumbImgW = image.Width; baseThumbImgH = image.Height;
            return baseThumb;
        }

        /// <summary>
        /// The background pre-scaled to the current zoom, so paints only copy the visible part
        /// instead of scaling the whole image.
        /// </summary>
        Bitmap zoomCache;       // 按缩放比例预先放大好的底图
        double zoomCacheZoom = -1;
        int zoomCacheW = -1, zoomCacheH = -1;

        /// <summary>
        /// Returns a bitmap the size of the scaled canvas, or a stale one during wheel zooming,
        /// which DrawCanvas then stretches.
        /// </summary>
        Bitmap EnsureZoomCache()
        {
            if (image == null) return null;
            int tw = (int)Math.Round(image.Width * zoom);
            int th = (int)Math.Round(image.Height * zoom);
            // At a zoom that gives exactly the image size, such as 1.0, the original image itself
            // is returned; it is not a cached copy and must not be disposed.
            if (tw == image.Width && th == image.Height) return image;
            // Reused only when both the zoom and the target size match.
            if (zoomCache != null && zoomCacheZoom == zoom && zoomCacheW == tw && zoomCacheH == th)
                return zoomCache;
            // While the debounce is pending, the previous cache is returned even at the wrong
            // size; DrawCanvas maps coordinates by ratio to fit it.
            if (zoomPending && zoomCache != null) return zoomCache; // 滚轮中，凑合用上一张拉着，速度优先
            if (zoomCache != null) { zoomCache.Dispose(); zoomCache = null; }
            // At very small zoom the rounded size can reach 0, so each side is kept at least 1
            // pixel.
            var bmp = new Bitmap(Math.Max(1, tw), Math.Max(1, th), PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // 缩小比例用 bilinear；放大比例保留方块感(nearest)
                g.InterpolationMode = (tw < image.Width || th < image.Height)
                    ? System.Drawing.Drawing2D.InterpolationMode.Bilinear
                    : System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                // Bilinear when shrinking and nearest-neighbour when enlarging, so tiles stay
                // blocky when zoomed past 100%.
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.DrawImage(image, new Rectangle(0, 0, bmp.Width, bmp.Height));
            }
            zoomCache = bmp; zoomCacheZoom = zoom; zoomCacheW = tw; zoomCacheH = th;
            return bmp;
        }

        /// <summary>
        /// Setting zoomCacheZoom to -1 means the next EnsureZoomCache cannot match and builds a
        /// fresh bitmap.
        /// </summary>
        void DropZoomCache()
        {
            if (zoomCache != null) { zoomCache.Dispose(); zoomCache = null; }
            zoomCacheZoom = -1;
        }

        /// <summary>
        /// Resetting the stored size forces the next EnsureBaseThumb to rebuild from the new image.
        /// </summary>
        void DropBaseThumb()
        {
            if (baseThumb != null) { baseThumb.Dispose(); baseThumb = null; }
            baseThumbImgW = -1; baseThumbImgH = -1;
        }

        bool zoomPending;
        Timer zoomTimer;

        /// <summary>
        /// The null check covers calls made before the constructor has created the timer.
        /// </summary>
        void ScheduleZoomRebuild()
        {
            if (zoomTimer == null) return;
            zoomPending = true;
            // Stop then Start restarts the countdown, so the rebuild happens 180 ms after the last
            // call.
            zoomTimer.Stop();
            zoomTimer.Start();  // 停手后再花精力高质量重建底图+缩略图
        }

        /// <summary>
        /// The thumbnail image with the current type's blocks drawn on it, sized to fit the
        /// thumbnail box.
        /// </summary>
        Bitmap thumbCache;        // 缩略图底图缓存（按画面框大小）
        int thumbCacheBoxW = -1, thumbCacheBoxH = -1;
        /// <summary>
        /// Cleared only by EnsureThumbCache. RefreshThumb, type changes and the end of a stroke set
        /// it again.
        /// </summary>
        bool thumbDirty = true;   // 换图/缩放/涂障碍/换类型时置为 true，头部变了再重做

        Bitmap EnsureThumbCache(Rectangle box)
        {
            if (image == null) return null;
            // Leaves a 1-pixel border on each side of the box.
            int dw = Math.Max(1, box.Width - 2), dh = Math.Max(1, box.Height - 2);
            // Rebuilt only when marked dirty or when the box size changes; the yellow viewport
            // frame is drawn afresh on every paint instead.
            if (thumbCache != null && !thumbDirty && thumbCacheBoxW == box.Width && thumbCacheBoxH == box.Height)
                return thumbCache;
            // One scale for both axes keeps the aspect ratio; the limiting side ends up about box
            // size minus 2.
            double s = Math.Min((double)dw / image.Width, (double)dh / image.Height);
            int tw = Math.Max(1, (int)(image.Width * s));
            int th = Math.Max(1, (int)(image.Height * s));
            if (thumbCache != null) { thumbCache.Dispose(); thumbCache = null; }
            var bmp = new Bitmap(tw, th, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.DrawImage(image, new Rectangle(0, 0, tw, th));
                using (Brush red = new SolidBrush(Color.FromArgb(135, 216, 78, 78)))
                {
                    float bwF = (float)tw / image.Width, bhF = (float)th / image.Height;
                    // Only flag bit 1 (blocked) is shown on the thumbnail; cells carrying only bit
                    // 2 leave it unchanged.
                    foreach (var kv in Cur.Blocks)
                    {
                        if ((kv.Value & 1) == 0) continue;
                        // Decodes the Key layout: low 32 bits are the column, high 32 bits the
                        // row.
                        int bx = (int)(kv.Key & 0xffffffff), by = (int)(kv.Key >> 32);
                        // One extra pixel on width and height lets neighbouring blocks overlap, so
                        // fractional scaling leaves no thin gaps between them.
                        var rp = new RectangleF(bx * BlockW * bwF, by * BlockH * bhF, BlockW * bwF + 1, BlockH * bhF + 1);
                        g.FillRectangle(red, rp);
                    }
                }
            }
            // The box size is stored with the bitmap, so a resized thumbnail control forces a
            // rebuild.
            thumbCache = bmp; thumbCacheBoxW = box.Width; thumbCacheBoxH = box.Height; thumbDirty = false;
            return bmp;
        }

        // ------------------------------------------------------------------ drawing

        public void DrawCanvas(Graphics g, Rectangle clip)
        {
            // Draws in layers, each above the last: background, block and mask fills, tile frames
            // and IDs, grid lines, then the brush frame. Everything is limited to the clip
            // rectangle so partial repaints stay cheap.
            if (image == null)
            {
                using (Brush b = new SolidBrush(Color.FromArgb(190, 190, 190)))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center })
                g.DrawString("请先点「打开背景图」载入整张地图图片（PNG / JPG / BMP，也可直接拖进来）",
                    Font, b, new RectangleF(0, 0, canvas.Width, canvas.Height), sf);
                return;
            }
            // The target size of the background at the current zoom, which may differ from a stale
            // zoom cache by some pixels.
            int tw = (int)Math.Round(image.Width * zoom);
            int th = (int)Math.Round(image.Height * zoom);
            Bitmap src = EnsureZoomCache();
            var imgRect = new Rectangle(0, 0, tw, th);
            // Only the part of the clip that lies on the image is drawn; the area outside the
            // image keeps the host's background.
            Rectangle roi = Rectangle.Intersect(clip, imgRect);
            if (roi.Width > 0 && roi.Height > 0)
            {
                // A 1:1 copy is possible only when the cache is the original image.
                if (src == image)
                    g.DrawImage(image, roi, roi, GraphicsUnit.Pixel);
                else
                {
                    // 缓存图尺寸和方法里算出来的 tw/th 可能差 1 像素，坐标按比例换算并夹紧
                    double sxk = (double)src.Width / Math.Max(1, tw);
                    // Maps the clip into a cache of a different size. With a 500-wide stale cache
                    // and tw 625 the ratio is 0.8, so a roi at x 100, width 200 reads source x 80,
                    // width 160.
                    double syk = (double)src.Height / Math.Max(1, th);
                    var r = new Rectangle((int)Math.Floor(roi.X * sxk), (int)Math.Floor(roi.Y * syk),
                        Math.Max(1, (int)Math.Ceiling(roi.Width * sxk)), Math.Max(1, (int)Math.Ceiling(roi.Height * syk)));
                    // Clamps the source rectangle to the cache, since rounding up can reach past
                    // its edge.
                    r = Rectangle.Intersect(r, new Rectangle(0, 0, src.Width, src.Height));
                    if (r.Width > 0 && r.Height > 0)
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                        g.DrawImage(src, roi, r, GraphicsUnit.Pixel);
                    }
                }
            }

            TypeState st = Cur;
            double pw = BlockPxX, ph = BlockPxY;   // 障碍格是扁矩形（128x64 世界）
            // Blocks are not drawn when they are smaller than 3x2 pixels on screen; at zoom 0.02
            // they would be 2.56x1.28.
            if (pw >= 3 && ph >= 2)
            {
                foreach (var kv in st.Blocks)
                {
                    int bx = (int)(kv.Key & 0xffffffff), by = (int)(kv.Key >> 32);
                    // Half a pixel of overlap hides seams between neighbouring cells.
                    var rp = new RectangleF((float)(bx * pw), (float)(by * ph), (float)pw + 0.5f, (float)ph + 0.5f);
                    // Cells outside the repaint region are skipped, so the cost of a stroke
                    // follows the dirty area rather than the total number of blocks.
                    if (!rp.IntersectsWith(new RectangleF(roi.X, roi.Y, roi.Width, roi.Height))) continue;
                    // Bit 1 is drawn as a translucent red fill and bit 2 as a blue cross-hatch.
                    // Each follows its own checkbox, and a cell may show both.
                    if ((kv.Value & 1) != 0 && chkBlock.Checked)
                        using (var bg = new SolidBrush(Color.FromArgb(115, 216, 78, 78)))
                            g.FillRectangle(bg, rp);
                    if ((kv.Value & 2) != 0 && chkMask.Checked)
                        using (var hatch = new System.Drawing.Drawing2D.HatchBrush(
                            System.Drawing.Drawing2D.HatchStyle.DiagonalCross,
                            Color.FromArgb(200, 70, 140, 240), Color.Transparent))
                            g.FillRectangle(hatch, rp);
                }
            }

            // tile id 标注
            double tpw = TilePxX, tph = TilePxY;
            // Tile frames need at least 8 pixels per tile, which is zoom 0.0625. The font scales
            // with tile size between 6 and 11 pixels; at zoom 0.5, 64/11 is about 5.8, so 6 is
            // used.
            if (tpw >= 8 && tph >= 8)
            {
                using (var pen = new Pen(Color.FromArgb(190, 130, 220, 255), 1))
                using (Brush tb = new SolidBrush(Color.FromArgb(230, 20, 20, 20)))
                using (Font f = new Font("Consolas", Math.Max(6f, Math.Min(11f, (float)(tpw / 11.0))), FontStyle.Regular, GraphicsUnit.Pixel))
                    foreach (var kv in st.Tiles)
                    {
                        int cx = (int)(kv.Key & 0xffffffff), cy = (int)(kv.Key >> 32);
                        var rp = new Rectangle((int)(cx * tpw), (int)(cy * tph), (int)tpw + 1, (int)tph + 1);
                        if (!rp.IntersectsWith(roi)) continue;
                        g.DrawRectangle(pen, rp);
                        // IDs are written only when a tile is at least 40x30 pixels; both sides
                        // are 128 in world units, so that means zoom 0.3125 or more.
                        if (tpw >= 40 && tph >= 30)
                            g.DrawString(kv.Value.ToString(CultureInfo.InvariantCulture), f, tb, (float)(cx * tpw) + 2, (float)(cy * tph) + 2);
                    }
            }

            // 网格线（障碍格：128 宽，步长 64 = 一行）
            if (chkGrid.Checked)
            {
                // The grid follows blocks, not tiles: a vertical line every 128 world units and a
                // horizontal line every 64.
                using (var pen = new Pen(Color.FromArgb(120, 60, 80, 90), 1))
                {
                    for (int i = 0; i <= BlockCols; i++)
                    {
                        int px = (int)(i * pw);
                        // Lines more than a pixel outside the repaint region are skipped, and each
                        // line is drawn only across the region.
                        if (px < roi.Left - 1 || px > roi.Right + 1) continue;
                        g.DrawLine(pen, px, roi.Top, px, roi.Bottom);
                    }
                    for (int j = 0; j <= BlockRows; j++)
                    {
                        int py = (int)(j * ph);
                        if (py < roi.Top - 1 || py > roi.Bottom + 1) continue;
                        g.DrawLine(pen, roi.Left, py, roi.Right, py);
                    }
                }
            }

            // 当前画笔预览框
            if (hoverBx >= 0 && hoverBy >= 0)
            {
                // Grown by 3 px only for the intersection test, so a frame whose 2 px pen edge
                // just reaches into the region is still redrawn.
                Rectangle rb = HoverRectPx(hoverBx, hoverBy);
                rb.Inflate(3, 3);
                if (rb.IntersectsWith(roi))
                {
                    // Restored to its true size before drawing.
                    rb.Inflate(-3, -3);
                    using (var pen = new Pen(Color.FromArgb(255, 245, 60), 2))
                        g.DrawRectangle(pen, rb.X, rb.Y, rb.Width, rb.Height);
                }
            }
        }

        // 鼠标指针位置对应的"格"，按画笔类型区分大小
        Rectangle HoverRectPx(int bx, int by)
        {
            // Returns the on-screen area the next click would change, which is also what the hover
            // frame shows.
            double pw = BlockPxX, ph = BlockPxY;
            if (paintingBlock)
            {
                int bs = tbBrush.Value;
                // The block brush is cut at the grid edge: brush 4 at two blocks from the right
                // edge gives a frame two blocks wide.
                int ex = Math.Min(BlockCols, bx + bs), ey = Math.Min(BlockRows, by + bs);
                return new Rectangle((int)(bx * pw), (int)(by * ph), (int)((ex - bx) * pw), (int)((ey - by) * ph));
            }
            // 瓦片笔：把扁格落到同一行的 128 格子里预览
            int rowsPerBlock = ch / BlockH;
            // The tile brush shows the whole tile containing the block: two block rows per tile
            // row, so block row 9 falls in tile row 4.
            int tile_y = by / (rowsPerBlock < 1 ? 1 : rowsPerBlock);
            return new Rectangle((int)(bx * TilePxX), (int)(tile_y * TilePxY), (int)TilePxX, (int)TilePxY);
        }

        // 缩略图上的黄框 = 画布当前显示范围在「整张图」里的相对位置
        public void DrawThumb(Graphics g, Rectangle box)
        {
            if (image == null)
            {
                g.Clear(Color.FromArgb(30, 34, 38));
                return;
            }
            // 单图底图缓存：只在大小变的时候重算一次，之后滚轮只换位即可
            Bitmap thumbImg = EnsureThumbCache(box);
            // The cached thumbnail is centred in the box; the offsets leave equal margins on both
            // sides.
            int tw = thumbImg.Width, th = thumbImg.Height;
            int tx = (box.Width - tw) / 2, ty = (box.Height - th) / 2;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            // Drawn at its own size, since EnsureThumbCache already built it for this box.
            g.DrawImageUnscaled(thumbImg, tx, ty);   // 1:1 笔直贴过去，不做插值

            // The same scale EnsureThumbCache used, so the viewport frame lines up with the
            // thumbnail image.
            double s = Math.Min((double)(box.Width - 2) / image.Width, (double)(box.Height - 2) / image.Height);
            if (canvas != null && canvasHost != null)
            {
                // 画布当前显示范围的世界坐标 = 滚动位置/缩放 ~ 滚动位置/缩放 + 可视区大小/缩放
                var sp = canvasHost.AutoScrollPosition;
                // Visible area in world units. For example, scroll 300 at zoom 0.5 starts at world
                // x 600, and an 800-wide viewport spans 1600 world units.
                double wx0 = (-sp.X) / zoom, wy0 = (-sp.Y) / zoom;
                double ww = canvasHost.ClientSize.Width / zoom, wh = canvasHost.ClientSize.Height / zoom;
                // The viewport rectangle scaled onto the thumbnail. When it is larger than the
                // thumbnail, as when the whole canvas fits on screen, the frame is drawn around
                // the whole thumbnail instead.
                var r = new RectangleF(tx + (float)(wx0 * s), ty + (float)(wy0 * s),
                    (float)(ww * s), (float)(wh * s));
                // 万一算出来溢出框外，老老实实按整框画一次
                if (r.Width > tw || r.Height > th) r = new RectangleF(tx, ty, tw, th);
                using (var pen = new Pen(Color.FromArgb(255, 245, 60), 2f))
                    g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
            }
        }

        // 缩略图上的一点 → 整张图的世界坐标
        public PointF ThumbPoint(int mx, int my, Rectangle box)
        {
            // Undoes DrawThumb's mapping: subtract the centring offset, divide by the scale. It
            // reads image directly, so it is called only with an image loaded.
            double s = Math.Min((double)(box.Width - 2) / image.Width, (double)(box.Height - 2) / image.Height);
            int tw = Math.Max(1, (int)(image.Width * s)), th = Math.Max(1, (int)(image.Height * s));
            int tx = (box.Width - tw) / 2, ty = (box.Height - th) / 2;
            float wx = (float)((mx - tx) / s);
            float wy = (float)((my - ty) / s);
            // Clicks in the margin around the thumbnail are clamped to the nearest image edge.
            if (wx < 0) wx = 0; if (wy < 0) wy = 0;
            if (wx > image.Width) wx = image.Width;
            if (wy > image.Height) wy = image.Height;
            return new PointF(wx, wy);
        }

        // 点一次缩略图就直接把那个位置居中到画布上
        public void ThumbNavigate(int mx, int my, Rectangle box)
        {
            // Scrolls the canvas so the world point under the thumbnail click is centred, as far
            // as the scroll range allows.
            if (image == null || canvasHost == null) return;
            var wp = ThumbPoint(mx, my, box);
            // The world point converted to canvas pixels at the current zoom.
            int px = (int)(wp.X * zoom);
            int py = (int)(wp.Y * zoom);
            int cx = px - canvasHost.ClientSize.Width / 2;
            int cy = py - canvasHost.ClientSize.Height / 2;
            // Only negative offsets are clamped here; offsets past the end are clamped by the
            // panel itself.
            if (cx < 0) cx = 0; if (cy < 0) cy = 0;
            statusLabel.Text = "缩略图定位: 世界 (" + (int)wp.X + ", " + (int)wp.Y + ")";
            // Forces a layout first, so the scroll range matches the current canvas size before
            // the position is set.
            canvasHost.PerformLayout();
            string d1 = "", d2 = "";
            // Up to three tries: the position is set, messages are pumped, and the loop stops once
            // the read-back is within 2 pixels of the target.
            for (int k = 0; k < 3; k++)
            {
                canvasHost.AutoScrollPosition = new Point(cx, cy);
                if (k == 0) d1 = (-canvasHost.AutoScrollPosition.X) + "," + (-canvasHost.AutoScrollPosition.Y);
                // 再运行一次消息泵，确保回调(Layout/Paint)已经跑完
                Application.DoEvents();
                if (k == 0) d2 = (-canvasHost.AutoScrollPosition.X) + "," + (-canvasHost.AutoScrollPosition.Y);
                // 滚动位置已经到位就不再重试
                if (Math.Abs(-canvasHost.AutoScrollPosition.X - cx) <= 2 && Math.Abs(-canvasHost.AutoScrollPosition.Y - cy) <= 2) break;
            }
            // Keeps the requested offset, the values read around the first try and the final one,
            // for GuiSelfTest's report.
            thumbDiag = "want " + cx + "," + cy + " | 第一次 " + d1 + " | 第二次 " + d2
                + " | 最终 " + (-canvasHost.AutoScrollPosition.X) + "," + (-canvasHost.AutoScrollPosition.Y);
            canvas.Invalidate();
            thumb.Invalidate();
        }

        // 缩略图跳转后的滚动位置回读（诊断用）
        string thumbDiag = "";

        // ------------------------------------------------------------------ painting

        void OnCanvasMouseDown(object s, MouseEventArgs e)
        {
            // Presses on an empty canvas do nothing, and no undo entry is pushed.
            if (image == null) return;
            // One undo snapshot per press, so a whole drag is undone as a single step.
            PushUndo();
            dragging = true;
            // A right-button press erases for the whole drag; any other button adds.
            erasing = (e.Button == MouseButtons.Right);
            Rectangle dirty = ApplyAt(e.X, e.Y);   // 第一次按下就把格子标上，不要等动一下
            if (dirty.Width > 0) canvas.Invalidate(dirty);  // 先刷出笔刷反馈，别让高分辨率放大图显得迟钝
        }

        /// <summary>
        /// The thumbnail and statistics are updated only when a stroke ends, which keeps dragging
        /// cheap.
        /// </summary>
        void OnCanvasMouseUp(object s, MouseEventArgs e)
        {
            // 画放开时才补做缩略图，画的过程里不做
            if (!dragging) return;
            dragging = false;
            // The thumbnail must be rebuilt because the stroke may have changed blocks.
            thumbDirty = true;
            RefreshThumb();
            UpdateStats();
        }

        void OnCanvasMouseMove(object s, MouseEventArgs e)
        {
            if (image == null) return;
            int bx, by;
            // The old hover position is kept so its frame can be erased along with drawing the new
            // one.
            int oldX = hoverBx, oldY = hoverBy;
            ScreenToBlock(e.X, e.Y, out bx, out by);
            // Work is done only when the pointer moves into a different block.
            if (bx != oldX || by != oldY)
            {
                hoverBx = bx; hoverBy = by;
                Rectangle dirty = HoverRectPx(bx, by);
                // The union of the old and new frames is repainted, removing the old outline and
                // drawing the new one in one paint.
                if (oldX >= 0 && oldY >= 0) dirty = Rectangle.Union(dirty, HoverRectPx(oldX, oldY));
                // Four extra pixels cover the 2 px pen on both frames.
                dirty.Inflate(4, 4);
                canvas.Invalidate(dirty);  // 画笔预览框只刷改动的格子
                lblWorld.Text = "世界坐标: (" + bx + ", " + by + ")";
                // Shows the size of the mini grid, not the value of a single cell.
                lblCell.Text = "格子值: " + MiniCols + "x" + MiniRows;
            }
            // While a button is held, every move paints too, and only the area returned by ApplyAt
            // is repainted.
            if (dragging)
            {
                Rectangle changed = ApplyAt(e.X, e.Y);   // 拖过的格子即时标上，脏矩形刷新
                if (changed.Width > 0) canvas.Invalidate(changed);
            }
        }

        /// <summary>
        /// Truncates canvas pixels to block indices and clamps them to the grid. At zoom 0.5, point
        /// (200, 100) gives block (3, 3).
        /// </summary>
        void ScreenToBlock(int px, int py, out int bx, out int by)
        {
            double pw = BlockPxX, ph = BlockPxY;
            bx = (int)(px / pw);
            by = (int)(py / ph);
            // Points left of or above the canvas map to block 0; points past the end map to the
            // last block.
            if (bx < 0) bx = 0;
            if (by < 0) by = 0;
            if (bx >= BlockCols) bx = BlockCols - 1;
            if (by >= BlockRows) by = BlockRows - 1;
        }

        int TileBase
        {
            get
            {
                int v;
                // Empty, non-numeric, zero or negative text falls back to 35000.
                if (int.TryParse(txtTile.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v > 0) return v;
                return 35000;
            }
        }
        int NmpId
        {
            get
            {
                int v;
                // Same parsing rule as TileBase, with 25601 as the fallback.
                if (int.TryParse(txtNmp.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v > 0) return v;
                return 25601;
            }
        }

        /// <summary>
        /// Returns the first ID from from upward that is not a multiple of 100 and not already used
        /// by the current type. From 35000 with 35001 taken, it returns 35002.
        /// </summary>
        int NextTileId(int from)
        {
            // The set is rebuilt on every call from the current type's tiles only, so IDs used by
            // other types do not count.
            var used = new HashSet<int>();
            foreach (var kv in Cur.Tiles) used.Add(kv.Value);
            int v = from;
            while (v % 100 == 0 || used.Contains(v)) v++;
            return v;
        }

        /// <summary>
        /// Applies the brush at a canvas point and returns the canvas area to repaint, or
        /// Rectangle.Empty when the tile brush lands outside the tile grid.
        /// </summary>
        Rectangle ApplyAt(int px, int py)
        {
            int bx, by;
            ScreenToBlock(px, py, out bx, out by);
            TypeState st = Cur;
            // The brush width applies only to blocks; the tile brush always changes one tile.
            int size = tbBrush.Value;
            Rectangle dirty = Rectangle.Empty;
            if (paintingBlock)
            {
                // 障碍按「扁格」(128 宽 × 64 高 世界单位) 笔为单位涂 N × N：一次可覆盖多行
                int ex = Math.Min(BlockCols, bx + size), ey = Math.Min(BlockRows, by + size);
                // The dirty rectangle covers the clipped brush area plus 2 pixels for rounding.
                dirty = new Rectangle((int)(bx * BlockPxX), (int)(by * BlockPxY),
                    (int)((ex - bx) * BlockPxX) + 2, (int)((ey - by) * BlockPxY) + 2);
                for (int i = 0; i < size; i++)
                    for (int j = 0; j < size; j++)
                    {
                        int cx = bx + j, cy = by + i;
                        // Brush cells past the grid edge are skipped, so a brush at the edge
                        // paints fewer than N×N blocks.
                        if (cx >= BlockCols || cy >= BlockRows) continue;
                        long k = Key(cx, cy);
                        // Only bit 1 is changed; any other bit, such as the mask bit, is kept.
                        byte oldFlags = st.Blocks.ContainsKey(k) ? st.Blocks[k] : (byte)0;
                        byte newFlags = erasing ? (byte)(oldFlags & ~1) : (byte)(oldFlags | 1);
                        // A cell whose flags reach 0 is removed, so the dictionary holds only
                        // cells with some flag set.
                        if (newFlags == 0) st.Blocks.Remove(k);
                        else st.Blocks[k] = newFlags;
                    }
            }
            else
            {
                // 瓦片笔：自动把扁格标注落在正确的 128x128 瓦片格子里
                // 扁格和瓦片格一一对应：扁格 (bx, by) 在第几行就对应第几个 y
                int rowsPerBlock = ch / BlockH;  // 128 / 64 = 2：两个扁格对一个瓦片行
                int tx = bx;
                // Two block rows make one tile row, so the block at (5, 9) places tile (5, 4);
                // columns match because both widths are 128.
                int ty = by / (rowsPerBlock < 1 ? 1 : rowsPerBlock);
                // Blocks in the last rows can fall below the tile grid, and then nothing changes.
                if (tx < Cols && ty < Rows)
                {
                    dirty = new Rectangle((int)(tx * TilePxX), (int)(ty * TilePxY), (int)TilePxX + 2, (int)TilePxY + 2);
                    long ptk = Key(tx, ty);
                    // Erasing removes the tile's ID; an occupied tile is left alone, so clicking
                    // it again does not renumber it.
                    if (erasing) st.Tiles.Remove(ptk);
                    else if (!st.Tiles.ContainsKey(ptk))
                    {
                        // The ID starts from the text box value and skips multiples of 100 and IDs
                        // already placed in this type.
                        int id = NextTileId(TileBase);
                        st.Tiles[ptk] = id;
                        // With auto-increment on, placing 35001 sets the text to 35002 for the
                        // next tile.
                        if (chkAuto.Checked) txtTile.Text = (id + 1).ToString(CultureInfo.InvariantCulture);
                    }
                }
            }
            // 放大 3 像素把障碍笔（可能占满一整行）的脏区一次性覆盖到，只重绘该行障碍格
            // 画笔反馈区再外加两像素让画笔框边缘不残
            if (dirty != Rectangle.Empty) dirty.Inflate(3, 3);
            // Returns the area grown by another 3 pixels, so the brush frame's edge is repainted
            // too.
            return dirty;
        }

        // 自动模拟：直接标注一个格子
        public void SimulatePaint(int px, int py, bool right, int brush)
        {
            // Paints as one complete click, with its own undo entry, then restores the brush and
            // erase state. brush must be 1..8 or the TrackBar throws.
            if (image == null) return;
            // The user's brush width is saved so it can be restored once the simulated stroke is
            // done.
            int old = tbBrush.Value;
            tbBrush.Value = brush;
            PushUndo();
            // erasing is reset afterwards, so the next real press is not affected.
            erasing = right;
            ApplyAt(px, py);
            erasing = false;
            tbBrush.Value = old;
            RefreshThumb();
            UpdateStats();
        }

        // ------------------------------------------------------------------ image / save / export

        public bool LoadImage(string path)
        {
            // Loads the new bitmap before touching any state. If loading throws, the previous
            // image, marks and history stay as they were.
            try
            {
                var bmp = new Bitmap(path);
                // The old image is disposed only after the new one has loaded.
                if (image != null) image.Dispose();
                image = bmp;
                imagePath = path;
                // Both caches were built from the old image and must not be reused.
                DropZoomCache();
                DropBaseThumb();
                // Loading a new image clears the marks and the undo and redo history of all twelve
                // types.
                for (int i = 0; i < TypeCount; i++)
                {
                    types[i].Clear();
                    undoStack[i].Clear();
                    redoStack[i].Clear();
                }
                lblImgSize.Text = "图片: " + image.Width + "x" + image.Height;
                // Resizes the canvas and scroll for the new image at the selected stop, or at the
                // current zoom when none is selected.
                ApplyZoom();
                // Marks the thumbnail dirty so it is rebuilt from the new image.
                RefreshThumb();
                UpdateStats();
                statusLabel.Text = "已载入 " + Path.GetFileName(path) + "（" + image.Width + "x" + image.Height
                    + "，瓦片 " + Cols + "x" + Rows + "，障碍格 " + BlockCols + "x" + BlockRows + "）";
                return true;
            }
            catch (Exception ex)
            {
                // Failure is reported in a box and returned as false; OpenImageWithToast shows its
                // success box only on true.
                MessageBox.Show("载入图片失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        void OnOpenImage(object s, EventArgs e)
        {
            var dlg = new OpenFileDialog();
            dlg.Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif|所有文件|*.*";
            // The chosen path goes through OpenImageWithToast so the user gets a success message.
            if (dlg.ShowDialog() == DialogResult.OK) OpenImageWithToast(dlg.FileName);
        }

        // 用户从文件对话框选图后弹出提示（脚本直接调用不走这里）
        public void OpenImageWithToast(string path)
        {
            // Separate from LoadImage so code calls such as GuiSelfTest load images without a
            // message box.
            if (LoadImage(path))
                MessageBox.Show("背景图加载成功", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void OnSave(object s, EventArgs e)
        {
            // The licence is checked before the image, so a user without a licence gets the
            // licence prompt even with no image loaded.
            if (!RequireLicense()) return;
            if (image == null) { MessageBox.Show("请先载入背景图。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // 弹框选 NMP 还是 GMP，确定才保存
            var fd = new FormatDlg();
            // The dialog is disposed right away; Choice is a plain field and can still be read
            // afterwards.
            DialogResult fdr = fd.ShowDialog(this);
            fd.Dispose();
            if (fdr != DialogResult.OK) return;
            // Choice is 1 only when the GMP radio button was checked.
            bool gmp = (fd.Choice == 1);
            // Output goes to a fixed folder under the user's Documents, which is created if it is
            // missing.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "酷客地图", "生成结果");
            Directory.CreateDirectory(dir);
            // The file is named after the NMP ID, so the default gives 25601.nmp, or 25601.gmp
            // with GMP; an existing file of that name is overwritten.
            string outPath = Path.Combine(dir, NmpId.ToString(CultureInfo.InvariantCulture) + (gmp ? ".gmp" : ".nmp"));
            try
            {
                // Every cell of the tile grid gets a positive ID, including cells where no tile
                // was placed.
                int[,] ids = AllocIds(image, tilesOnly(Cur), TileBase, Cols, Rows);
                byte[] data = MapExport.BuildNmp(image, ids, Cols, Rows, curType);
                // With GMP chosen, the same bytes are also written to a .gmpserver file with the
                // same base name.
                File.WriteAllBytes(outPath, data);
                // GMP 同名 .gmpserver 一起存
                if (gmp)
                    File.WriteAllBytes(Path.Combine(dir, NmpId.ToString(CultureInfo.InvariantCulture) + ".gmpserver"), data);
                MessageBox.Show(outPath, "地图保存成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                statusLabel.Text = "已保存 " + Path.GetFileName(outPath) + "（" + data.Length + " 字节）";
            }
            catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Returns the current type's live tile dictionary itself, so changes to it change the
        /// editor's state.
        /// </summary>
        static Dictionary<long, int> tilesOnly(TypeState st)
        {
            return st.Tiles;
        }

        // 把每个格子的真实 TileID 分配下来（空格用 TileBase 从头数，按原版规整成 base, base+1, ...）
        public static int[,] AllocIds(Bitmap image, Dictionary<long, int> tiles, int baseId, int cols, int rows)
        {
            // Indexed [row, column]; a 0 entry means the cell has no accepted ID yet.
            int[,] ids = new int[rows, cols];
            // Holds every ID already given out, so no two cells end up with the same ID.
            var taken = new HashSet<int>();
            for (int cy = 0; cy < rows; cy++)
                for (int cx = 0; cx < cols; cx++)
                {
                    // Same packing as Key, so it reads the editor's tile dictionaries directly.
                    long k = ((long)cy << 32) | (uint)cx;
                    int v;
                    // 已放的 ID 只收下不以 00 结尾且不重复的
                    if (tiles.TryGetValue(k, out v) && v > 0 && v % 100 != 0 && !taken.Contains(v))
                    { ids[cy, cx] = v; taken.Add(v); }
                }
            // Example with base 35000 and three cells in one row where the middle cell holds
            // 35001: the first pass keeps 35001, then the first cell gets 35002 (35000 is a
            // multiple of 100 and 35001 is taken) and the last gets 35003.
            int next = baseId;   // 从 base 起续号，跳过 xx00 结尾和已占用的
            for (int cy = 0; cy < rows; cy++)
                for (int cx = 0; cx < cols; cx++)
                    if (ids[cy, cx] <= 0)
                    {
                        while (next % 100 == 0 || taken.Contains(next)) next++;
                        // Cells are filled in row-major order, and a duplicate placed ID that the
                        // first pass rejected gets a fresh number here.
                        ids[cy, cx] = next; taken.Add(next);
                    }
            return ids;
        }

        /// <summary>
        /// Cuts the image into tiles and writes them through MapExport.Run, showing progress in the
        /// title bar and status strip.
        /// </summary>
        void OnExport(object s, EventArgs e)
        {
            if (!RequireLicense()) return;
            if (image == null) { MessageBox.Show("请先载入背景图。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string outDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "酷客地图", "生成结果");
            // The two flags exclude each other: PNG only when index 1 is selected, TEX otherwise.
            bool writeTex = cboFmt.SelectedIndex != 1;
            bool writePng = cboFmt.SelectedIndex == 1;
            try
            {
                Cursor = Cursors.WaitCursor;
                // Progress callback, e.g. 50 of 200 shows 25.0% with the rate and elapsed seconds.
                // DoEvents keeps the window painting while the export runs on the UI thread.
                MapExport.Progress prog = delegate(int done, int total, double rate, double sec)
                {
                    Text = "酷客地图软件QQ000000000 - " + (writeTex ? "TEX " : "PNG ") + done + "/" + total
                        + " (" + (total <= 0 ? "0" : ((done * 100.0 / total).ToString("F1", CultureInfo.InvariantCulture))) + "%) "
                        + rate.ToString("F1", CultureInfo.InvariantCulture) + "/s "
                        + Math.Round(sec).ToString(CultureInfo.InvariantCulture) + "s";
                    statusLabel.Text = "导出中 " + done + "/" + total;
                    Application.DoEvents();
                };
                string doneDir;
                // Passes the current type's tiles, the tile size, TileBase, the current type's
                // name and the NMP ID; the return value is the number of files written.
                int n = MapExport.Run(image, Cur.Tiles, cw, ch, TileBase, outDir,
                    writeTex, writePng, TypeNames[curType], NmpId, prog,
                    out doneDir);
                // The cursor and title are restored here on success and in the catch on failure.
                Cursor = Cursors.Default;
                Text = "酷客地图软件QQ000000000";
                statusLabel.Text = "导出完成：" + n + " 个文件 → " + outDir;
                MessageBox.Show(outDir, "Export Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                UpdateStats();
            }
            catch (Exception ex)
            { Cursor = Cursors.Default; Text = "酷客地图软件QQ000000000"; MessageBox.Show("导出失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        // ------------------------------------------------------------------ misc state

        void RefreshThumb()
        {
            // Only marks the thumbnail dirty and invalidates it; the rebuild happens on its next
            // paint.
            thumbDirty = true;
            if (thumb != null) thumb.Invalidate();
        }

        /// <summary>
        /// Refreshes the statistics labels and also resizes the canvas to match the zoom, so
        /// calling it after any change keeps the scroll range right.
        /// </summary>
        void UpdateStats()
        {
            TypeState st = Cur;
            lblStat.Text = "类型: " + TypeNames[curType]
                + "\r\n瓦片: " + Cols + "x" + Rows + " = " + (Cols * Rows) + " 片"
                + "\r\n障碍格: " + BlockCols + "x" + BlockRows + "（" + BlockW + "x" + BlockH + "）"
                + "\r\n已放瓦片: " + st.TileCount + "\r\n障碍: " + st.BlockCount + "\u3000遮挡: " + st.MaskCount;
            // Shows the mini grid size, e.g. 15x21 for a 1000x700 image.
            lblCell.Text = "格子值: " + MiniCols + "x" + MiniRows;
            if (image != null)
            {
                Size need = new Size((int)Math.Round(image.Width * zoom), (int)Math.Round(image.Height * zoom));
                // Setting the same size again is skipped, so a steady state causes no extra
                // layout.
                if (canvas.Size != need) canvas.Size = need;
            }
            InvalidateCanvas();
        }

        /// <summary>
        /// Stores a clone of the current type's state before an edit and clears that type's redo
        /// history.
        /// </summary>
        void PushUndo()
        {
            Stack<TypeState> us = undoStack[curType];
            us.Push(Cur.Clone());
            // After the 41st entry the stack is trimmed to the 35 newest snapshots, so the cap is
            // not re-applied on every edit.
            if (us.Count > 40)
            {
                var keep = new Stack<TypeState>();
                var recent = us.ToArray();
                // ToArray lists the newest entry first. Pushing from index 34 down to 0 rebuilds
                // the stack with the newest entry back on top.
                for (int n = Math.Min(35, recent.Length) - 1; n >= 0; n--) keep.Push(recent[n]);
                undoStack[curType] = keep;
            }
            // A new edit drops the redo branch, as in most editors.
            redoStack[curType].Clear();
        }

        void DoUndo()
        {
            Stack<TypeState> us = undoStack[curType];
            if (us.Count == 0) { statusLabel.Text = "没有可撤销的操作"; return; }
            // The current state is saved for redo before the popped snapshot replaces it.
            redoStack[curType].Push(Cur.Clone());
            // types[curType] is replaced by the popped object, which is why Cur always reads
            // through the array.
            types[curType] = us.Pop();
            RefreshThumb(); UpdateStats();
        }

        void DoRedo()
        {
            Stack<TypeState> rs = redoStack[curType];
            if (rs.Count == 0) { statusLabel.Text = "没有可重做的操作"; return; }
            // Mirrors DoUndo: the current state goes onto the undo stack and the redo snapshot
            // replaces it.
            undoStack[curType].Push(Cur.Clone());
            types[curType] = rs.Pop();
            RefreshThumb(); UpdateStats();
        }

        void RunDemo()
        {
            if (image == null) return;
            // 先放一片瓦片
            SimulatePaint((int)(2 * BlockPxX + BlockPxX / 2), (int)(8 * BlockPxY + BlockPxY / 2), false, 1);
            // 再画一处障碍
            paintingBlock = true;
            // Sets paintingBlock directly, so the button text is updated by hand and the status
            // text keeps its old message.
            btnBlock.Text = "画障碍*";
            tbBrush.Value = 3;
            // The canvas point is the centre of block (6, 10); brush 3 marks a 3×3 square, nine
            // blocks when the grid reaches that far.
            SimulatePaint((int)(6 * BlockPxX + BlockPxX / 2), (int)(10 * BlockPxY + BlockPxY / 2), false, 3);
            // Ends back in tile mode with brush 1, the same state as after startup.
            paintingBlock = false;
            btnBlock.Text = "画障碍";
            tbBrush.Value = 1;
            RefreshThumb();
            UpdateStats();
        }

        /// <summary>
        /// Shows the form, loads imgPath and drives loading, painting, undo, type switching,
        /// navigation, zoom, timing, export and .nmp writing in code. Each failed check adds a
        /// [FAIL] line, and the report ends in PASS or FAIL with a count. It changes the editor
        /// state and writes files under outDir.
        /// </summary>
        public string GuiSelfTest(string imgPath, string outDir)
        {
            var lines = new System.Text.StringBuilder();
            // Counts failed checks; an exception ends the run with one more failure.
            int fails = 0;
            try
            {
                Directory.CreateDirectory(outDir);
                // Showing the form and pumping messages creates handles and lays out the controls
                // before scroll positions and the canvas handle are used.
                Show(); Application.DoEvents();
                // The return value is not checked. With no image loaded, the next line throws and
                // the report ends in FAIL.
                LoadImage(imgPath);
                lines.AppendLine("1) 载入 " + Path.GetFileName(imgPath) + "：" + image.Width + "x" + image.Height);
                lines.AppendLine("   瓦片 " + cw + "x" + ch + " → " + Cols + "x" + Rows + " 片；障碍格 " + BlockW + "x" + BlockH + " → " + BlockCols + "x" + BlockRows);

                // 瓦片笔连续放 3 片
                SimulatePaint((int)(1 * BlockPxX + 2), (int)(2 * BlockPxY + 2), false, 1);
                // Clicks 2 pixels inside blocks (1, 2), (2, 2) and (3, 2), which fall in tiles (1,
                // 1), (2, 1) and (3, 1); auto-increment from 35000 should number them 35001 to
                // 35003.
                SimulatePaint((int)(2 * BlockPxX + 2), (int)(2 * BlockPxY + 2), false, 1);
                SimulatePaint((int)(3 * BlockPxX + 2), (int)(2 * BlockPxY + 2), false, 1);
                int tc = Cur.TileCount;
                string ids = string.Join("/", new string[] { TileId(1, 1), TileId(2, 1), TileId(3, 1) });
                lines.AppendLine("2) 放 3 片瓦片：片数=" + tc + "，Tile ID=" + ids);
                // Three tiles and those exact IDs are required; other tiles already placed would
                // change both.
                if (tc != 3 || TileId(1, 1) != "35001" || TileId(2, 1) != "35002" || TileId(3, 1) != "35003")
                { fails++; lines.AppendLine("   [FAIL] 瓦片落格或自动递增不对"); }

                // 障碍笔 4 格（一次涂 4x4 = 16 个扁格）
                paintingBlock = true;
                // Brush 4 at block (1, 1) should mark a 4×4 square, 16 blocks, if the grid has at
                // least five block rows and columns.
                SimulatePaint((int)(1 * BlockPxX + 2), (int)(1 * BlockPxY + 2), false, 4);
                paintingBlock = false;
                int bc1 = Cur.BlockCount;
                lines.AppendLine("3) 障碍笔 4 格 → 障碍数=" + bc1 + "（应为 16）");
                if (bc1 != 16) { fails++; lines.AppendLine("   [FAIL] 障碍笔按扁格 4×4 没生效"); }

                // The undo entry for the block stroke was taken when the type held only tiles, so
                // undo should leave 0 blocks and redo bring back 16.
                DoUndo();
                int bc2 = Cur.BlockCount;
                DoRedo();
                int bc3 = Cur.BlockCount;
                lines.AppendLine("4) 撤销 → 障碍 " + bc2 + "，重做 → 障碍 " + bc3);
                if (bc2 != 0 || bc3 != 16) { fails++; lines.AppendLine("   [FAIL] 撤销/重做不对"); }

                // 类型隔离
                cboType.SelectedIndex = 6;
                // Selecting index 6 runs the combo handler and switches curType, so this tile goes
                // into type 6 only.
                SimulatePaint((int)(1 * BlockPxX + 2), (int)(2 * BlockPxY + 2), false, 1);
                int c6 = types[6].TileCount;
                int c0 = types[0].TileCount;
                lines.AppendLine("5) 类型隔离：Tiles=" + c0 + " 片，SmTiles=" + c6 + " 片");
                // Type 6 should hold only the new tile, and type 0 its three earlier tiles.
                if (c6 != 1 || c0 != 3) { fails++; lines.AppendLine("   [FAIL] 12 类型数据集没隔离"); }
                // Back to type 0 for the remaining steps.
                cboType.SelectedIndex = 0;

                // 缩略图导航：点缩略图右下角 → 定位世界也应该靠近右下角，不是把画面放大
                var bot = thumb.ClientRectangle;
                // Points near the bottom-right corner and at the centre of the thumbnail, used to
                // check the thumbnail-to-world mapping.
                var p1 = ThumbPoint(bot.Width - 3, bot.Height - 3, bot);
                var p0 = ThumbPoint(bot.Width / 2, bot.Height / 2, bot);
                int sx0 = -canvasHost.AutoScrollPosition.X;
                int sy0 = -canvasHost.AutoScrollPosition.Y;
                ThumbNavigate(bot.Width - 3, bot.Height - 3, bot);
                Application.DoEvents();
                int sx1 = -canvasHost.AutoScrollPosition.X;
                int sy1 = -canvasHost.AutoScrollPosition.Y;
                lines.AppendLine("6) 缩略图定位：右下角 → 世界 (" + (int)p1.X + "," + (int)p1.Y + ")，中心 → (" + (int)p0.X + "," + (int)p0.Y + ")，图 " + image.Width + "x" + image.Height);
                lines.AppendLine("   滚动位置 " + sx0 + "," + sy0 + " → " + sx1 + "," + sy1 + "（" + thumbDiag + "）（可视区 " + canvasHost.ClientSize.Width + "x" + canvasHost.ClientSize.Height + "，画布 " + canvas.Width + "x" + canvas.Height + "，滚动上限 " + canvasHost.HorizontalScroll.Maximum + "/" + canvasHost.VerticalScroll.Maximum + "，AutoScroll=" + canvasHost.AutoScroll + "）");
                // The corner must map past 85% of the image on both axes, and the centre to within
                // 15% of the middle.
                bool navOk1 = p1.X > image.Width * 0.85 && p1.Y > image.Height * 0.85;
                bool navOk0 = Math.Abs(p0.X - image.Width / 2.0) < image.Width * 0.15 && Math.Abs(p0.Y - image.Height / 2.0) < image.Height * 0.15;
                // Counts as moved when the canvas fits the viewport width, because then there is
                // nothing to scroll.
                bool navMoved = canvas.Width <= canvasHost.ClientSize.Width || sx1 != sx0 || sy1 != sy0;
                if (!navOk1 || !navOk0) { fails++; lines.AppendLine("   [FAIL] 缩略图坐标映射不对"); }
                if (!navMoved) { fails++; lines.AppendLine("   [FAIL] 点缩略图没有移动画面"); }
                lines.AppendLine("6b) 光标：画布=Cross（" + (canvas.Cursor == Cursors.Cross) + "），缩略图=Hand（" + (thumb.Cursor == Cursors.Hand) + "）");
                // The canvas must show a cross cursor and the thumbnail must not.
                if (canvas.Cursor != Cursors.Cross || thumb.Cursor == Cursors.Cross)
                { fails++; lines.AppendLine("   [FAIL] 十字光标位置不对"); }

                // 滚轮缩放：画布要跟着变成新比例，而不是比例变了尺寸没变（画面放大显示器边框外）
                // 先把画面锚到左上角，再定一个世界坐标做锚点
                canvasHost.AutoScrollPosition = new Point(0, 0);
                // Scrolling to the top left makes the canvas and viewport coordinates of the
                // anchor match before zooming.
                Application.DoEvents();
                double zoomBefore = zoom;
                int cw0 = canvas.Width, ch0 = canvas.Height;
                // The world point under canvas (200, 150) before the zoom step.
                double wxA = 200.0 / zoomBefore, wyA = 150.0 / zoomBefore;
                int ssx0 = -canvasHost.AutoScrollPosition.X, ssy0 = -canvasHost.AutoScrollPosition.Y;
                // One wheel step in at (200, 150); the canvas should grow by 1.25 within 2 pixels.
                ZoomAtPoint(200, 150, 1.25);
                Application.DoEvents();
                double zoomAfter = zoom;
                int ssx1 = -canvasHost.AutoScrollPosition.X, ssy1 = -canvasHost.AutoScrollPosition.Y;
                // The anchor's new canvas position minus the new scroll gives its viewport offset,
                // which should still be 200 - ssx0 and 150 - ssy0.
                double worldX = wxA * zoomAfter - ssx1, worldY = wyA * zoomAfter - ssy1;
                bool sizeOk = Math.Abs(canvas.Width - (int)Math.Round(cw0 * 1.25)) <= 2
                    && Math.Abs(canvas.Height - (int)Math.Round(ch0 * 1.25)) <= 2;
                // 只在画面滚进里面才有得滚，滚到边就没得滚就不去判
                bool hasRoom = canvas.Width > canvasHost.ClientSize.Width || canvas.Height > canvasHost.ClientSize.Height;
                // The anchor is checked only when the canvas is larger than the viewport, because
                // otherwise the scroll cannot move to hold it.
                bool anchorOk = !hasRoom || (Math.Abs(worldX - (200 - ssx0)) <= 2 && Math.Abs(worldY - (150 - ssy0)) <= 2);
                lines.AppendLine("6c) 滚轮缩放：画布 " + cw0 + "x" + ch0 + " → " + canvas.Width + "x" + canvas.Height
                    + "，缩放 " + (int)(zoomBefore * 100) + "% → " + (int)(zoomAfter * 100) + "%，锚点偏差 "
                    + Math.Round(Math.Abs(worldX - (200 - ssx0))) + "/" + Math.Round(Math.Abs(worldY - (150 - ssy0))) + "（有滚动空间="
                    + hasRoom + "）");
                if (!sizeOk || !anchorOk) { fails++; lines.AppendLine("   [FAIL] 滚轮缩放不对"); }
                // 正常滚轮消息：投到画布句柄，也要能一路传到 DrawCanvas 刷新
                int cwBeforePost = canvas.Width;
                // Screen coordinates of canvas point (300, 200), where the posted wheel message
                // claims the pointer is.
                var canvasScreen = canvas.PointToScreen(new Point(300, 200));
                // One notch forward, delta 120 in the high word, so the canvas should grow by
                // 1.25.
                int wparam = 120 << 16;
                // Packs the screen point as the wheel message expects: Y in the high word, X in
                // the low word.
                int lparam = ((canvasScreen.Y & 0xffff) << 16) | (canvasScreen.X & 0xffff);
                // Posted rather than called, so the message is queued and must pass through
                // WheelFilter before anything else handles it.
                PostMessage(canvas.Handle, WheelFilter.WM_MOUSEWHEEL, (IntPtr)wparam, (IntPtr)lparam);
                // Waits at most 12 rounds of 40 ms, stopping as soon as the canvas width changes.
                for (int t2 = 0; t2 < 12 && canvas.Width == cwBeforePost; t2++) { Application.DoEvents(); System.Threading.Thread.Sleep(40); }
                bool realOk = Math.Abs(canvas.Width - (int)Math.Round(cwBeforePost * 1.25)) <= 2;
                lines.AppendLine("6d) 真实滚轮消息（投给画布句柄）：画布 " + cwBeforePost + " → " + canvas.Width
                    + "，缩放 " + (int)Math.Round(zoom * 100) + "%");
                if (!realOk) { fails++; lines.AppendLine("   [FAIL] 滚轮消息没触发缩放（被面板拿去滚画面了）"); }

                // 一帧绘制耗时
                paintingBlock = true; tbBrush.Value = 4;
                int zcw = canvas.Width, zch = canvas.Height;
                // Clearing the pending flag and the cache makes the first draw build a fresh zoom
                // cache, so the timed draws measure painting only.
                zoomPending = false; DropZoomCache();
                // This first full draw goes to a throwaway bitmap and only warms the cache.
                using (var scratch = new Bitmap(zcw, zch, PixelFormat.Format32bppPArgb))
                using (var g1 = Graphics.FromImage(scratch)) { DrawCanvas(g1, new Rectangle(0, 0, zcw, zch)); }
                using (var quiet = new Bitmap(zcw, zch, PixelFormat.Format32bppPArgb))
                using (var g2 = Graphics.FromImage(quiet))
                {
                    // Times one full-canvas draw, for the report only.
                    var st0 = DateTime.Now;
                    DrawCanvas(g2, new Rectangle(0, 0, zcw, zch));
                    double fullMs = (DateTime.Now - st0).TotalMilliseconds;
                    // 局部重绘（脏矩形）
                    double sumPaint = 0; int frames = 0;
                    // Forty brush-4 strokes at blocks (2, 4), (5, 6), (8, 8) and so on; positions
                    // past the grid clamp to its last block.
                    for (int f2 = 0; f2 < 40; f2++)
                    {
                        int px = (int)((f2 * 3 + 2) * BlockPxX + BlockPxX / 2);
                        int py = (int)((f2 * 2 + 4) * BlockPxY + BlockPxY / 2);
                        var t0 = DateTime.Now;
                        // Each stroke's time covers ApplyAt plus a redraw of just its dirty area,
                        // as during a real drag.
                        var dirty = ApplyAt(px, py);
                        if (dirty != Rectangle.Empty) DrawCanvas(g2, Rectangle.Intersect(dirty, new Rectangle(0, 0, zcw, zch)));
                        sumPaint += (DateTime.Now - t0).TotalMilliseconds;
                        frames++;
                    }
                    // An average above 16 ms per stroke, about one display frame, counts as a
                    // failure.
                    double avgPaint = sumPaint / frames;
                    lines.AppendLine("11) 画障碍每帧耗时：局部重绘平均 " + Math.Round(avgPaint, 2)
                        + " ms（全幅重绘一次 " + Math.Round(fullMs, 1) + " ms，画布 " + zcw + "x" + zch + "，笔宽 4）");
                    if (avgPaint > 16) { fails++; lines.AppendLine("   [FAIL] 每帧超过 16ms，会感觉卡"); }
                    // 局部重绘必须和全幅重绘画出来的图一个样
                    using (var fullB = new Bitmap(zcw, zch, PixelFormat.Format32bppPArgb))
                    using (var gFull = Graphics.FromImage(fullB))
                    {
                        DrawCanvas(gFull, new Rectangle(0, 0, zcw, zch));
                        // An area starting at block (6, 10), four blocks wide and high, with a
                        // 5-pixel margin, clipped to the canvas.
                        var dirty = new Rectangle((int)(6 * BlockPxX) - 5, (int)(10 * BlockPxY) - 5, (int)(4 * BlockPxX) + 12, (int)(4 * BlockPxY) + 12);
                        dirty = Rectangle.Intersect(dirty, new Rectangle(0, 0, zcw, zch));
                        using (var partialB = new Bitmap(fullB))
                        using (var gPart = Graphics.FromImage(partialB))
                        {
                            // Redraws only the dirty area on top of a copy of the full render; a
                            // correct partial redraw leaves every pixel the same.
                            gPart.SetClip(dirty); DrawCanvas(gPart, dirty); gPart.ResetClip();
                            int diff = 0;
                            // Compares every second pixel in both directions; the 99999 cap is
                            // checked only before each row.
                            for (int yy = dirty.Top; yy < dirty.Bottom && diff < 99999; yy += 2)
                                for (int xx = dirty.Left; xx < dirty.Right; xx += 2)
                                    if (fullB.GetPixel(xx, yy) != partialB.GetPixel(xx, yy)) diff++;
                            lines.AppendLine("   局部重绘一致性：脏区 " + dirty.Width + "x" + dirty.Height + " 采样比对外观不一致像素 " + diff + " 个");
                            if (diff > 0) { fails++; lines.AppendLine("   [FAIL] 局部重绘和全幅重绘不一致"); }
                        }
                    }
                }
                // Back to tile mode and brush 1 before the zoom timing.
                tbBrush.Value = 1; paintingBlock = false;

                // 滚轮缩放的真实消耗：逐次 ZoomAtPoint 计时
                double worstMs = 0, sumMs = 0; int zn = 6;
                // Six alternating wheel steps at (300, 200), in and out, so the zoom ends near
                // where it began; the slowest step above 60 ms fails.
                for (int i = 0; i < zn; i++)
                {
                    var t0 = DateTime.Now;
                    ZoomAtPoint(300, 200, (i % 2 == 0) ? 1.25 : 0.8);
                    Application.DoEvents();
                    double ms = (DateTime.Now - t0).TotalMilliseconds;
                    sumMs += ms; if (ms > worstMs) worstMs = ms;
                }
                lines.AppendLine("12) 滚轮滚动中每格耗时：6 次平均 " + Math.Round(sumMs / zn, 1) + " ms，最慢 " + Math.Round(worstMs, 1) + " ms");
                if (worstMs > 60) { fails++; lines.AppendLine("   [FAIL] 滚动中超过 60ms，滚轮会顿"); }

                // 三种缩放插值一次放大重建的成本（停手后只算这一下）
                int cwT = canvas.Width, chT = canvas.Height;
                // Times one full-canvas rescale with each interpolation mode; these numbers only
                // go into the report and cannot fail the run.
                var modes = new[] { System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic,
                    System.Drawing.Drawing2D.InterpolationMode.Bilinear,
                    System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor };
                var costs = new double[3];
                for (int mi = 0; mi < 3; mi++)
                {
                    var t0 = DateTime.Now;
                    using (var b = new Bitmap(Math.Max(1, cwT), Math.Max(1, chT), PixelFormat.Format32bppPArgb))
                    using (var gg = Graphics.FromImage(b))
                    {
                        gg.InterpolationMode = modes[mi];
                        gg.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                        gg.DrawImage(image, new Rectangle(0, 0, b.Width, b.Height));
                    }
                    costs[mi] = (DateTime.Now - t0).TotalMilliseconds;
                }
                lines.AppendLine("   停手后重建（" + cwT + "x" + chT + "）：Bicubic " + Math.Round(costs[0]) + " ms"
                    + " / Bilinear " + Math.Round(costs[1]) + " ms / Nearest " + Math.Round(costs[2]) + " ms"
                    + "（本版缩小用 Bilinear、放大用 Nearest）");
                // Times a real cache rebuild plus full draw, which is what happens once after
                // wheel zooming stops; over 260 ms fails.
                var tRebuild = DateTime.Now;
                zoomPending = false; DropZoomCache();
                using (var b = new Bitmap(Math.Max(1, cwT), Math.Max(1, chT), PixelFormat.Format32bppPArgb))
                using (var gg = Graphics.FromImage(b))
                    DrawCanvas(gg, new Rectangle(0, 0, cwT, chT));
                double rebuildMs = (DateTime.Now - tRebuild).TotalMilliseconds;
                lines.AppendLine("   实际重建 + 全幅绘制一次：" + Math.Round(rebuildMs, 1) + " ms（仅在停止滚轮 180ms 后发生一次）");
                if (rebuildMs > 260) { fails++; lines.AppendLine("   [FAIL] 重建太慢，松手会卡一下"); }

                // 切图导出
                string outImg = Path.Combine(outDir, "切图输出");
                // Any previous export folder is deleted first, so the file counts below see only
                // this run's output.
                if (Directory.Exists(outImg)) Directory.Delete(outImg, true);
                string exportDir;
                // Exports TEX only, with base 35000 and NMP ID 25601 whatever the text boxes hold,
                // and without a progress callback.
                int cnt = MapExport.Run(image, Cur.Tiles, cw, ch, 35000, outImg, true, false,
                    "Tiles", 25601, null, out exportDir);
                string texRoot = Path.Combine(outImg, "Tiles");
                // Counts .tex files under the Tiles folder, including subfolders.
                int writtenTex = Directory.GetFiles(texRoot, "*.tex", SearchOption.AllDirectories).Length;
                lines.AppendLine("7) 切图导出：" + cnt + " 张，实际 .tex " + writtenTex + " 个");
                // There must be one file per grid cell, and as many files on disk as Run reports.
                if (cnt != Cols * Rows || writtenTex != cnt) { fails++; lines.AppendLine("   [FAIL] 导出数量不对"); }
                // 35000 is a multiple of 100, so no tile file may carry that number.
                if (File.Exists(Path.Combine(Path.Combine(texRoot, "350"), "35000.tex")))
                { fails++; lines.AppendLine("   [FAIL] 出现 x00 结尾 ID"); }
                // Takes the first file of the first subfolder in ordinal order; its number should
                // be 35001.
                int firstId = -1; string firstFile = "";
                var subdirs = Directory.GetDirectories(texRoot); Array.Sort(subdirs, StringComparer.Ordinal);
                if (subdirs.Length > 0)
                {
                    var files = Directory.GetFiles(subdirs[0], "*.tex");
                    Array.Sort(files, StringComparer.Ordinal);
                    // The file name without extension must parse as an integer, or the exception
                    // ends the run.
                    if (files.Length > 0) { firstFile = files[0]; firstId = int.Parse(Path.GetFileNameWithoutExtension(files[0])); }
                }
                lines.AppendLine("   首个瓦片：" + Path.GetFileName(firstFile) + "（期望 35001）");
                if (firstId != 35001) { fails++; lines.AppendLine("   [FAIL] 起始 Tile ID 不对"); }
                int dw, dh;
                // Decodes that tile and compares it with TexCodec.Crop of the source image, for
                // both size and quality.
                using (Bitmap dec = TexCodec.Decode(File.ReadAllBytes(firstFile), out dw, out dh))
                using (Bitmap exp = TexCodec.Crop(image, cw, ch, cw, ch))
                {
                    // The tile must be 128x128 and reach a PSNR of at least 30 dB.
                    double q = SelfTest.Psnr(exp, dec);
                    lines.AppendLine("8) 回读 " + Path.GetFileName(firstFile) + "：" + dw + "x" + dh + "，PSNR " + q.ToString("F2") + " dB");
                    if (dw != cw || dh != ch || q < 30) { fails++; lines.AppendLine("   [FAIL] 尺寸或画质不达标"); }
                }
                // 小地图
                string mmapTexDir = Path.Combine(Path.Combine(outImg, "mmap"), "350");
                int mw = 0, mh = 0;
                // The minimap is decoded only to read its size; the bitmap is disposed at once.
                if (File.Exists(Path.Combine(mmapTexDir, "35000.tex")))
                    using (Bitmap mm = TexCodec.Decode(File.ReadAllBytes(Path.Combine(mmapTexDir, "35000.tex")), out mw, out mh)) { }
                // The expected minimap has its longer side at 500 pixels and each side at least 4;
                // a 1000x700 image gives 500x350.
                int expMW = Math.Max(4, (int)Math.Round(500.0 * image.Width / Math.Max(image.Width, image.Height)));
                int expMH = Math.Max(4, (int)Math.Round(500.0 * image.Height / Math.Max(image.Width, image.Height)));
                lines.AppendLine("9) 小地图：" + mw + "x" + mh + "（期望 " + expMW + "x" + expMH + "），png "
                    + (File.Exists(Path.Combine(mmapTexDir, "35000.png")) ? "有" : "缺"));
                // A PNG copy of the minimap must exist next to the .tex.
                if (mw != expMW || mh != expMH || !File.Exists(Path.Combine(mmapTexDir, "35000.png"))) { fails++; lines.AppendLine("   [FAIL] 小地图不对"); }

                // .nmp
                var ids2 = AllocIds(image, Cur.Tiles, 35000, Cols, Rows);
                // Builds with type index 0 from the current tiles and a base of 35000.
                byte[] nmp = MapExport.BuildNmp(image, ids2, Cols, Rows, 0);
                File.WriteAllBytes(Path.Combine(outDir, "自动化.nmp"), nmp);
                // The expected size is a 32-byte header plus 10 bytes per tile cell: an 8x6 grid
                // gives 32 + 480 = 512 bytes.
                int expLen = 32 + Cols * Rows * 10;
                lines.AppendLine("10) .nmp：" + nmp.Length + " 字节（期望 " + expLen + "）");
                if (nmp.Length != expLen) { fails++; lines.AppendLine("   [FAIL] .nmp 长度不对"); }
                // The header's 32-bit integers at offsets 8 and 12 must hold the mini grid size,
                // image width / 64 by height / 32.
                int hw = BitConverter.ToInt32(nmp, 8), hh = BitConverter.ToInt32(nmp, 12);
                lines.AppendLine("    头内小地图格 " + hw + "x" + hh + "（期望 " + (image.Width / 64) + "x" + (image.Height / 32) + "）");
                if (hw != image.Width / 64 || hh != image.Height / 32) { fails++; lines.AppendLine("   [FAIL] 头内格值不对"); }

                // PASS only when no check failed.
                lines.AppendLine(fails == 0 ? "结果：PASS" : "结果：FAIL " + fails + " 项");
            }
            catch (Exception ex)
            {
                // An exception ends the report with its message, stack trace and a FAIL result.
                lines.AppendLine("异常：" + ex.Message);
                lines.AppendLine(ex.StackTrace);
                lines.AppendLine("结果：FAIL");
                fails++;
            }
            // The report is returned in all cases; the editor keeps whatever state the steps left
            // behind.
            return lines.ToString();
        }

        /// <summary>
        /// Returns the current type's ID at tile (tx, ty) as text, or "无" when no tile is there.
        /// </summary>
        string TileId(int tx, int ty)
        {
            long k = Key(tx, ty);
            if (!Cur.Tiles.ContainsKey(k)) return "无";
            return Cur.Tiles[k].ToString(CultureInfo.InvariantCulture);
        }

        // 全局滚轮过滤：鼠标在画布上时，滚轮一律交给画布缩放，不让面板拿去滚动
        class WheelFilter : IMessageFilter
        {
            /// <summary>
            /// The Win32 mouse-wheel message number; WndProc compares against this same constant.
            /// </summary>
            internal const int WM_MOUSEWHEEL = 0x020A;
            /// <summary>
            /// The form whose canvas receives the zoom; the filter reads its private fields
            /// directly.
            /// </summary>
            readonly MapForm form;

            public WheelFilter(MapForm f) { form = f; }

            /// <summary>
            /// Returning true drops the message before it is dispatched, so the scrolling host
            /// panel never sees a wheel message it would use to scroll.
            /// </summary>
            public bool PreFilterMessage(ref Message m)
            {
                // Every other message passes straight through.
                if (m.Msg != WM_MOUSEWHEEL) return false;
                // Nothing is taken while the form is disposed or hidden, or while no image or
                // canvas exists.
                if (form == null || form.IsDisposed || !form.Visible) return false;
                if (form.canvas == null || form.canvasHost == null || form.image == null) return false;
                long lp = (long)m.LParam;
                // lParam holds screen coordinates as signed 16-bit values, X in the low word and Y
                // in the high word.
                int sx = unchecked((short)(lp & 0xffff));
                int sy = unchecked((short)((lp >> 16) & 0xffff));
                // The delta is the signed high word of wParam; only its sign matters to
                // OnCanvasWheel.
                int delta = unchecked((short)((long)m.WParam >> 16));
                // Converts the screen point to canvas coordinates, which SetZoomPoint uses as its
                // anchor.
                Point p = form.canvas.PointToClient(new Point(sx, sy));
                // The point must be on the canvas and in the host's visible area, since the zoomed
                // canvas runs on under the toolbar and the right panel.
                if (p.X < 0 || p.Y < 0 || p.X >= form.canvas.Width || p.Y >= form.canvas.Height) return false;
                // A point on the part of the canvas hidden under the panels is not taken, so the
                // wheel still works for those controls.
                if (!form.canvasHost.ClientRectangle.Contains(form.canvasHost.PointToClient(new Point(sx, sy)))) return false;
                // Zooms at the pointer as if the canvas had received the wheel event itself.
                form.OnCanvasWheel(form, new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, delta));
                return true;
            }
        }

        // 保存时选择 NMP / GMP 的小对话框
        class FormatDlg : Form
        {
            /// <summary>
            /// 0 means NMP and 1 means GMP; it stays 0 when the dialog is cancelled.
            /// </summary>
            public int Choice;
            RadioButton r1, r2;

            public FormatDlg()
            {
                Text = "保存格式选择";
                ClientSize = new Size(260, 132);
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                StartPosition = FormStartPosition.CenterParent;
                Font = new Font("Microsoft YaHei", 9);

                Controls.Add(new Label { Text = "请选择保存格式：", Location = new Point(16, 14), AutoSize = true });
                // NMP is checked by default, so OK without a change saves an .nmp.
                r1 = new RadioButton { Text = "NMP", Location = new Point(60, 46), Size = new Size(80, 22), Checked = true };
                Controls.Add(r1);
                r2 = new RadioButton { Text = "GMP", Location = new Point(148, 46), Size = new Size(80, 22) };
                Controls.Add(r2);

                var ok = new Button { Text = "确定", Location = new Point(84, 96), Size = new Size(84, 26), FlatStyle = FlatStyle.System };
                // Setting DialogResult closes the modal dialog and returns OK to ShowDialog.
                ok.Click += delegate
                {
                    Choice = r2.Checked ? 1 : 0;
                    DialogResult = DialogResult.OK;
                };
                Controls.Add(ok);
                // The Cancel button's DialogResult closes the dialog with Cancel without any
                // handler.
                Controls.Add(new Button { Text = "取消", Location = new Point(172, 96), Size = new Size(72, 26),
                    FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel });
            }
        }
    }
}
