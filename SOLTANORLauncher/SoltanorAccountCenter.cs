using System.Drawing;
using System.Windows.Forms;

namespace QuareVo
{
    /// <summary>
    /// Modal account dialog. After it closes, the caller reads SignOutRequested to decide whether
    /// to return to the login screen.
    /// </summary>
    internal sealed class SoltanorAccountCenter : Form
    {
        public bool SignOutRequested { get; private set; }
        public SoltanorAccountCenter(string currentUsername)
        {
            Text = "会玩城 · 个人中心";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(470, 336);
            BackColor = Color.FromArgb(14,21,44);
            ForeColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 10F);
            Controls.Add(new Label { Text="PLAYER CENTER  /  个人中心", Location=new Point(28,22), Size=new Size(410,25), ForeColor=Color.FromArgb(137,171,255) });
            // A null username shows as an empty name rather than throwing.
            Controls.Add(new Label { Text="当前账号：" + (currentUsername ?? ""), Location=new Point(28,65), Size=new Size(410,42), ForeColor=Color.White, Font=new Font("Microsoft YaHei UI",15F,FontStyle.Bold) });
            Controls.Add(new Label { Text="账号由会玩城服务器验证，登录凭据不会在这里展示。", Location=new Point(28,114), Size=new Size(415,35), ForeColor=Color.FromArgb(173,191,225), Font=new Font("Microsoft YaHei UI",9F) });
            var button = MakeButton("找回账号 / 重置密码", 28, 162, Color.FromArgb(43,58,105));
            button.Click += delegate { MessageBox.Show(this, "当前服务器接口尚未提供自助找回账号或重置密码功能。\n\n请联系会玩城管理人员核验账号归属后办理重置。\n不要向任何人提供现用密码或登录令牌。", "账号找回说明", MessageBoxButtons.OK, MessageBoxIcon.Information); };
            var signOut = MakeButton("退出当前账号", 28, 227, Color.FromArgb(93,83,208));
            signOut.Click += delegate
            {
                // Anything but Yes leaves the dialog open and the account untouched.
                if (MessageBox.Show(this, "确定退出当前账号并返回登录界面吗？", "退出登录", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                // Auto-login is turned off before the sign-out flag and result are set. Closing
                // the dialog any other way leaves SignOutRequested false.
                SoltanorRememberedLogin.DisableAutoLogin();
                SignOutRequested = true;
                DialogResult = DialogResult.OK;
                Close();
            };
        }

        /// <summary>
        /// Adds the button to the form itself. Width 414 at x=28 ends at 442, inside the 470-wide
        /// client area.
        /// </summary>
        private Button MakeButton(string label, int x, int y, Color fill)
        {
            var button = new Button { Text=label, Location=new Point(x,y), Size=new Size(414,48), BackColor=fill, ForeColor=Color.White, FlatStyle=FlatStyle.Flat, Cursor=Cursors.Hand };
            button.FlatAppearance.BorderSize=0;
            Controls.Add(button);
            return button;
        }
    }
}
