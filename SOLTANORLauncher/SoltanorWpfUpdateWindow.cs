/*
 * Shows an update prompt for a newer release and, on request, fetches its installer on a
 * thread-pool worker, checking the HTTPS origin, size and SHA256 while it streams to a temporary
 * file. Progress and the final result are posted back to the UI thread through the dispatcher, and
 * the downloading flag keeps a second download from starting. A verified package is remembered in
 * verifiedPath, so the main button switches from downloading to installing. Installing copies the
 * updater helper into a fresh folder, writes a request file describing the package and
 * application, starts the helper and shuts the application down.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuareVo {
  // WPF update window: downloads the Windows installer in the foreground,
  // verifies its SHA256 and hands it to a copied updater helper.
  sealed class SoltanorWpfUpdateWindow : Window {
    /// <summary>
    /// Upper bound of 500 MiB (524,288,000 bytes), applied to cached files, to the advertised
    /// Content-Length and to the running byte count.
    /// </summary>
    const long MaxPackageBytes = 500L * 1024 * 1024;
    readonly SoltanorRemoteRelease release;
    readonly TextBlock state;
    readonly Button download;
    readonly ProgressBar progressBar;
    readonly TextBlock transferInfo;
    /// <summary>
    /// Full path of a package whose hash matched; when it is non-null, the next button click
    /// installs instead of downloading.
    /// </summary>
    string verifiedPath;
    /// <summary>
    /// True while a worker download is in flight; it guards against re-entry and lets late progress
    /// posts be ignored once it clears.
    /// </summary>
    bool downloading;

    /// <summary>
    /// required only changes wording, namely the headline and the dismiss button's label; the
    /// window can be closed either way.
    /// </summary>
    public SoltanorWpfUpdateWindow(Window owner, SoltanorRemoteRelease info, bool required) {
      release = info;
      Owner = owner;
      Title = "solremex · 版本更新";
      Width = 600; Height = 460;
      WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen :
        WindowStartupLocation.CenterOwner;
      WindowStyle = WindowStyle.None;
      ResizeMode = ResizeMode.NoResize;
      AllowsTransparency = true;
      Background = System.Windows.Media.Brushes.Transparent;
      ShowInTaskbar = false;
      var border = new System.Windows.Controls.Border {
        CornerRadius=new CornerRadius(18), Background=ColorBrush("#111D39"),
        BorderBrush=ColorBrush("#425E9A"), BorderThickness=new Thickness(1)
      };
      Content = border;
      var root = new System.Windows.Controls.Grid();
      root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition{Height=new GridLength(68)});
      root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition{Height=new GridLength(1,GridUnitType.Star)});
      root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition{Height=new GridLength(80)});
      border.Child = root;
      var header = new System.Windows.Controls.Border {
        Background=ColorBrush("#1F315C"), CornerRadius=new CornerRadius(18,18,0,0)
      };
      header.MouseLeftButtonDown += delegate(object sender,
        MouseButtonEventArgs e){ try{ DragMove(); }catch{} };
      System.Windows.Controls.Grid.SetRow(header,0);
      root.Children.Add(header);
      var top=new System.Windows.Controls.Grid { Margin=new Thickness(23,0,16,0) };
      top.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width=new GridLength(1,GridUnitType.Star) });
      top.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width=new GridLength(44) });
      header.Child = top;
      top.Children.Add(Txt("SOLRORA CITY  /  新版本 "+info.Version,18,System.Windows.Media.Brushes.White,true));
      var close=MakeButton("×",ColorBrush("#293F72"));
      close.Width=34; close.Height=32;
      close.Click += delegate { Close(); };
      System.Windows.Controls.Grid.SetColumn(close,1); top.Children.Add(close);

      var panel=new System.Windows.Controls.StackPanel {
        Margin=new Thickness(24,20,24,12)
      };
      System.Windows.Controls.Grid.SetRow(panel,1);
      root.Children.Add(panel);
      panel.Children.Add(Txt(required?"此版本需要更新后才能继续进入游戏。":"发现新版本，建议下载并安装。",
        14,required?ColorBrush("#FFD6AB"):ColorBrush("#85DFFF"),true));
      var version=Txt("当前版本：3.2.1   /   最新版本："+info.Version,12,
        ColorBrush("#B9C9E9"),false);
      version.Margin=new Thickness(0,10,0,12);
      panel.Children.Add(version);
      panel.Children.Add(Txt("更新内容",13,ColorBrush("#E8F2FF"),true));
      var notesBox=new System.Windows.Controls.ScrollViewer {
        Height=84, Margin=new Thickness(0,8,0,4),
        VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto
      };
      var notes=Txt(string.IsNullOrWhiteSpace(info.Notes) ? "本次版本更新及优化。" : info.Notes,
        13,ColorBrush("#B8C9EB"),false);
      notes.TextWrapping=TextWrapping.Wrap;
      notesBox.Content=notes;
      panel.Children.Add(notesBox);
      state=Txt("点击更新后将自动下载、校验、安装并重启登录器；无需寻找文件或手动解压。",
        12,ColorBrush("#A5BBDE"),false);
      state.TextWrapping=TextWrapping.Wrap;
      panel.Children.Add(state);
      progressBar = new System.Windows.Controls.ProgressBar {
        Height=8, Minimum=0, Maximum=100, Value=0,
        Visibility=Visibility.Collapsed, Margin=new Thickness(0,10,0,4),
        Foreground=ColorBrush("#72D5FA"), Background=ColorBrush("#2B3C65")
      };
      panel.Children.Add(progressBar);
      transferInfo = Txt("", 11, ColorBrush("#A5BBDE"), false);
      transferInfo.Visibility = Visibility.Collapsed;
      transferInfo.TextWrapping = TextWrapping.Wrap;
      panel.Children.Add(transferInfo);

      var bottom=new System.Windows.Controls.Grid {
        Margin=new Thickness(24,12,24,20)
      };
      bottom.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width=new GridLength(1,GridUnitType.Star) });
      bottom.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width=new GridLength(145) });
      bottom.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width=new GridLength(190) });
      System.Windows.Controls.Grid.SetRow(bottom,2);
      root.Children.Add(bottom);
      var later=MakeButton(required?"关闭窗口":"稍后再说",ColorBrush("#2A3C63"));
      later.Click += delegate { Close(); };
      System.Windows.Controls.Grid.SetColumn(later,1);
      bottom.Children.Add(later);
      download=MakeButton("一键更新并安装",ColorBrush("#5864DF"));
      download.Margin=new Thickness(10,0,0,0);
      // One button drives both stages: if a verified download failed to install, clicking again
      // retries the install with the same file instead of downloading again.
      download.Click += delegate { if (verifiedPath != null) BeginInstall(); else BeginDownload(); };
      System.Windows.Controls.Grid.SetColumn(download,2);
      bottom.Children.Add(download);
    }
    static Brush ColorBrush(string value) {
      return (Brush)new BrushConverter().ConvertFromString(value);
    }
    static TextBlock Txt(string text,double size,Brush fg,bool bold) {
      return new TextBlock {
        Text=text, FontSize=size, Foreground=fg,
        FontWeight=bold?FontWeights.Bold:FontWeights.Normal,
        VerticalAlignment=System.Windows.VerticalAlignment.Center,
        TextWrapping=TextWrapping.Wrap
      };
    }
    static Button MakeButton(string text,Brush bg) {
      return WpfLoginWindow.MakeButton(text,bg,System.Windows.Media.Brushes.White,false);
    }
    /// <summary>
    /// Runs on the UI thread: checks that the helper exists before fetching anything, switches the
    /// UI into download mode, then hands the network work to a pool thread.
    /// </summary>
    void BeginDownload() {
      if (downloading) return;
      string helperSource = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOLTANORUpdater.exe");
      // Without the helper the installer could not be applied, so the download is refused up
      // front.
      if (!File.Exists(helperSource)) {
        state.Text = "当前登录器缺少自动更新助手。请从官网安装一次新客户端，之后即可一键自动更新。";
        state.Foreground = ColorBrush("#FFC4CB");
        return;
      }
      downloading = true;
      // Clearing any earlier verified path makes a failed retry fall back to downloading.
      verifiedPath = null;
      download.IsEnabled = false;
      state.Text = "正在连接下载服务器…";
      state.Foreground = ColorBrush("#A5BBDE");
      progressBar.Visibility = Visibility.Visible;
      progressBar.IsIndeterminate = true;
      progressBar.Value = 0;
      transferInfo.Visibility = Visibility.Visible;
      transferInfo.Text = "准备下载更新包";
      // Captured here because the worker thread must not touch controls directly; every UI change
      // below is posted through this dispatcher.
      System.Windows.Threading.Dispatcher ui = Dispatcher;
      ThreadPool.QueueUserWorkItem(delegate {
        string result = null; string error = null;
        try {
          LogUpdate("开始下载并校验 Windows 安装程序 " + release.Version);
          result = DownloadVerified(delegate(long received,long expected) {
            try {
              ui.BeginInvoke((Action)delegate {
                // Progress posts can arrive after the window has closed or after the result post
                // has reset the flag, and those are dropped.
                if (!IsLoaded || !downloading) return;
                // A known length makes the bar determinate: 3,145,728 of 12,582,912 bytes gives 25
                // and shows "3.0 / 12.0 MB · 25%". An unknown length (-1) keeps the bar spinning
                // and shows only the bytes received.
                if (expected > 0) {
                  progressBar.IsIndeterminate = false;
                  progressBar.Value = Math.Min(100,received * 100.0 / expected);
                  transferInfo.Text = FormatMB(received) + " / " + FormatMB(expected)
                    + " MB  ·  " + progressBar.Value.ToString("0") + "%";
                  if (received >= expected) state.Text = "文件传输完成，正在校验 SHA256 并保存…";
                } else {
                  progressBar.IsIndeterminate = true;
                  transferInfo.Text = "已下载 " + FormatMB(received) + " MB";
                }
              });
            } catch (Exception ex) {
              LogUpdate("进度通知失败：" + ex.GetType().Name);
            }
          });
          LogUpdate("下载与 SHA256 校验成功：" + result);
        } catch (Exception ex) {
          // Only the message reaches the UI; the exception type is kept in the log.
          error = ex.Message;
          LogUpdate("下载失败：" + ex.GetType().Name + " / " + ex.Message);
        }
        try {
          ui.BeginInvoke((Action)delegate {
            // If the window has already closed, the result is discarded and no verified path is
            // stored.
            if (!IsLoaded) return;
            downloading = false;
            download.IsEnabled = true;
            progressBar.IsIndeterminate = false;
            if (error == null) {
              verifiedPath = result;
              progressBar.Value = 100;
              state.Text = "SHA256 校验成功，正在启动自动安装助手…";
              state.Foreground = ColorBrush("#83F0C2");
              transferInfo.Text = "安装包：" + Path.GetFileName(result);
              download.Content = "正在安装…";
              // Installation starts straight away on success; if it fails, the button stays
              // enabled and the stored path lets a click retry it.
              BeginInstall();
            } else {
              state.Text = "下载失败：" + error;
              state.Foreground = ColorBrush("#FFC4CB");
              transferInfo.Text = "详细日志：%LOCALAPPDATA%\\IxmeRa\\Updates\\update-download.log";
              download.Content = "重试下载";
            }
          });
        } catch (Exception ex) {
          LogUpdate("结果通知失败：" + ex.GetType().Name);
        }
      });
    }

    /// <summary>
    /// Converts bytes to mebibytes with one decimal, so 5,767,168 bytes becomes "5.5".
    /// </summary>
    static string FormatMB(long bytes) {
      return (bytes / 1048576.0).ToString("0.0");
    }

    /// <summary>
    /// Appends a timestamped line to the update log, emptying the file first once it has grown past
    /// 128 KiB; any IO failure is swallowed so logging cannot interrupt the update flow.
    /// </summary>
    static void LogUpdate(string message) {
      try {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"IxmeRa","Updates");
        Directory.CreateDirectory(dir);
        string file=Path.Combine(dir,"update-download.log");
        if (File.Exists(file) && new FileInfo(file).Length > 128*1024) File.WriteAllText(file,"");
        File.AppendAllText(file,DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+" "+message+Environment.NewLine);
      } catch {}
    }

    /// <summary>
    /// Lets a previously downloaded installer be reused when the file exists, is non-empty, fits
    /// the size limit and hashes to the release's SHA256; the uppercase hex digest is compared
    /// case-insensitively.
    /// </summary>
    bool ExistingPackageIsValid(string file) {
      if (!File.Exists(file)) return false;
      FileInfo info = new FileInfo(file);
      if (info.Length <= 0 || info.Length > MaxPackageBytes) return false;
      using (FileStream stream = File.OpenRead(file))
      using (SHA256 sha=SHA256.Create()) {
        string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
        return String.Equals(actual,release.Sha256,StringComparison.OrdinalIgnoreCase);
      }
    }

    /// <summary>
    /// Runs on the worker thread and either returns the path of a verified installer or throws;
    /// report receives (received, expected), with expected -1 when the server sends no length.
    /// </summary>
    string DownloadVerified(Action<long,long> report) {
      Uri uri = new Uri(release.DownloadUrl,UriKind.Absolute);
      // Only HTTPS URLs without embedded credentials are accepted, and the path must end in .exe;
      // a relative URL already fails in the Uri constructor.
      if (uri.Scheme != Uri.UriSchemeHttps || !String.IsNullOrEmpty(uri.UserInfo))
        throw new InvalidOperationException("更新安装程序必须通过 HTTPS 下载");
      if (!uri.AbsolutePath.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))
        throw new InvalidOperationException("后台更新链接不是 EXE 安装程序，请管理员发布新安装包");
      string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"IxmeRa","Updates");
      Directory.CreateDirectory(dir);
      string fileName="TallaZo-Setup-"+release.Version+".exe";
      string final=Path.Combine(dir,fileName);
      // A matching cached file skips the network, and reporting (size, size) drives the bar
      // straight to 100%.
      if (ExistingPackageIsValid(final)) {
        long size = new FileInfo(final).Length;
        report(size,size);
        return final;
      }

      // A unique temporary name opened with CreateNew keeps a partial download from ever sitting
      // at the final name.
      string temp=Path.Combine(dir,".download-"+Guid.NewGuid().ToString("N")+".tmp");
      try {
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create(uri);
        // Redirects are not followed, so a 3xx answer reaches the status check and fails it; 4xx
        // and 5xx answers make GetResponse throw.
        request.AllowAutoRedirect=false; request.Method="GET";
        request.Timeout=20000; request.ReadWriteTimeout=60000;
        request.UserAgent="TallaZo/3.2.1";
        using (HttpWebResponse response=(HttpWebResponse)request.GetResponse()) {
          if (response.StatusCode != HttpStatusCode.OK)
            throw new InvalidOperationException("服务器未返回可下载文件（HTTP "+(int)response.StatusCode+"）");
          // ContentLength is -1 when unknown, so this early check only rejects an advertised
          // oversize; the read loop enforces the limit for every response.
          if (response.ContentLength > MaxPackageBytes)
            throw new InvalidOperationException("更新包超出大小限制");
          long expected=response.ContentLength;
          using (Stream source=response.GetResponseStream())
          using (FileStream output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
          using (SHA256 sha=SHA256.Create()) {
            byte[] buffer=new byte[32768]; long total=0; long lastReport=0; DateTime lastTime=DateTime.MinValue;
            report(0,expected);
            int n;
            while ((n=source.Read(buffer,0,buffer.Length))>0) {
              total += n;
              if (total > MaxPackageBytes) throw new InvalidOperationException("更新包超出大小限制");
              output.Write(buffer,0,n);
              // Hashing each block as it is written avoids a second pass over the file.
              sha.TransformBlock(buffer,0,n,null,0);
              // Throttles progress to every 512 KiB (16 reads of the 32 KiB buffer) or once a
              // second; because lastTime starts at MinValue, the first block reports at once.
              if (total-lastReport >= 512*1024 || (DateTime.UtcNow-lastTime).TotalSeconds >= 1) {
                report(total,expected); lastReport=total; lastTime=DateTime.UtcNow;
              }
            }
            // Against a known length, a short or overlong body is rejected before the hash is
            // compared.
            if (expected >= 0 && total != expected)
              throw new InvalidOperationException("下载不完整：实际 "+total+" 字节，期望 "+expected+" 字节");
            // An empty final block completes the incremental hash so that sha.Hash can be read.
            sha.TransformFinalBlock(new byte[0],0,0);
            string actual=BitConverter.ToString(sha.Hash).Replace("-","");
            if (!String.Equals(actual,release.Sha256,StringComparison.OrdinalIgnoreCase))
              throw new InvalidOperationException("SHA256 校验不匹配，请检查服务端发布文件");
            // Flush(true) also asks the OS to write its buffers to disk before the file is
            // renamed.
            output.Flush(true);
            report(total,total);
          }
        }
        // File.Move fails when the destination exists, so an older or corrupt copy with the same
        // version name is removed first.
        if (File.Exists(final)) File.Delete(final);
        File.Move(temp,final);
        return final;
      } finally {
        // After a successful move the temp name no longer exists; on failure this removes the
        // partial file, and a cleanup error is only logged so it does not replace the original
        // exception.
        try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception ex) {
          LogUpdate("清理临时文件失败："+ex.GetType().Name);
        }
      }
    }

    /// <summary>
    /// Re-checks the package on disk, then launches the updater helper and ends this process; on
    /// any failure the window stays open with a retry button.
    /// </summary>
    void BeginInstall() {
      if (String.IsNullOrEmpty(verifiedPath) || !File.Exists(verifiedPath)) {
        verifiedPath = null;
        download.IsEnabled = true;
        download.Content = "重新下载更新";
        state.Text = "更新包不存在，请重新下载。";
        return;
      }
      try {
        string helperSource = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOLTANORUpdater.exe");
        if (!File.Exists(helperSource))
          throw new FileNotFoundException("当前版本缺少自动更新助手", helperSource);
        string updateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          "IxmeRa", "Updates");
        // The helper runs from a fresh runner folder rather than from the application directory
        // whose path it is given.
        string runnerDir = Path.Combine(updateRoot, "runner-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(runnerDir);
        string helper = Path.Combine(runnerDir, "SOLTANORUpdater.exe");
        File.Copy(helperSource, helper, true);
        string request = Path.Combine(updateRoot, "install-" + Guid.NewGuid().ToString("N") + ".req");
        string appDir = AppDomain.CurrentDomain.BaseDirectory;
        // The request file lines are, in order: a format tag, the full package path, the expected
        // SHA256, the full application directory, the launcher executable name, and this process's
        // id written with invariant digits.
        string[] payload = new string[] {
          "SOLTANOR-UPDATE-EXE-1", Path.GetFullPath(verifiedPath), release.Sha256,
          Path.GetFullPath(appDir), "SOLTANORLauncher.exe", Process.GetCurrentProcess().Id
            .ToString(CultureInfo.InvariantCulture)
        };
        File.WriteAllLines(request, payload, Encoding.UTF8);
        // The request path is quoted so that spaces in the local application data path survive as
        // a single argument.
        Process.Start(new ProcessStartInfo(helper, "--apply \"" + request + "\"") {
          WorkingDirectory = runnerDir, UseShellExecute = true
        });
        LogUpdate("独立更新助手已启动，旧登录器准备退出。");
        state.Text = "更新助手已启动，正在关闭旧登录器并安装新版本…";
        // Shutting down the whole application ends the launcher; without an Application instance,
        // only this window closes.
        if (Application.Current != null) Application.Current.Shutdown(); else Close();
      } catch (Exception ex) {
        // The full exception, including its stack trace, goes to the log, while the UI shows just
        // the message.
        LogUpdate("自动安装助手启动失败：" + ex);
        state.Text = "自动安装未启动：" + ex.Message + "。可以点击下方按钮重试。";
        state.Foreground = ColorBrush("#FFC4CB");
        download.Content = "重试自动安装";
        download.IsEnabled = true;
      }
    }
  }
}
