/*
 * Builds a fixed-size login dialog that collects a forum account and password, passes them to
 * KmAuth.Login and shows each outcome in one status label. The constructor places every control at
 * absolute coordinates. Field wraps each text box in a white panel that draws its own border, and
 * Label makes the captions. OnLogin checks the input and loads KmAuth state when the machine code
 * is still empty. It disables the OK button during the blocking call and closes with
 * DialogResult.OK when the returned error string is empty.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CsMapEditor
{
    /// <summary>
    /// 启动登录窗口，仅论坛 VIP 用户组可登录。
    /// </summary>
    public class LoginForm : Form
    {
        /// <summary>
        /// Created in the constructor and read again by OnLogin, so they are kept as fields rather
        /// than locals.
        /// </summary>
        private TextBox txtUser, txtPass;
        private Label lblState;
        private Button btnOk, btnCancel;

        public LoginForm()
        {
            Text = "酷客地图软件 · 论坛 VIP 授权";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(200, 262);
            BackColor = Color.FromArgb(245, 246, 248);
            Font = new Font("Microsoft YaHei", 9F);

            Controls.Add(new Label { Text = "仅论坛 VIP 用户组可用\n一台电脑只需登录一次", ForeColor = Color.FromArgb(90, 95, 105), Location = new Point(16, 12), Size = new Size(172, 36) });
            var lblU = Label("论坛账号", 16, 56);
            lblU.Size = new Size(172, 18);
            Controls.Add(lblU);
            txtUser = new TextBox();
            Controls.Add(Field(txtUser, 16, 78, 168));
            var lblP = Label("论坛密码", 16, 112);
            lblP.Size = new Size(172, 18);
            Controls.Add(lblP);
            txtPass = new TextBox();
            txtPass.UseSystemPasswordChar = true;
            Controls.Add(Field(txtPass, 16, 134, 168));

            // One label serves validation, progress, success and error text, and OnLogin switches
            // its colour for each state. The 168x56 size leaves room for wrapped multi-line
            // messages.
            lblState = new Label();
            lblState.Text = "";
            lblState.ForeColor = Color.FromArgb(180, 60, 60);
            lblState.Location = new Point(16, 162);
            lblState.Size = new Size(168, 56);
            Controls.Add(lblState);

            btnOk = new Button();
            btnOk.Text = "登录";
            btnOk.Location = new Point(16, 224);
            btnOk.Size = new Size(80, 30);
            btnOk.FlatStyle = FlatStyle.Flat;
            btnOk.FlatAppearance.BorderSize = 1;
            btnOk.FlatAppearance.BorderColor = Color.FromArgb(30, 92, 190);
            btnOk.BackColor = Color.FromArgb(42, 108, 214);
            btnOk.ForeColor = Color.White;
            btnOk.Click += OnLogin;
            Controls.Add(btnOk);

            btnCancel = new Button();
            btnCancel.Text = "关闭";
            btnCancel.Location = new Point(104, 224);
            btnCancel.Size = new Size(80, 30);
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.FlatAppearance.BorderSize = 1;
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(136, 148, 166);
            btnCancel.BackColor = Color.White;
            btnCancel.ForeColor = Color.FromArgb(38, 42, 50);
            // Setting DialogResult lets this button close the dialog with Cancel without a click
            // handler.
            btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(btnCancel);

            // Enter runs OnLogin through btnOk, and Esc triggers the close button.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// The box loses its own border and the panel paints a 1px rectangle instead, drawn to
        /// Width-1/Height-1 so it stays inside the panel. The box is w-4 wide with a 2px left inset
        /// and is centred vertically: a 20px-high box gets y = (26-20)/2 = 3.
        /// </summary>
        private Panel Field(TextBox box, int x, int y, int w)
        {
            var frame = new Panel();
            frame.Location = new Point(x, y);
            frame.Size = new Size(w, 26);
            frame.BackColor = Color.White;
            box.BorderStyle = BorderStyle.None;
            box.BackColor = Color.White;
            frame.Controls.Add(box);
            box.Width = w - 4;
            box.Location = new Point(2, (26 - box.Height) / 2);
            frame.Paint += (sender, e) =>
            {
                using (Pen pen = new Pen(Color.FromArgb(136, 148, 166), 1f))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, frame.Width - 1, frame.Height - 1);
                }
            };
            return frame;
        }

        /// <summary>
        /// Shadows the Label type name inside this class, so bare Label(...) calls here resolve to
        /// this helper. Captions are nudged 3px down and start at 78x20, and callers widen them
        /// afterwards.
        /// </summary>
        private Label Label(string text, int x, int y)
        {
            return new Label { Text = text, Location = new Point(x, y + 3), Size = new Size(78, 20) };
        }

        private void OnLogin(object sender, EventArgs e)
        {
            // Only the account is trimmed, so leading or trailing spaces in the password are kept.
            string u = txtUser.Text.Trim();
            string p = txtPass.Text;
            if (u == "" || p == "") { lblState.Text = "请填写论坛账号和密码"; return; }

            // Reloads only while the machine code is still empty, so repeated clicks after a
            // successful load skip it.
            if (KmAuth.Machine == "") KmAuth.Load();
            // Both values must be non-empty. An empty server also ends here under the machine-code
            // message.
            if (KmAuth.Server == "" || KmAuth.Machine == "")
            {
                lblState.Text = "无法读取本机机器码，请联系管理员。";
                return;
            }
            // The button stays disabled while the synchronous Login runs, which blocks a second
            // submit. DoEvents repaints the progress text before the UI thread blocks.
            btnOk.Enabled = false;
            lblState.ForeColor = Color.FromArgb(60, 110, 180);
            lblState.Text = "正在连接论坛校验…";
            Application.DoEvents();
            string err = KmAuth.Login(u, p);
            btnOk.Enabled = true;
            // An empty string from Login means success, and any other text is shown as the error.
            if (err == "")
            {
                lblState.ForeColor = Color.FromArgb(20, 140, 80);
                lblState.Text = "登录成功：" + KmAuth.UserName + "，有效期至 " + KmAuth.When(KmAuth.Exp);
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                lblState.ForeColor = Color.FromArgb(180, 60, 60);
                lblState.Text = err;
            }
        }
    }
}
