/*
 * Runs a one-shot updater: started with exactly the two arguments "--apply" and a request file
 * path, it opens a borderless progress window whose Loaded handler queues PerformUpdate on the
 * thread pool. PerformUpdate reads and checks the six-line request file, verifies the downloaded
 * installer's size, SHA256 and PE header, waits for the old launcher process to exit, runs the
 * installer silently into the existing install directory, then starts the new launcher. The worker
 * thread touches the UI only through UpdateStage and Finished, which marshal to the UI thread;
 * canClose, set by Finished, is what lets the window close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace MiriZa
{
    internal static class Program
    {
        /// <summary>
        /// WPF requires the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // No arguments, one argument, three or more, or a first argument other than "--apply"
            // all end here with an information box and no file access.
            if (args.Length != 2 || args[0] != "--apply")
            {
                MessageBox.Show("请在会玩城登录器中点击“一键更新”，不需要手动启动更新助手。", "solremex · 更新助手", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Run blocks until UpdateWindow closes, and OnMainWindowClose then ends the process.
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            app.Run(new UpdateWindow(args[1]));
        }
    }

    internal sealed class UpdateWindow : Window
    {
        /// <summary>
        /// Holds the update log and the installer's own log; Log, the log button and PerformUpdate
        /// each create it on demand.
        /// </summary>
        private static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxmeRa", "Updates");
        private static readonly string LogPath = Path.Combine(Home, "auto-update.log");
        /// <summary>
        /// Upper size bound of 500 MiB checked in VerifySetupExecutable.
        /// </summary>
        private const long MaxInstallerBytes = 500L * 1024L * 1024L;
        private readonly string requestFile;
        private readonly TextBlock state;
        private readonly TextBlock details;
        private readonly TextBlock stageCaption;
        /// <summary>
        /// Both arrays hold four entries, indexed 0 to 3 in the order of the step names, and are
        /// recolored by SetStage.
        /// </summary>
        private readonly Border[] stageCards;
        private readonly TextBlock[] stageNames;
        private readonly Button closeButton;
        private readonly Button logButton;
        /// <summary>
        /// Stays false until Finished runs, and while false the Closing handler cancels every close
        /// attempt.
        /// </summary>
        private bool canClose;

        public UpdateWindow(string request)
        {
            stageCards = new Border[4];
            stageNames = new TextBlock[4];
            requestFile = request;
            Title = "solremex · 安全更新";
            Width = 680;
            Height = 448;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // WPF only allows a transparent window with WindowStyle.None; the transparent
            // background lets the rounded root border show its corners.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            ShowInTaskbar = true;

            var root = new Border { CornerRadius = new CornerRadius(20), Background = ColorBrush("#0D1730"), BorderBrush = ColorBrush("#4F67AB"), BorderThickness = new Thickness(1), Effect = new DropShadowEffect { Color = Colors.Black, Opacity = .40, BlurRadius = 20, ShadowDepth = 4 } };
            Content = root;
            // Three rows: a 94-pixel header, a stretching middle area for progress and a 76-pixel
            // footer for the buttons.
            var grid = new Grid(); grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(94) }); grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(76) }); root.Child = grid;
            var header = new Border { CornerRadius = new CornerRadius(20, 20, 0, 0), Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#203960"), (Color)ColorConverter.ConvertFromString("#292754"), 0) };
            // Dragging the header moves the borderless window; any exception from DragMove is
            // ignored so a failed drag cannot end the process.
            header.MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
            Grid.SetRow(header, 0); grid.Children.Add(header);
            var headerGrid = new Grid { Margin = new Thickness(29, 13, 25, 13) }; headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); header.Child = headerGrid;
            var title = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            title.Children.Add(Text("SOLRORA CITY   /   UPDATE CENTER", 11, "#8CE3FA", true));
            var heading = Text("正在升级会玩城", 22, "#F3F7FF", true); heading.Margin = new Thickness(0, 5, 0, 0);
            title.Children.Add(heading);
            headerGrid.Children.Add(title);
            var badge = new Border { CornerRadius = new CornerRadius(13), Background = ColorBrush("#334B78"), Padding = new Thickness(12, 7, 12, 7), VerticalAlignment = VerticalAlignment.Center };
            badge.Child = Text("安全安装", 12, "#D5EEFF", true); Grid.SetColumn(badge, 1); headerGrid.Children.Add(badge);
            var progress = new StackPanel { Margin = new Thickness(28, 22, 28, 0) }; Grid.SetRow(progress, 1); grid.Children.Add(progress);
            stageCaption = Text("安装流程  ·  第 1 / 4 步", 12, "#93B5E8", true); progress.Children.Add(stageCaption);
            var stages = new Grid { Margin = new Thickness(0, 12, 0, 18) };
            for (int i = 0; i < 4; i++) stages.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var names = new[] { "验证安装包", "关闭旧程序", "安装新版本", "启动会玩城" };
            for (int i = 0; i < 4; i++)
            {
                // Inner edges get 4 pixels each, giving 8 pixels between cards, while the first
                // and last cards sit flush with the outer edges.
                var card = new Border { CornerRadius = new CornerRadius(10), Background = ColorBrush("#1C2B4A"), BorderBrush = ColorBrush("#344B77"), BorderThickness = new Thickness(1), Margin = new Thickness(i == 0 ? 0 : 4, 0, i == 3 ? 0 : 4, 0), Padding = new Thickness(9, 12, 9, 12) };
                var panel = new StackPanel { Orientation = Orientation.Vertical };
                // Builds the labels "01" to "04".
                panel.Children.Add(Text("0" + (i + 1).ToString(), 12, "#7FD7F2", true));
                var nameText = Text(names[i], 12, "#C3D2ED", true); nameText.Margin = new Thickness(0, 5, 0, 0);
                panel.Children.Add(nameText);
                card.Child = panel; stageCards[i] = card; stageNames[i] = nameText;
                Grid.SetColumn(card, i); stages.Children.Add(card);
            }
            progress.Children.Add(stages);
            var statusPanel = new Border { Background = ColorBrush("#162747"), CornerRadius = new CornerRadius(12), BorderBrush = ColorBrush("#34517B"), BorderThickness = new Thickness(1), Padding = new Thickness(18, 15, 18, 15) };
            var status = new StackPanel(); state = Text("准备验证安装文件…", 15, "#8DE6FF", true); details = Text("更新过程中不需要手动解压、寻找或替换文件。", 12, "#ACC3E5", false); details.Margin = new Thickness(0, 8, 0, 0);
            status.Children.Add(state); status.Children.Add(details); statusPanel.Child = status; progress.Children.Add(statusPanel);
            var hint = Text("安装完成后会自动启动会玩城；出错时此窗口会保留错误信息。", 11, "#90A4CC", false); hint.Margin = new Thickness(0, 12, 0, 0); progress.Children.Add(hint);

            var bottom = new Grid { Margin = new Thickness(28, 12, 28, 20) };
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetRow(bottom, 2); grid.Children.Add(bottom);
            var footerNote = Text("会玩城官方更新助手", 12, "#7999C7", false); bottom.Children.Add(footerNote);
            // The log file is created with placeholder text if missing so the shell always has a
            // file to open with its associated program; any failure is shown as a warning instead
            // of being thrown.
            logButton = MakeButton("查看更新日志", "#24365A"); logButton.Margin = new Thickness(0, 0, 10, 0); logButton.Click += (s, e) => { try { Directory.CreateDirectory(Home); if (!File.Exists(LogPath)) File.WriteAllText(LogPath, "尚无更新日志", Encoding.UTF8); Process.Start(new ProcessStartInfo(LogPath) { UseShellExecute = true }); } catch (Exception ex) { MessageBox.Show(this, "无法打开日志：" + ex.Message, "solremex · 更新助手", MessageBoxButton.OK, MessageBoxImage.Warning); } }; Grid.SetColumn(logButton, 1); bottom.Children.Add(logButton);
            // Disabled until Finished enables it and relabels it, so the user cannot dismiss the
            // window mid-update.
            closeButton = MakeButton("更新进行中", "#4F5C7C"); closeButton.IsEnabled = false; closeButton.Click += (s, e) => Close(); Grid.SetColumn(closeButton, 2); bottom.Children.Add(closeButton);
            Closing += (s, e) => { if (!canClose) e.Cancel = true; };
            // Work starts only once the window is loaded, and runs on a thread-pool thread so the
            // UI stays responsive; that is why every UI change from PerformUpdate goes through the
            // Dispatcher.
            Loaded += (s, e) =>
            {
                SetStage(0);
                ThreadPool.QueueUserWorkItem(delegate { PerformUpdate(); });
            };
        }

        /// <summary>
        /// Clamps the index to 0..3, so SetStage(5) shows step 4 / 4; cards before the selected one
        /// get the finished colors, the selected one the active colors, later ones the pending
        /// colors.
        /// </summary>
        private void SetStage(int current)
        {
            int selected = Math.Max(0, Math.Min(current, 3));
            stageCaption.Text = "安装流程  ·  第 " + (selected + 1) + " / 4 步";
            for (int i = 0; i < stageCards.Length; i++)
            {
                bool active = i == selected;
                bool finished = i < selected;
                stageCards[i].Background = ColorBrush(active ? "#2A4170" : finished ? "#1A384A" : "#1C2B4A");
                stageCards[i].BorderBrush = ColorBrush(active ? "#6A83F9" : finished ? "#3E8D8D" : "#344B77");
                stageNames[i].Foreground = ColorBrush(active ? "#FFFFFF" : finished ? "#9BE5D4" : "#B2C3DF");
            }
        }

        /// <summary>
        /// Queues the final UI state on the UI thread; the IsLoaded check skips it if the window is
        /// gone, and the catch covers a dispatcher that can no longer accept work. Success jumps to
        /// the last stage, while failure leaves the stage where the run stopped.
        /// </summary>
        private void Finished(string message, bool success, string more)
        {
            try { Dispatcher.BeginInvoke((Action)(delegate {
                if (!IsLoaded) return;
                if (success) SetStage(3);
                state.Text = message; state.Foreground = ColorBrush(success ? "#91F5CA" : "#FFB9C7"); details.Text = more; canClose = true;
                closeButton.IsEnabled = true; closeButton.Content = "关闭"; closeButton.Background = ColorBrush("#5664DB");
            })); } catch { }
        }

        /// <summary>
        /// Same marshalling as Finished, but only moves the stage and text and never enables
        /// closing.
        /// </summary>
        private void UpdateStage(int current, string message, string more)
        {
            try { Dispatcher.BeginInvoke((Action)(delegate {
                if (!IsLoaded) return;
                SetStage(current); state.Text = message; state.Foreground = ColorBrush("#8DE6FF"); details.Text = more;
            })); } catch { }
        }

        /// <summary>
        /// Once the log passes 512 KiB it is emptied before the next append, so it restarts instead
        /// of rotating; every I/O error is swallowed so logging never interrupts the update.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(Home);
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 512L * 1024L) File.WriteAllText(LogPath, "", Encoding.UTF8);
                File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Expected lines: [0] format tag, [1] installer path, [2] SHA256 hex, [3] install
        /// directory, [4] launcher file name, [5] old launcher process id. Each failed check throws
        /// a message that PerformUpdate shows in the window.
        /// </summary>
        private static string[] ReadRequest(string path)
        {
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            if (lines.Length != 6) throw new InvalidOperationException("更新请求参数不完整，请重新从会玩城发起更新。");
            // Checked before the general tag test so the older request format gets its own
            // explanatory message.
            if (lines[0] == "SOLTANOR-UPDATE-1") throw new InvalidDataException("检测到旧版 ZIP 更新方式。本次发布使用 EXE 安装包，请从官网安装一次最新版本后再使用一键更新。");
            if (lines[0] != "SOLTANOR-UPDATE-EXE-1") throw new InvalidOperationException("更新请求格式无效，请重新从会玩城发起更新。");
            // Only rooted paths pass; PerformUpdate later normalizes them with Path.GetFullPath.
            if (!Path.IsPathRooted(lines[1]) || !Path.IsPathRooted(lines[3])) throw new InvalidOperationException("更新文件或安装位置不是绝对路径。");
            // Exactly 64 hex digits in either case; the later hash comparison ignores case.
            if (!Regex.IsMatch(lines[2], "^[a-fA-F0-9]{64}$")) throw new InvalidOperationException("SHA256 校验值无效。");
            if (lines[4] != "SOLTANORLauncher.exe") throw new InvalidOperationException("更新目标程序不符合要求。");
            int pid;
            // PerformUpdate calls int.Parse on this line again and relies on this check having
            // passed.
            if (!int.TryParse(lines[5], out pid) || pid < 1) throw new InvalidOperationException("旧会玩城进程信息无效。");
            return lines;
        }

        /// <summary>
        /// GetProcessById throws ArgumentException when no process has that id, which is treated as
        /// already exited; a running process gets up to 90 seconds before the update fails.
        /// </summary>
        private static void WaitOldLauncher(int pid)
        {
            try
            {
                using (Process old = Process.GetProcessById(pid))
                {
                    if (!old.WaitForExit(90000)) throw new InvalidOperationException("会玩城仍在运行，请先关闭它并重试更新。");
                }
            }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Checks run cheapest first: extension, size between 100000 bytes and MaxInstallerBytes,
        /// full-file SHA256, then the PE headers.
        /// </summary>
        private static void VerifySetupExecutable(string file, string expectedHash)
        {
            if (!file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("下载文件不是 EXE 安装包。请检查后台版本发布类型。");
            FileInfo info = new FileInfo(file);
            if (!info.Exists || info.Length < 100000 || info.Length > MaxInstallerBytes) throw new InvalidDataException("安装程序不存在或文件大小不合法。");
            using (FileStream stream = File.OpenRead(file))
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter yields dash-separated uppercase pairs such as "AB-CD"; removing the
                // dashes leaves 64 hex digits for a case-insensitive comparison with the request's
                // hash.
                string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                if (!string.Equals(actual, expectedHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("安装程序 SHA256 校验失败，为安全起见已经停止安装。");
                // Hashing read the stream to its end, so it is rewound before reading the header.
                stream.Position = 0;
                byte[] dos = new byte[64];
                // The first 64 bytes form the DOS header, which must begin with the bytes "MZ".
                if (stream.Read(dos, 0, dos.Length) != dos.Length || dos[0] != 0x4D || dos[1] != 0x5A) throw new InvalidDataException("文件不是有效的 Windows 安装 EXE。");
                // Offset 0x3C of the DOS header stores the file position of the PE header. It must
                // lie past the DOS header, within 1 MiB, and leave at least 24 bytes for the
                // 4-byte signature and the 20-byte COFF header.
                int peOffset = BitConverter.ToInt32(dos, 0x3C);
                if (peOffset < 64 || peOffset > 1048576 || peOffset > stream.Length - 24) throw new InvalidDataException("Windows 安装程序 PE 文件头无效。");
                stream.Position = peOffset;
                byte[] signature = new byte[4];
                // The PE header must start with "PE" followed by two zero bytes.
                if (stream.Read(signature, 0, 4) != 4 || signature[0] != 0x50 || signature[1] != 0x45 || signature[2] != 0 || signature[3] != 0) throw new InvalidDataException("文件不是有效的 Windows PE 安装程序。");
            }
        }

        /// <summary>
        /// Any exception from a step lands in the catch below, which logs the full exception and
        /// shows its Message; the request file is deleted only on success.
        /// </summary>
        private void PerformUpdate()
        {
            try
            {
                UpdateStage(0, "正在验证安装程序…", "校验 SHA256 和 Windows EXE 文件格式，确保安装文件完整。");
                string[] fields = ReadRequest(requestFile);
                string setup = Path.GetFullPath(fields[1]);
                // Trailing separators are trimmed so comparisons use one form, e.g. "D:\Games\"
                // becomes "D:\Games"; a drive root "D:\" becomes "D:", equal to its trimmed root,
                // and is rejected.
                string target = Path.GetFullPath(fields[3]).TrimEnd(Path.DirectorySeparatorChar);
                if (String.Equals(target, Path.GetPathRoot(target).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) throw new IOException("不能以磁盘根目录作为会玩城安装目录。");
                if (!File.Exists(Path.Combine(target, "SOLTANORLauncher.exe"))) throw new IOException("找不到已安装的会玩城登录器，请从官网重新安装。");
                string self = Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName);
                // Appending the separator stops a sibling such as "D:\GamesOld" matching
                // "D:\Games", while any helper path under the install directory, at any depth, is
                // rejected.
                if (self.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("更新助手需要在安装目录外运行，才能安全覆盖旧程序。");
                // Verification comes before waiting on the old launcher, so a bad installer stops
                // the run before any wait or install.
                VerifySetupExecutable(setup, fields[2]);
                Log("EXE 与 SHA256 已验证：" + setup);
                UpdateStage(1, "正在等待旧版会玩城退出…", "登录器关闭后，更新助手会自动接管安装，无需手动操作。");
                WaitOldLauncher(int.Parse(fields[5]));
                // The directory is wrapped in quotes for /DIR, so a quote inside it would cut the
                // argument short.
                if (target.IndexOf('"') >= 0) throw new IOException("安装目录存在非法引号，无法安全传递给安装程序。");
                UpdateStage(2, "正在自动安装新版会玩城…", "正在运行安装程序，请不要强制结束安装进程。");
                string installLog = Path.Combine(Home, "inno-install.log");
                Directory.CreateDirectory(Home);
                // Inno Setup switches: no UI, no message boxes, no restart, close running
                // applications, no startup prompt, install into the existing directory and write
                // the installer log to Home.
                ProcessStartInfo psi = new ProcessStartInfo(setup)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(setup),
                    Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /SP- /DIR=\"" + target + "\" /LOG=\"" + installLog + "\""
                };
                Log("启动 Inno Setup，目标目录：" + target);
                // With shell execute Process.Start can return null; the installer then gets up to
                // ten minutes, and any non-zero exit code counts as failure.
                using (Process setupProcess = Process.Start(psi))
                {
                    if (setupProcess == null) throw new IOException("Windows 无法启动安装程序，请检查安全软件是否拦截。");
                    if (!setupProcess.WaitForExit(600000)) throw new TimeoutException("安装程序长时间未结束，请检查系统权限提示或安全软件。安装器可能仍在运行。");
                    if (setupProcess.ExitCode != 0) throw new IOException("安装程序退出码 " + setupProcess.ExitCode + "。请查看安装日志或确认安装目录权限。");
                }
                string launcher = Path.Combine(target, "SOLTANORLauncher.exe");
                // Confirms the installer left the launcher in place before trying to start it.
                if (!File.Exists(launcher)) throw new FileNotFoundException("安装器已退出，但没有找到新版 SOLTANORLauncher.exe。", launcher);
                UpdateStage(3, "安装完成，正在启动新版会玩城…", "新的会玩城登录器将自动打开。");
                if (Process.Start(new ProcessStartInfo(launcher) { UseShellExecute = true, WorkingDirectory = target }) == null) throw new IOException("新版登录器未能自动启动，请通过桌面快捷方式打开。");
                Log("单 EXE 更新成功，新版已启动。");
                // Removes the request file only after success; a failed delete is ignored.
                try { if (File.Exists(requestFile)) File.Delete(requestFile); } catch { }
                Finished("升级完成！会玩城已重新启动。", true, "已通过 SHA256 校验，安装器执行成功。");
                // The 1.8-second pause leaves the success message visible; the queued Close runs
                // after the delegate Finished queued earlier, so canClose is already true by then.
                Thread.Sleep(1800);
                try { Dispatcher.BeginInvoke((Action)(delegate { if (canClose) Close(); })); } catch { }
            }
            catch (Exception ex)
            {
                Log("更新失败：" + ex);
                // On failure the window stays open with the close button enabled and the error
                // text shown.
                Finished("更新未完成：" + ex.Message, false, "未能确认新版已安装。请查看更新日志，必要时从官网下载最新版安装程序。不会自动删除玩家账号数据。");
            }
        }

        /// <summary>
        /// Parses color strings such as "#0D1730" and returns a new brush on each call.
        /// </summary>
        private static Brush ColorBrush(string hex) { return (Brush)new BrushConverter().ConvertFromString(hex); }

        /// <summary>
        /// Every text block wraps and centers vertically; bold maps to SemiBold rather than Bold.
        /// </summary>
        private static TextBlock Text(string text, double size, string color, bool bold)
        {
            return new TextBlock { Text = text, FontSize = size, Foreground = ColorBrush(color), FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        }

        /// <summary>
        /// Replaces the default button template with a rounded Border whose Background is bound to
        /// the button's own Background, so later Background changes, as in Finished, recolor the
        /// visible button.
        /// </summary>
        private static Button MakeButton(string label, string background)
        {
            var button = new Button { Content = label, Height = 40, MinWidth = 108, Background = ColorBrush(background), Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeights.SemiBold, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, Padding = new Thickness(18, 0, 18, 0) };
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center); presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            template.VisualTree = border;
            button.Template = template;
            return button;
        }
    }
}
