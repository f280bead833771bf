/*
 * A modal WinForms dialog lets a signed-in user pick a server line fetched from the API, test it,
 * and then either accept it at once or set up an EasyTier mesh before closing with OK. Every
 * network step after loading runs on a thread-pool thread and hands its result back to the UI
 * through BeginInvoke, skipped when the form is disposed or has no handle. The caller reads
 * SelectedLine after an OK result, or SignOutRequested after a No result. A small exception type
 * lets the connect path recognise an existing EasyTier instance and offer one restart retry.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net.Sockets;
using System.Windows.Forms;

namespace QuareVo
{
    internal sealed class SoltanorLineDialog : Form
    {
        private readonly SoltanorApi api;
        private readonly SoltanorSession session;
        private readonly ListBox list;
        private readonly Label state;
        /// <summary>
        /// These five buttons are disabled together while a connect runs and re-enabled together
        /// only when it fails.
        /// </summary>
        private Button refreshButton, pingButton, peerButton, joinButton, signOutButton;

        /// <summary>
        /// Set just before closing with DialogResult.OK, so it stays null after a cancel, a
        /// sign-out or a failed connect.
        /// </summary>
        public SoltanorLine SelectedLine { get; private set; }
        /// <summary>
        /// Paired with DialogResult.No so the caller can tell a sign-out apart from an ordinary
        /// close.
        /// </summary>
        public bool SignOutRequested { get; private set; }

        public SoltanorLineDialog(SoltanorApi api, SoltanorSession session)
        {
            this.api = api; this.session = session;
            Text = "星辰镇 · 选择连接线路";
            ClientSize = new Size(590, 490);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(245, 248, 253);
            Font = new Font("Microsoft YaHei UI", 9f);

            var header = new Panel { Location = new Point(0,0), Size = new Size(590,78), BackColor = Color.FromArgb(35,48,95) };
            var title = new Label { Text = "选择你的城市线路", Location = new Point(20,10), Size = new Size(540,30), ForeColor = Color.White, BackColor = Color.Transparent, Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold) };
            var sub = new Label { Text = "已登录：" + session.Username + "   ·   选择线路后自动组网", Location = new Point(20,46), Size = new Size(540,22), ForeColor = Color.FromArgb(202,212,247), BackColor = Color.Transparent, Font = new Font("Microsoft YaHei UI", 9f) };
            header.Controls.Add(title); header.Controls.Add(sub); Controls.Add(header);

            list = new ListBox { Location = new Point(18,94), Size = new Size(540,196), IntegralHeight = false, Font = new Font("Microsoft YaHei UI", 10f), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, ForeColor = Color.FromArgb(35,45,69) };
            Controls.Add(list);
            state = new Label { Text = "先选择线路，可测速确认连接状态。", Location = new Point(18,304), Size = new Size(540,42), ForeColor = Color.FromArgb(92,106,130) };
            Controls.Add(state);
            refreshButton = NewButton("刷新线路", 18, 355, 90);
            pingButton = NewButton("测游戏端口", 114, 355, 128);
            peerButton = NewButton("测组网节点", 248, 355, 126);
            joinButton = NewButton("选择并进入  →", 380, 355, 178);
            signOutButton = NewButton("退出当前账号", 18, 413, 540);
            refreshButton.Click += delegate { LoadLines(); };
            pingButton.Click += delegate { ProbeLine(); };
            peerButton.Click += delegate { ProbeBootstrapPeers(); };
            joinButton.Click += delegate { ConfirmLine(); };
            signOutButton.Click += delegate { SignOut(); };
            // Runs on the UI thread inside the constructor, so the dialog waits for the login
            // check and line fetch before it is shown; failures only appear in the status label.
            LoadLines();
        }

        private Button NewButton(string label, int x, int y, int width)
        {
            // The accent colours are chosen by the label prefix, so changing the join button's
            // text would give it the plain style.
            bool primary = label.StartsWith("选择并进入", StringComparison.Ordinal);
            var b = new Button { Text=label, Location=new Point(x,y), Size=new Size(width,38), BackColor=primary?Color.FromArgb(95,88,196):Color.FromArgb(232,236,249), ForeColor=primary?Color.White:Color.FromArgb(64,79,118), Font=new Font("Microsoft YaHei UI",9.0f,FontStyle.Bold), Cursor=Cursors.Hand, FlatStyle=FlatStyle.Flat };
            b.FlatAppearance.BorderSize=0; Controls.Add(b); return b;
        }

        /// <summary>
        /// Checks the login before fetching; if either call throws, the list keeps its old items
        /// and only the status label changes.
        /// </summary>
        private void LoadLines()
        {
            try {
                api.CheckLogin(session);
                var lines = api.GetLines(session);
                list.Items.Clear();
                // The items are SoltanorLine objects, shown through their ToString, and every
                // handler casts SelectedItem back to that type.
                foreach (var line in lines) list.Items.Add(line);
                if (list.Items.Count > 0) list.SelectedIndex = 0;
                state.Text = list.Items.Count == 0 ? "管理员尚未上架线路。请在后台配置后刷新。" : "请选择线路；EasyTier 线路支持 6 个入口；10.144.144.1:30120 的旧 direct 线路也可自动组网（可信内测）。";
            } catch (Exception ex) { state.Text = "获取线路失败：" + ex.Message; }
        }

        private void SignOut()
        {
            // Logout errors are swallowed so signing out still closes the dialog when the server
            // cannot be reached.
            try { api.Request("/api/auth/logout", "POST", new { }, session.Token); } catch { }
            SignOutRequested = true; DialogResult = DialogResult.No; Close();
        }

        private void ConfirmLine()
        {
            ConfirmLine(false);
        }

        /// <summary>
        /// restartOwned is true only for the retry started from the recovery prompt, which first
        /// restarts the launcher-owned EasyTier instance before connecting again.
        /// </summary>
        private void ConfirmLine(bool restartOwned)
        {
            SoltanorLine line = list.SelectedItem as SoltanorLine;
            if (line == null) { state.Text = "请选择线路。"; return; }
            try { api.CheckLogin(session); }
            catch (Exception ex) { state.Text = "登录已失效：" + ex.Message; return; }
            bool legacyDirect = string.Equals(line.Endpoint, "10.144.144.1:30120", StringComparison.OrdinalIgnoreCase);
            if (string.Equals(line.Mode, "direct", StringComparison.OrdinalIgnoreCase) && !legacyDirect) {
                SelectedLine = line;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // Allows only "easytier" lines, or "direct" lines on the legacy endpoint, to continue;
            // every other mode stops here.
            if (!string.Equals(line.Mode, "easytier", StringComparison.OrdinalIgnoreCase) &&
                (!string.Equals(line.Mode, "direct", StringComparison.OrdinalIgnoreCase) || !legacyDirect))
            { state.Text = "未知线路类型，已拒绝连接。"; return; }
            // Disabling every button stops a second connect, refresh or sign-out from overlapping
            // the background work.
            refreshButton.Enabled = pingButton.Enabled = peerButton.Enabled = joinButton.Enabled = signOutButton.Enabled = false;
            state.Text = "正在获取服务器组网授权并建立 EasyTier，Windows 可能请求管理员权限...";
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                string error = null;
                bool canOfferReconnect = false;
                try {
                    // The server's bootstrap reply is passed straight to the EasyTier connect call
                    // as its authorisation.
                    var bootstrap = api.Request("/api/network/bootstrap", "POST", new { lineId = line.Id }, session.Token);
                    if (restartOwned)
                        SoltanorEasyTier.RestartLauncherOwnedInstance(delegate(string message) {
                            // Progress callbacks can run off the UI thread, so each message is
                            // marshalled, and dropped once the form is gone.
                            if (IsDisposed || !IsHandleCreated) return;
                            try { BeginInvoke((Action)delegate { state.Text = message; }); } catch (InvalidOperationException) {}
                        });
                    SoltanorEasyTier.ConnectForAuthenticatedPlayer(line.Endpoint, bootstrap, delegate(string message) {
                        if (IsDisposed || !IsHandleCreated) return;
                        try { BeginInvoke((Action)delegate { state.Text = message; }); } catch (InvalidOperationException) {}
                    });
                    // Checks the login again after the mesh is up, so a session that expired
                    // during setup still fails the attempt.
                    api.CheckLogin(session);
                } catch (SoltanorExistingEasyTierException ex) { error = ex.Message; canOfferReconnect = !restartOwned; }
                catch (Exception ex) { error = ex.Message; }
                // Reached on success or failure; the result is handed to the UI thread only while
                // the form still exists.
                if (IsDisposed || !IsHandleCreated) return;
                try { BeginInvoke((Action)delegate {
                    if (error == null) {
                        SelectedLine = line; DialogResult = DialogResult.OK; Close(); return;
                    }
                    state.Text = "组网未就绪，请查看错误提示。";
                    refreshButton.Enabled = pingButton.Enabled = peerButton.Enabled = joinButton.Enabled = signOutButton.Enabled = true;
                    // True only for an existing-instance error on a first attempt, so the restart
                    // retry is offered at most once per click.
                    if (canOfferReconnect) {
                        var answer = MessageBox.Show(this, error + "\n\n请确认 FiveM 已完全关闭、电脑没有其他游戏正在使用这条组网。\n是否只尝试重启星辰镇自己创建的 EasyTier 实例？", "星辰镇 · 恢复组网连接", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        // This retry runs on the UI thread and disables the buttons again before
                        // queuing new background work.
                        if (answer == DialogResult.Yes) { ConfirmLine(true); return; }
                    } else MessageBox.Show(this, error, "星辰镇 · EasyTier 连接失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }); } catch (InvalidOperationException) {}
            });
        }

        private void ProbeBootstrapPeers()
        {
            var line = list.SelectedItem as SoltanorLine;
            if (line == null) { state.Text = "请先选择线路。"; return; }
            // Passes easytier lines and any line on the legacy endpoint, whatever its mode.
            if (!string.Equals(line.Mode, "easytier", StringComparison.OrdinalIgnoreCase) && !string.Equals(line.Endpoint, "10.144.144.1:30120", StringComparison.OrdinalIgnoreCase)) {
                state.Text = "当前选择的是普通公网直连线路，不需要检测 EasyTier 入口。";
                return;
            }
            // Only this button is disabled, so other actions stay usable while the peer probe
            // runs.
            peerButton.Enabled = false;
            state.Text = "正在分别检测 EasyTier 组网节点的 TCP 建连耗时...";
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                string result;
                try { result = SoltanorEasyTier.ProbeBootstrapPeersForInternalTest(); }
                catch (Exception ex) { result = "组网节点检测失败：" + ex.Message; }
                if (IsDisposed || !IsHandleCreated) return;
                try { BeginInvoke((Action)delegate {
                    peerButton.Enabled = true;
                    state.Text = "组网节点检测完毕；检测仅用于网络可达性参考。";
                    MessageBox.Show(this, result, "星辰镇 · 多节点 TCP 检测", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }); } catch (InvalidOperationException) {}
            });
        }

        private void ProbeLine()
        {
            SoltanorLine line = list.SelectedItem as SoltanorLine;
            if (line == null) { state.Text = "请先选择线路。"; return; }
            // No button is disabled here, so repeated clicks start parallel probes and whichever
            // finishes last sets the label.
            state.Text = "正在检测 " + line.Name + " 的 TCP 连接（非游戏内 UDP 延迟）...";
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                string result = ProbeTcp(line.Endpoint);
                if (IsDisposed || !IsHandleCreated) return;
                try { BeginInvoke((Action)delegate { state.Text = result; }); }
                catch (InvalidOperationException) {}
            });
        }

        /// <summary>
        /// Splits at the last colon, so "[::1]:30120" gives host "::1" and port 30120; with no
        /// colon, Substring throws and the catch returns a failure text. The connect wait is capped
        /// at 1800 ms, and the stopwatch times only the connect.
        /// </summary>
        public static string ProbeTcp(string address)
        {
            try {
                int split = address.LastIndexOf(':');
                string host = address.Substring(0, split).Trim('[', ']');
                int port = int.Parse(address.Substring(split + 1));
                using (var client = new TcpClient()) {
                    var watch = Stopwatch.StartNew();
                    var handle = client.BeginConnect(host, port, null, null);
                    // On timeout the pending connect is left unfinished, and the using block
                    // disposes the client.
                    if (!handle.AsyncWaitHandle.WaitOne(1800)) return "TCP 探测超时（>1800ms），不代表实际游戏 UDP 不可用。";
                    client.EndConnect(handle);
                    watch.Stop();
                    return "TCP 建连耗时 " + watch.ElapsedMilliseconds + " ms（非游戏 UDP 延迟）";
                }
            } catch (Exception ex) { return "TCP 检测失败：" + ex.Message; }
        }
    }

    /// <summary>
    /// ConfirmLine catches this type to offer the restart prompt; because it derives from
    /// InvalidOperationException, broader handlers for that type catch it as well.
    /// </summary>
    internal sealed class SoltanorExistingEasyTierException : InvalidOperationException
    {
        public SoltanorExistingEasyTierException(string message) : base(message) {}
    }

    /// <summary>
    /// Holds one peer's probe outcome: name, URL, elapsed milliseconds, whether it answered, and an
    /// ordering key.
    /// </summary>
    internal sealed class SoltanorPeerLatency
    {
        public string Name;
        public string Url;
        public long ElapsedMs;
        public bool Available;
        public int Order;
    }
}
