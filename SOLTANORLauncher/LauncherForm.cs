using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace QuareVo
{
    internal sealed class LauncherForm : Form
    {
        private readonly LauncherConfig config;
        private readonly SoltanorApi api;
        private SoltanorSession session;
        private readonly Image[] adImages;
        private readonly Timer carouselTimer = new Timer();
        private readonly Rectangle carouselBounds = new Rectangle(36, 108, 600, 292);
        private readonly Color accent;
        private int adIndex;
        private Label status;

        public LauncherForm() : this(null)
        {
        }

        public LauncherForm(SoltanorSession signedIn)
        {
            config = Store.LoadConfig();
            session = signedIn;
            if (session != null)
            {
                api = new SoltanorApi(config.ApiBaseUrl);
            }
            accent = ParseColor(config.AccentColor, ParseColor(new LauncherConfig().AccentColor, Color.MediumPurple));
            adImages = new Image[config.Ads.Length];
            for (int i = 0; i < config.Ads.Length; i++)
            {
                adImages[i] = LoadImage(config.Ads[i].Image);
            }

            Text = config.ServerName;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(980, 640);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(12, 17, 36);
            ForeColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9.5F);
            DoubleBuffered = true;
            BuildInterface();

            carouselTimer.Interval = config.CarouselIntervalSeconds * 1000;
            carouselTimer.Tick += delegate
            {
                if (config.Ads.Length == 0) return;
                adIndex = (adIndex + 1) % config.Ads.Length;
                Invalidate(carouselBounds);
            };
            carouselTimer.Start();
            FormClosed += delegate
            {
                carouselTimer.Dispose();
                foreach (Image image in adImages) if (image != null) image.Dispose();
            };
        }

        private void BuildInterface()
        {
            Button start = NewButton("开始游戏  →", 664, 356, 280, 56, accent, 14F);
            start.Click += delegate { StartGame(); };
            NewButton("服务器规则", 664, 424, 136, 42, Color.FromArgb(36, 48, 83), 10F).Click += delegate
            {
                using (SoltanorRulesForm rules = new SoltanorRulesForm()) rules.ShowDialog(this);
            };
            Button account = NewButton("个人中心", 808, 424, 136, 42, Color.FromArgb(36, 48, 83), 10F);
            account.Click += delegate { OpenAccountCenter(); };
            NewButton("官方网站", 664, 476, 136, 42, Color.FromArgb(36, 48, 83), 10F).Click += delegate { OpenLink(config.WebsiteUrl); };
            NewButton("KOOK 社区", 808, 476, 136, 42, Color.FromArgb(36, 48, 83), 10F).Click += delegate { OpenLink(config.KookUrl); };
            start.Enabled = account.Enabled = session != null;

            status = new Label { Location = new Point(36, 588), Size = new Size(908, 28), ForeColor = Color.FromArgb(157, 174, 212), BackColor = Color.Transparent, AutoEllipsis = true };
            status.Text = session == null ? "预览模式：登录后即可选择线路进入游戏。" : "已登录，点击“开始游戏”选择线路。";
            Controls.Add(status);
        }

        private GlowButton NewButton(string value, int x, int y, int width, int height, Color fill, float size)
        {
            GlowButton button = new GlowButton
            {
                Text = value,
                Location = new Point(x, y),
                Size = new Size(width, height),
                NormalColor = fill,
                HoverColor = ControlPaint.Light(fill, 0.25F),
                PressedColor = ControlPaint.Dark(fill, 0.1F),
                BorderColor = ControlPaint.Light(fill, 0.5F),
                GradientColor = fill == accent ? Color.FromArgb(94, 116, 178) : Color.Empty,
                CornerRadius = 12,
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", size, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            Controls.Add(button);
            return button;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using (LinearGradientBrush background = new LinearGradientBrush(ClientRectangle, Color.FromArgb(12, 17, 36), Color.FromArgb(30, 24, 64), 35F))
                e.Graphics.FillRectangle(background, ClientRectangle);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush header = new SolidBrush(Color.FromArgb(19, 30, 59)))
                g.FillRectangle(header, 0, 0, ClientSize.Width, 84);
            using (SolidBrush line = new SolidBrush(accent))
                g.FillRectangle(line, 0, 81, ClientSize.Width, 3);
            DrawText(g, "SOLTANOR  /  SOLRORA CITY", 9F, FontStyle.Bold, Color.FromArgb(128, 163, 255), new Rectangle(36, 12, 500, 22));
            DrawText(g, config.ServerName, 20F, FontStyle.Bold, Color.White, new Rectangle(36, 32, 600, 42));
            DrawText(g, session == null ? "未登录" : "已登录：" + session.Username, 10F, FontStyle.Regular, Color.FromArgb(202, 212, 247), new Rectangle(664, 40, 280, 26));

            DrawCarousel(g);

            Rectangle notice = new Rectangle(36, 420, 600, 150);
            FillPanel(g, notice);
            DrawText(g, "城市公告", 11F, FontStyle.Bold, Color.FromArgb(104, 217, 255), new Rectangle(notice.X + 18, notice.Y + 12, 300, 24));
            DrawText(g, config.Announcement, 10F, FontStyle.Regular, Color.FromArgb(223, 233, 250), new Rectangle(notice.X + 18, notice.Y + 42, notice.Width - 36, notice.Height - 52));

            Rectangle rules = new Rectangle(664, 108, 280, 228);
            FillPanel(g, rules);
            DrawText(g, "服务器须知", 11F, FontStyle.Bold, Color.FromArgb(104, 217, 255), new Rectangle(rules.X + 16, rules.Y + 12, 240, 24));
            int top = rules.Y + 44;
            foreach (string rule in config.Rules)
            {
                if (top > rules.Bottom - 30) break;
                DrawText(g, "·  " + rule, 9.5F, FontStyle.Regular, Color.FromArgb(223, 233, 250), new Rectangle(rules.X + 16, top, rules.Width - 32, 46));
                top += 50;
            }
        }

        private void DrawCarousel(Graphics g)
        {
            using (LinearGradientBrush backdrop = new LinearGradientBrush(carouselBounds, Color.FromArgb(17, 35, 88), Color.FromArgb(56, 31, 100), 55F))
                g.FillRectangle(backdrop, carouselBounds);
            g.SetClip(carouselBounds);
            using (Pen ring = new Pen(Color.FromArgb(85, 110, 185, 255), 2F))
            {
                g.DrawEllipse(ring, carouselBounds.Right - 260, carouselBounds.Top - 60, 360, 360);
                g.DrawEllipse(ring, carouselBounds.Right - 200, carouselBounds.Top, 240, 240);
            }
            g.ResetClip();
            if (config.Ads.Length == 0) return;
            AdItem ad = config.Ads[adIndex];
            if (adImages[adIndex] != null) g.DrawImage(adImages[adIndex], carouselBounds);
            Rectangle caption = new Rectangle(carouselBounds.X, carouselBounds.Bottom - 96, carouselBounds.Width, 96);
            using (SolidBrush shade = new SolidBrush(Color.FromArgb(150, 8, 12, 28)))
                g.FillRectangle(shade, caption);
            DrawText(g, ad.Title, 17F, FontStyle.Bold, Color.White, new Rectangle(caption.X + 22, caption.Y + 14, caption.Width - 44, 34));
            DrawText(g, ad.Subtitle, 10F, FontStyle.Regular, Color.FromArgb(191, 210, 245), new Rectangle(caption.X + 22, caption.Y + 52, caption.Width - 150, 26));
            for (int i = 0; i < config.Ads.Length; i++)
            {
                using (SolidBrush dot = new SolidBrush(i == adIndex ? accent : Color.FromArgb(120, 255, 255, 255)))
                    g.FillEllipse(dot, caption.Right - 24 - (config.Ads.Length - i) * 18, caption.Y + 60, 10, 10);
            }
        }

        private static void FillPanel(Graphics g, Rectangle bounds)
        {
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(19, 30, 59)))
                g.FillRectangle(fill, bounds);
            using (Pen border = new Pen(Color.FromArgb(56, 85, 130)))
                g.DrawRectangle(border, bounds);
        }

        private static void DrawText(Graphics g, string value, float size, FontStyle style, Color color, Rectangle bounds)
        {
            using (Font font = new Font("Microsoft YaHei UI", size, style))
                TextRenderer.DrawText(g, value ?? "", font, bounds, color, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (carouselBounds.Contains(e.Location) && config.Ads.Length > 0) OpenLink(config.Ads[adIndex].LinkUrl);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Cursor = carouselBounds.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
        }

        private void StartGame()
        {
            SoltanorLine line;
            using (SoltanorLineDialog dialog = new SoltanorLineDialog(api, session))
            {
                DialogResult result = dialog.ShowDialog(this);
                if (dialog.SignOutRequested)
                {
                    SignOut();
                    return;
                }
                if (result != DialogResult.OK || dialog.SelectedLine == null) return;
                line = dialog.SelectedLine;
            }
            JoinGame(line);
        }

        internal void JoinGame(SoltanorLine line)
        {
            try
            {
                SetStatus("正在申请入城授权：" + line.Name + " ...");
                SoltanorGameTicket ticket = api.PrepareGame(session, line);
                FiveM.LaunchJoinFromDesktopShell(FiveM.BuildJoinUrl(line.Endpoint));
                SetStatus((ticket.AlreadyBound ? "账号已绑定入城授权" : "已签发入城授权") + "，已交给桌面外壳启动 FiveM：" + line.Endpoint);
            }
            catch (Exception ex)
            {
                SetStatus("进入游戏失败：" + ex.Message);
            }
        }

        private void OpenAccountCenter()
        {
            using (SoltanorAccountCenter center = new SoltanorAccountCenter(session.Username))
            {
                center.ShowDialog(this);
                if (!center.SignOutRequested) return;
            }
            try { api.Request("/api/auth/logout", "POST", new { }, session.Token); } catch { }
            SignOut();
        }

        internal void SignOut()
        {
            SoltanorRememberedLogin.DisableAutoLogin();
            Hide();
            using (SoltanorLoginDialog login = new SoltanorLoginDialog(api, false))
            {
                if (login.ShowDialog() != DialogResult.OK || login.Session == null)
                {
                    Close();
                    return;
                }
                session = login.Session;
            }
            SetStatus("已切换账号：" + session.Username);
            Invalidate();
            Show();
        }

        private void SetStatus(string message)
        {
            status.Text = message;
            status.Refresh();
        }

        private void OpenLink(string url)
        {
            try
            {
                OnlineUpdate.OpenDownloadUrl(url);
            }
            catch (Exception ex)
            {
                SetStatus("无法打开链接：" + ex.Message);
            }
        }

        private static Image LoadImage(string relativePath)
        {
            try
            {
                string path = Path.Combine(Store.AppDirectory, relativePath ?? "");
                if (!File.Exists(path)) return null;
                using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(path))) using (Image image = Image.FromStream(stream)) return new Bitmap(image);
            }
            catch
            {
                return null;
            }
        }

        private static Color ParseColor(string value, Color fallback)
        {
            try
            {
                return string.IsNullOrWhiteSpace(value) ? fallback : ColorTranslator.FromHtml(value.Trim());
            }
            catch
            {
                return fallback;
            }
        }
    }
}
