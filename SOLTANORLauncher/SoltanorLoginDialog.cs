/*
 * Collects a username and password and either logs in or registers a new account through the given
 * api. The network call runs on a BackgroundWorker so the form stays responsive. One form holds
 * both layouts; SetRegisterMode shows, hides and moves controls, and the same two buttons either
 * switch mode or submit, depending on registerMode. Authenticate and the diagnose handler share
 * authPending, so a diagnosis cannot start while a request is pending and a second request is
 * ignored. On success the session is exposed through Session, remembered-login settings are saved,
 * and the form closes with DialogResult.OK; failures are shown in the note label.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Windows.Forms;

namespace QuareVo
{
    internal sealed class SoltanorLoginDialog : Form
    {
        private const int FormLeft = 382;
        private const int FieldWidth = 430;
        private readonly SoltanorApi api;
        private TextBox username, password, passwordConfirm, email;
        private Label confirmLabel, emailLabel, note;
        private Button loginButton, registerButton, diagnoseButton;
        private CheckBox rememberCheck, autoCheck;
        /// <summary>
        /// When false, the auto-login box starts unchecked and the Shown handler never logs in,
        /// although the user can still tick the box.
        /// </summary>
        private readonly bool allowAutoLogin;
        private Label dialogHeaderTitle;
        private bool registerMode;
        /// <summary>
        /// Set only in Authenticate just before its worker starts and cleared when that worker
        /// completes.
        /// </summary>
        private bool authPending;
        private Label formSubtitle;
        private readonly Color darkBackground = Color.FromArgb(12,17,36);
        private readonly Color fieldBackground = Color.FromArgb(23,31,59);
        private readonly Color textMuted = Color.FromArgb(157,174,212);
        /// <summary>
        /// Stays null unless a request completes without error.
        /// </summary>
        public SoltanorSession Session { get; private set; }

        public SoltanorLoginDialog(SoltanorApi api, bool allowAutoLogin = true)
        {
            this.api = api;
            this.allowAutoLogin = allowAutoLogin;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(852, 618);
            BackColor = darkBackground;
            ForeColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9.5F);
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;

            var hero = new Panel { Location = new Point(0, 0), Size = new Size(344, 618) };
            // The drawing coordinates are fixed to the 344x618 panel. Slanted lines start every 44
            // pixels from x=-150 and run 260 pixels to the right across the full height, so
            // changing the panel size needs these numbers changed too.
            hero.Paint += delegate(object sender, PaintEventArgs e)
            {
                var bounds = hero.ClientRectangle;
                using (var background = new LinearGradientBrush(bounds, Color.FromArgb(17,35,88), Color.FromArgb(56,31,100), 55))
                    e.Graphics.FillRectangle(background, bounds);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var grid = new Pen(Color.FromArgb(27,146,183,255),1.0F))
                {
                    for (int x=-150; x<500; x+=44) e.Graphics.DrawLine(grid,x,0,x+260,618);
                    for (int y=300; y<670; y+=42) e.Graphics.DrawLine(grid,0,y,344,y);
                }
                using (var ring = new Pen(Color.FromArgb(85,110,185,255),2.0F))
                {
                    e.Graphics.DrawEllipse(ring,-90,110,490,490);
                    e.Graphics.DrawEllipse(ring,-32,178,363,363);
                }
                using (var glow = new SolidBrush(Color.FromArgb(45,121,95,249)))
                    e.Graphics.FillEllipse(glow,40,240,265,265);
            };
            Controls.Add(hero);

            hero.Controls.Add(new Label { Text="SOLTANOR  /  SOLRORA CITY", Location=new Point(33,37), Size=new Size(295,25), ForeColor=Color.FromArgb(164,204,255), BackColor=Color.Transparent, Font=new Font("Segoe UI",11F,FontStyle.Bold) });
            hero.Controls.Add(new Label { Text="会 玩 城", Location=new Point(30,195), Size=new Size(290,75), ForeColor=Color.White, BackColor=Color.Transparent, Font=new Font("Microsoft YaHei UI",31F,FontStyle.Bold) });
            hero.Controls.Add(new Label { Text="LIGHT ROLEPLAY  ·  自由城市", Location=new Point(34,279), Size=new Size(290,28), ForeColor=Color.FromArgb(176,206,255), BackColor=Color.Transparent, Font=new Font("Segoe UI",10F,FontStyle.Bold) });
            hero.Controls.Add(new Label { Text="不止是游戏，\n更是另一种人生。", Location=new Point(33,332), Size=new Size(290,92), ForeColor=Color.FromArgb(241,245,255), BackColor=Color.Transparent, Font=new Font("Microsoft YaHei UI",17F,FontStyle.Bold) });
            hero.Controls.Add(new Label { Text="轻松探索，自由生活。\n进入他人剧情时，请尊重每一段扮演。", Location=new Point(34,466), Size=new Size(282,52), ForeColor=Color.FromArgb(191,210,245), BackColor=Color.Transparent, Font=new Font("Microsoft YaHei UI",9F) });
            hero.Controls.Add(new Label { Text="SOLRORA CITY  /  PLAYER ACCESS  V3.2", Location=new Point(33,570), Size=new Size(300,22), ForeColor=Color.FromArgb(173,190,225), BackColor=Color.Transparent, Font=new Font("Segoe UI",8F,FontStyle.Bold) });

            Label header = new Label { Text="PLAYER PORTAL   /   账号通行证", Location=new Point(FormLeft,37), Size=new Size(FieldWidth,26), ForeColor=Color.FromArgb(128,163,255), Font=new Font("Microsoft YaHei UI",9F,FontStyle.Bold) };
            Controls.Add(header);
            dialogHeaderTitle = new Label { Text="欢迎来到会玩城", Location=new Point(FormLeft,82), Size=new Size(FieldWidth,51), ForeColor=Color.White, Font=new Font("Microsoft YaHei UI",23F,FontStyle.Bold) };
            Controls.Add(dialogHeaderTitle);
            formSubtitle = new Label { Text="登录你的城市通行证，开启新的故事。", Location=new Point(FormLeft,140), Size=new Size(FieldWidth,28), ForeColor=textMuted, Font=new Font("Microsoft YaHei UI",9.4F) };
            Controls.Add(formSubtitle);

            AddLabel("玩家账号  /  USERNAME", FormLeft,193, FieldWidth);
            username = AddText(FormLeft,222,false);
            AddLabel("登录密码  /  PASSWORD", FormLeft,278, FieldWidth);
            password = AddText(FormLeft,307,true);
            confirmLabel = AddLabel("确认密码  /  CONFIRM PASSWORD", FormLeft,365, FieldWidth);
            passwordConfirm = AddText(FormLeft,392,true);
            emailLabel = AddLabel("邮箱  /  EMAIL（选填）", FormLeft,448, FieldWidth);
            email = AddText(FormLeft,475,false);

            // In login mode these boxes at y=350 share space with the confirm-password row at
            // y=365 and y=392, which is why SetRegisterMode shows only one of the two sets at a
            // time.
            rememberCheck = new CheckBox { Text="记住账号密码（仅此电脑）", Location=new Point(FormLeft,350), Size=new Size(225,25), ForeColor=textMuted, BackColor=darkBackground, Checked=SoltanorRememberedLogin.HasPassword };
            Controls.Add(rememberCheck);
            // Starts ticked only when auto-login is stored and this dialog allows it.
            autoCheck = new CheckBox { Text="自动登录", Location=new Point(672,350), Size=new Size(135,25), ForeColor=textMuted, BackColor=darkBackground, Checked=SoltanorRememberedLogin.AutoLogin && allowAutoLogin };
            Controls.Add(autoCheck);
            // These two handlers keep auto-login implying remember: ticking auto ticks remember,
            // and unticking remember unticks auto. Neither handler loops, because each sets the
            // other box to a value that makes the other handler do nothing.
            autoCheck.CheckedChanged += delegate { if (autoCheck.Checked) rememberCheck.Checked = true; };
            rememberCheck.CheckedChanged += delegate { if (!rememberCheck.Checked) autoCheck.Checked = false; };
            username.Text = SoltanorRememberedLogin.Username ?? "";
            password.Text = SoltanorRememberedLogin.Password ?? "";

            loginButton = AddButton("登录并进入会玩城", FormLeft,380,208);
            registerButton = AddButton("注册新账号", 604,380,208);
            // Each button does double duty: it switches to its own mode if that mode is not
            // active, and submits if it is.
            loginButton.Click += delegate { if (registerMode) SetRegisterMode(false); else Authenticate(false); };
            registerButton.Click += delegate { if (!registerMode) SetRegisterMode(true); else Authenticate(true); };
            note = AddLabel("", FormLeft,439,FieldWidth);
            note.Height = 50;
            note.ForeColor=textMuted;
            note.AutoEllipsis=true;
            diagnoseButton = AddButton("网络连接异常？检测登录服务器", FormLeft,545,FieldWidth);
            diagnoseButton.Height = 36;
            diagnoseButton.BackColor = Color.FromArgb(31,40,74);
            diagnoseButton.ForeColor = Color.FromArgb(181,203,244);
            diagnoseButton.Click += delegate
            {
                // Diagnosis is refused while a login or register request is pending.
                if (authPending) return;
                diagnoseButton.Enabled = false;
                note.Text = "正在检测 DNS、TCP、TLS 和 HTTPS，请稍候……";
                var worker = new BackgroundWorker();
                worker.DoWork += delegate(object sender, DoWorkEventArgs args)
                {
                    args.Result = api.Diagnose();
                };
                worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args)
                {
                    // The form may be closed before the worker finishes, so its controls are left
                    // alone in that case.
                    if (IsDisposed || Disposing) return;
                    // Re-enabled only if no request started meanwhile, since Authenticate disables
                    // this button and its own completion re-enables it.
                    diagnoseButton.Enabled = !authPending;
                    note.Text = "检测完成。可复制检测结果发送给管理员。";
                    // On error only the exception type name is shown, not its message.
                    string result = args.Error == null ? Convert.ToString(args.Result) : "网络检测出错：" + args.Error.GetType().Name;
                    using (var dialog = new SoltanorDiagnosisDialog(result))
                        dialog.ShowDialog(this);
                };
                worker.RunWorkerAsync();
            };

            // Must run after every control exists, because it touches all of them. It also sets
            // the final login-mode positions, such as moving the note from 439 to 441.
            SetRegisterMode(false);

            // Runs from Shown rather than the constructor so the form is on screen while the
            // automatic request is pending. It needs a stored password and a non-blank username.
            Shown += delegate
            {
                if (allowAutoLogin && SoltanorRememberedLogin.AutoLogin && SoltanorRememberedLogin.HasPassword && !string.IsNullOrWhiteSpace(username.Text))
                    Authenticate(false);
            };
        }

        /// <summary>
        /// In register mode the buttons drop to y=521, just below the email box at 475 (height 34),
        /// and the note goes to 565. The diagnose button is hidden. AcceptButton follows the mode
        /// so Enter submits in the current mode, and the confirm box is cleared on every switch.
        /// </summary>
        private void SetRegisterMode(bool isRegister)
        {
            registerMode = isRegister;
            Text = isRegister ? "会玩城 · 注册玩家账号" : "会玩城 · 玩家登录";
            dialogHeaderTitle.Text = isRegister ? "创建城市通行证" : "欢迎来到会玩城";
            formSubtitle.Text = isRegister ? "注册账号，开启属于你的城市故事。" : "登录你的城市通行证，开启新的故事。";
            rememberCheck.Visible = !isRegister;
            autoCheck.Visible = !isRegister;
            confirmLabel.Visible = isRegister;
            passwordConfirm.Visible = isRegister;
            emailLabel.Visible = isRegister;
            email.Visible = isRegister;
            loginButton.Text = isRegister ? "返回登录" : "登录并进入会玩城";
            registerButton.Text = isRegister ? "确认注册" : "注册新账号";
            int top = isRegister ? 521 : 380;
            loginButton.Top = top;
            registerButton.Top = top;
            note.Top = isRegister ? 565 : 441;
            diagnoseButton.Top = isRegister ? 58 : 545;
            diagnoseButton.Visible = !isRegister;
            Color primaryFill = Color.FromArgb(94,89,221);
            Color secondaryFill = Color.FromArgb(36,48,83);
            loginButton.BackColor = isRegister ? secondaryFill : primaryFill;
            registerButton.BackColor = isRegister ? primaryFill : secondaryFill;
            loginButton.ForeColor = Color.White;
            registerButton.ForeColor = Color.White;
            note.Text = isRegister ? "密码至少 10 位，两次密码必须一致。" : "登录验证通过后，才能进入线路选择及游戏主界面。";
            note.ForeColor = textMuted;
            AcceptButton = isRegister ? registerButton : loginButton;
            passwordConfirm.Clear();
            username.Focus();
        }

        private Label AddLabel(string value,int x,int y,int width) { var l=new Label{Text=value,Location=new Point(x,y),Size=new Size(width,23),ForeColor=textMuted,BackColor=Color.Transparent,Font=new Font("Microsoft YaHei UI",9F)}; Controls.Add(l); return l; }
        private TextBox AddText(int x,int y,bool secret) { var t=new TextBox{Location=new Point(x,y),Width=FieldWidth,Height=34,UseSystemPasswordChar=secret,BorderStyle=BorderStyle.FixedSingle,BackColor=fieldBackground,ForeColor=Color.White,Font=new Font("Microsoft YaHei UI",12F)}; Controls.Add(t); return t; }
        private Button AddButton(string value,int x,int y,int width) { var b=new Button{Text=value,Location=new Point(x,y),Size=new Size(width,43),BackColor=Color.FromArgb(94,89,221),ForeColor=Color.White,Font=new Font("Microsoft YaHei UI",9F,FontStyle.Bold),Cursor=Cursors.Hand,FlatStyle=FlatStyle.Flat}; b.FlatAppearance.BorderSize=0;b.FlatAppearance.MouseOverBackColor=Color.FromArgb(103,121,237);Controls.Add(b);return b; }
        /// <summary>
        /// The dark red set here is reset to the muted colour by SetRegisterMode and by the next
        /// Authenticate call.
        /// </summary>
        private void ShowError(string error,Control focusTarget) { note.Text=error;note.ForeColor=Color.DarkRed;if(focusTarget!=null)focusTarget.Focus(); }

        /// <summary>
        /// Checks input locally only for registration. A 9-character password is rejected; a
        /// 10-character one with an empty confirmation is rejected; otherwise the two must match by
        /// ordinal, case-sensitive comparison. Login sends whatever was typed, including an empty
        /// username, straight to the api.
        /// </summary>
        private void Authenticate(bool register)
        {
            if (register)
            {
                if (password.Text.Length < 10) { ShowError("注册密码至少需要 10 位。", password); return; }
                if (passwordConfirm.Text.Length == 0) { ShowError("请再次输入密码以确认。", passwordConfirm); return; }
                if (!string.Equals(password.Text, passwordConfirm.Text, StringComparison.Ordinal)) { ShowError("两次输入的密码不一致，请重新确认。", passwordConfirm); passwordConfirm.SelectAll(); return; }
            }
            // Validation runs before this guard, so error messages still show while a request is
            // pending, but no second request starts.
            if (authPending) return;
            authPending = true;
            loginButton.Enabled = false;
            registerButton.Enabled = false;
            diagnoseButton.Enabled = false;
            note.ForeColor = Color.FromArgb(92,99,119);
            note.Text = register ? "正在提交注册请求，请不要重复点击……" : "正在连接登录服务器，失败会显示原因……";
            Cursor = Cursors.WaitCursor;
            // Values are read on the UI thread before the worker starts, because the worker must
            // not touch controls. Username and email are trimmed; the password is sent exactly as
            // typed.
            string accountName = username.Text.Trim();
            string passwordValue = password.Text;
            string emailValue = email.Text.Trim();
            var worker = new BackgroundWorker();
            worker.DoWork += delegate(object sender, DoWorkEventArgs args)
            {
                args.Result = api.Authenticate(accountName, passwordValue, emailValue, register);
            };
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args)
            {
                // Cleared before the disposal check, so the flag never stays set after the worker
                // ends.
                authPending = false;
                if (IsDisposed || Disposing) return;
                loginButton.Enabled = true;
                registerButton.Enabled = true;
                diagnoseButton.Enabled = true;
                Cursor = Cursors.Default;
                if (args.Error != null)
                {
                    // A failed login while auto-login is stored turns it off, so the next Shown
                    // event will not retry the same failing credentials.
                    if (!register && SoltanorRememberedLogin.AutoLogin)
                    {
                        SoltanorRememberedLogin.DisableAutoLogin();
                        autoCheck.Checked = false;
                    }
                    ShowError(args.Error.Message, null);
                    return;
                }
                // The cast assumes a successful api.Authenticate call returns a SoltanorSession.
                Session = (SoltanorSession)args.Result;
                // The username returned in the session is saved, not the typed text. After a
                // registration both flags are forced to false, whatever the hidden boxes hold.
                SoltanorRememberedLogin.Save(Session.Username, passwordValue, !register && rememberCheck.Checked, !register && autoCheck.Checked);
                password.Clear();
                passwordConfirm.Clear();
                // DialogResult is set before Close so the caller of ShowDialog sees OK and can
                // read Session.
                DialogResult = DialogResult.OK;
                Close();
            };
            worker.RunWorkerAsync();
        }
    }
}
