using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuareVo {
    // WPF main window: server page, account, route, node latency, update, join, rules and links.
    internal sealed class WpfLauncherWindow : Window {
        readonly LauncherConfig config;
        readonly SoltanorApi api;
        SoltanorSession session;
        bool announced;
        readonly TextBlock userName;
        readonly TextBlock route;
        readonly TextBlock status;
        readonly Button updateButton;

        public WpfLauncherWindow(LauncherConfig config, SoltanorSession session) {
            this.config = config;
            this.session = session;
            api = new SoltanorApi(config.ApiBaseUrl);
            Title = "solremex · " + config.ServerName;
            Width = 980;
            Height = 640;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            SoltanorScrollBarTheme.Install(Resources);

            Border shell = SoltanorWindowSkin.Shell(19);
            Content = shell;
            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(104) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            shell.Child = root;
            // HeaderBar: drag by the header, × closes the main window and so the application.
            root.Children.Add(SoltanorWindowSkin.HeaderBar(this, "SOLRORA CITY  /  LAUNCHER", config.ServerName));

            Grid body = new Grid { Margin = new Thickness(24, 20, 24, 22) };
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            // Left: account, route and tools.
            StackPanel side = new StackPanel { Margin = new Thickness(0, 0, 20, 0) };
            body.Children.Add(side);
            Border account = Card();
            account.Margin = new Thickness(0, 0, 0, 14);
            StackPanel accountPanel = new StackPanel();
            accountPanel.Children.Add(SoltanorWindowSkin.Text("当前账号", 11, SoltanorWindowSkin.Accent, true));
            userName = SoltanorWindowSkin.Text(session.Username, 20, Brushes.White, true);
            userName.Margin = new Thickness(0, 6, 0, 6);
            accountPanel.Children.Add(userName);
            route = SoltanorWindowSkin.Text("线路：检测中…", 12, SoltanorWindowSkin.Subtle, false);
            accountPanel.Children.Add(route);
            account.Child = accountPanel;
            side.Children.Add(account);
            side.Children.Add(SideButton("个人中心", ShowProfile));
            side.Children.Add(SideButton("节点延迟", ShowPeerLatency));
            updateButton = SideButton("检查更新", CheckUpdate);
            side.Children.Add(updateButton);
            side.Children.Add(SideButton("服务器规则", ShowRules));
            side.Children.Add(SideButton("会玩城官网   ↗", delegate { OpenLink(config.WebsiteUrl); }));
            side.Children.Add(SideButton("KOOK 社区   ↗", delegate { OpenLink(config.KookUrl); }));

            // Right: announcement, rules lines, join.
            Grid main = new Grid();
            main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(main, 1);
            body.Children.Add(main);

            Border notice = Card();
            Grid noticeGrid = new Grid();
            noticeGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            noticeGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            DockPanel noticeTop = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            Button article = SoltanorWindowSkin.MakeButton("查看全文", false);
            article.MinHeight = 32;
            article.Padding = new Thickness(14, 5, 14, 5);
            article.Click += delegate { new SoltanorArticleWindow(this, "城市公告", config.Announcement).ShowDialog(); };
            DockPanel.SetDock(article, Dock.Right);
            noticeTop.Children.Add(article);
            noticeTop.Children.Add(SoltanorWindowSkin.Text("城市公告", 16, Brushes.White, true));
            noticeGrid.Children.Add(noticeTop);
            // A null or whitespace announcement shows a placeholder instead of an empty card.
            TextBlock noticeText = SoltanorWindowSkin.Text(string.IsNullOrWhiteSpace(config.Announcement) ? "暂无公告" : config.Announcement,
                13, SoltanorWindowSkin.Color("#DFE9FA"), false);
            noticeText.LineHeight = 23;
            noticeText.VerticalAlignment = VerticalAlignment.Top;
            ScrollViewer noticeScroll = new ScrollViewer {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = noticeText
            };
            Grid.SetRow(noticeScroll, 1);
            noticeGrid.Children.Add(noticeScroll);
            notice.Child = noticeGrid;
            main.Children.Add(notice);

            Border rules = Card();
            rules.Margin = new Thickness(0, 14, 0, 0);
            StackPanel rulesPanel = new StackPanel();
            rulesPanel.Children.Add(SoltanorWindowSkin.Text("入城须知", 16, Brushes.White, true));
            // A null rule list yields a card with only its heading.
            foreach (string line in config.Rules ?? new string[0]) {
                TextBlock item = SoltanorWindowSkin.Text("·  " + line, 13, SoltanorWindowSkin.Color("#DFE9FA"), false);
                item.Margin = new Thickness(0, 8, 0, 0);
                rulesPanel.Children.Add(item);
            }
            rules.Child = rulesPanel;
            Grid.SetRow(rules, 1);
            main.Children.Add(rules);

            Grid join = new Grid { Margin = new Thickness(0, 16, 0, 0) };
            join.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            join.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            status = SoltanorWindowSkin.Text("选择线路后即可进入城市。", 12, SoltanorWindowSkin.Subtle, false);
            status.Margin = new Thickness(0, 0, 16, 0);
            join.Children.Add(status);
            Button start = SoltanorWindowSkin.MakeButton("开始游戏", true);
            start.FontSize = 16;
            start.MinHeight = 50;
            start.Click += delegate { StartGame(); };
            Grid.SetColumn(start, 1);
            join.Children.Add(start);
            Grid.SetRow(join, 2);
            main.Children.Add(join);

            // The route check starts once the window has loaded. SignOut starts it again after a
            // new login.
            Loaded += delegate { RefreshRoute(); };
            ContentRendered += delegate {
                // This flag limits the announcement to one showing for the lifetime of this
                // window, even if ContentRendered is raised again.
                if (announced) return;
                announced = true;
                new SoltanorWpfNoticeWindow(this, "城市公告", config.Announcement).ShowDialog();
            };
        }

        static Border Card() {
            return new Border {
                Background = SoltanorWindowSkin.Surface, BorderBrush = SoltanorWindowSkin.Stroke,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
                Padding = new Thickness(20, 16, 20, 16)
            };
        }

        static Button SideButton(string caption, Action action) {
            Button button = SoltanorWindowSkin.MakeButton(caption, false);
            button.Margin = new Thickness(0, 0, 0, 9);
            button.Click += delegate { action(); };
            return button;
        }

        void RefreshRoute() {
            // The session is captured before the background check so that a result arriving after
            // sign-out and a new login is dropped. Otherwise a slow check for the old account
            // would overwrite the route shown for the new one.
            SoltanorSession current = session;
            route.Text = "线路：检测中…";
            // The route query runs off the UI thread. Any exception it throws becomes the failure
            // text rather than escaping the worker.
            ThreadPool.QueueUserWorkItem(delegate {
                string text;
                try {
                    text = api.HasXiAnVipChannel(current) ? "线路：西安电信VIP通道" : "线路：普通 P2P";
                } catch {
                    text = "线路：获取失败";
                }
                // The TextBlock belongs to the UI thread, so the result is posted back through the
                // Dispatcher and never set from the worker.
                Dispatcher.BeginInvoke(new Action(delegate {
                    if (current == session) route.Text = text;
                }));
            });
        }

        void ShowProfile() {
            SoltanorProfileWindow profile = new SoltanorProfileWindow(this, session.Username);
            profile.ShowDialog();
            if (profile.SignOutRequested) SignOut(true);
        }

        // Shared by the profile window and the line dialog (which has already told the server).
        void SignOut(bool sendLogout) {
            if (sendLogout) {
                // Logout failures are ignored so that local sign-out still proceeds when the
                // server cannot be reached.
                try { api.Request("/api/auth/logout", "POST", new { }, session.Token); } catch { }
            }
            SoltanorRememberedLogin.DisableAutoLogin();
            // The window is only hidden, so it stays the application's main window. ShutdownMode
            // is OnMainWindowClose, so hiding does not end the process.
            Hide();
            WpfLoginWindow login = new WpfLoginWindow(api, false);
            if (login.ShowDialog() == true && login.Session != null) {
                // Replacing the session makes any pending route result for the old session fail
                // its reference check in RefreshRoute.
                session = login.Session;
                userName.Text = session.Username;
                status.Text = "选择线路后即可进入城市。";
                RefreshRoute();
                Show();
            } else {
                // Cancelling the new login has to shut down explicitly, because a hidden main
                // window would otherwise keep the application alive.
                Application.Current.Shutdown();
            }
        }

        void ShowPeerLatency() {
            // The window is declared before it is built so the refresh callback can capture it.
            // Every later refresh then targets this same dialog.
            WpfPeerLatencyWindow window = null;
            window = new WpfPeerLatencyWindow(this, delegate { RefreshPeers(window); });
            RefreshPeers(window);
            window.ShowDialog();
        }

        void RefreshPeers(WpfPeerLatencyWindow window) {
            // Busy is set before the probe starts. Both the success path and the failure path
            // clear it on the dialog's Dispatcher.
            window.SetBusy(true);
            ThreadPool.QueueUserWorkItem(delegate {
                try {
                    SoltanorPeerLatency[] results = SoltanorEasyTier.ProbePublicPeerLatencies();
                    window.Dispatcher.BeginInvoke(new Action(delegate {
                        window.SetBusy(false);
                        window.SetResults(results, DateTime.UtcNow);
                    }));
                } catch (Exception ex) {
                    window.Dispatcher.BeginInvoke(new Action(delegate {
                        window.SetBusy(false);
                        // Null results with DateTime.MinValue mark a failed probe, not an empty
                        // successful one.
                        window.SetResults(null, DateTime.MinValue);
                        // If the latency dialog has already been closed, the error is shown over
                        // the main window instead.
                        SoltanorThemedDialog.Show(window.IsVisible ? window : (Window)this, "节点测速失败：" + ex.Message, "solremex");
                    }));
                }
            });
        }

        void CheckUpdate() {
            // The button stays disabled until the fetch returns, so only one update check runs at
            // a time.
            updateButton.IsEnabled = false;
            ThreadPool.QueueUserWorkItem(delegate {
                UpdateInfo info = OnlineUpdate.TryFetchUpdateInfo();
                Dispatcher.BeginInvoke(new Action(delegate {
                    updateButton.IsEnabled = true;
                    // A null result means the update info could not be fetched. It is reported
                    // separately from being up to date.
                    if (info == null) {
                        SoltanorThemedDialog.Show(this, "暂时无法获取更新信息，请稍后重试", "solremex · 版本更新");
                        return;
                    }
                    // Zero or below means the published version is equal to or older than the
                    // running one. No update window is shown in that case.
                    if (OnlineUpdate.CompareVersions(info.LatestVersion, LauncherInfo.CurrentVersion) <= 0) {
                        SoltanorThemedDialog.Show(this, "当前已是最新版本", "solremex · 版本更新");
                        return;
                    }
                    SoltanorRemoteRelease release = new SoltanorRemoteRelease {
                        Version = info.LatestVersion, Notes = info.Changelog,
                        Sha256 = info.Sha256, DownloadUrl = info.DownloadUrl
                    };
                    new SoltanorWpfUpdateWindow(this, release, false).ShowDialog();
                }));
            });
        }

        void StartGame() {
            try {
                using (SoltanorLineDialog dialog = new SoltanorLineDialog(api, session)) {
                    // This is a WinForms dialog shown modally from WPF. The using block disposes
                    // it whatever the outcome.
                    System.Windows.Forms.DialogResult result = dialog.ShowDialog();
                    if (dialog.SignOutRequested) {
                        SignOut(false);
                    } else if (result == System.Windows.Forms.DialogResult.OK && dialog.SelectedLine != null) {
                        // The ticket is prepared before FiveM is launched. If PrepareGame throws,
                        // no launch happens and the message appears in the status line.
                        SoltanorGameTicket ticket = api.PrepareGame(session, dialog.SelectedLine);
                        FiveM.LaunchJoinFromDesktopShell(FiveM.BuildJoinUrl(dialog.SelectedLine.Endpoint));
                        status.Text = ticket.AlreadyBound ? "账号已绑定，正在启动 FiveM…" : "已签发入城凭证，正在启动 FiveM…";
                    }
                }
            } catch (Exception ex) {
                status.Text = "启动失败：" + ex.Message;
            }
        }

        void ShowRules() {
            try {
                new WpfRulesWindow { Owner = this }.ShowDialog();
            } catch (Exception ex) {
                status.Text = "无法打开规则：" + ex.Message;
            }
        }

        /// <summary>
        /// Link errors go to the status line rather than a dialog.
        /// </summary>
        void OpenLink(string url) {
            try {
                OnlineUpdate.OpenDownloadUrl(url);
            } catch (Exception ex) {
                status.Text = "打开链接失败：" + ex.Message;
            }
        }
    }
}
