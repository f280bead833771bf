using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.Compression;


namespace QuareVo
{
    internal static class Program
    {
        /// <summary>
        /// Declared without an EntryPoint, so it binds by name; on systems where shcore.dll or the
        /// export is absent, the call throws and ConfigureDpi falls back to the older user32 call.
        /// </summary>
        [DllImport("shcore.dll")]
        private static extern int SetProcessDpiAwareness(int value);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main(string[] args)
        {
            // Every failure below, including one from the login API or from constructing the main
            // form, reaches the single catch, which shows the message and exits with code 1.
            try
            {
                ConfigureDpi();
                // The network settings must be applied before OnlineUpdate or the login API make
                // any request, so this runs before either of them.
                ConfigureNetwork();
                // The self-test runs before EnableVisualStyles and before the mutex, so it can run
                // while a normal launcher instance is open.
                if (args.Length > 0 && args[0] == "--self-test")
                {
                    SelfTest.Run();
                    return;
                }

                // EnableVisualStyles and the text rendering default must be set before any window
                // is created, which is why they come ahead of the preview, the message boxes and
                // the dialogs.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                if (args.Length > 0 && args[0] == "--render-preview")
                {
                    // Without a second argument, the preview image is written to
                    // launcher-preview.png in the application directory.
                    string output = args.Length > 1 ? args[1] : Path.Combine(Store.AppDirectory, "launcher-preview.png");
                    PreviewRenderer.Render(output);
                    return;
                }

                bool createdNew;
                // The mutex stays owned for the whole using block, so the lock is held until
                // Application.Run returns and the main form closes.
                using (Mutex mutex = new Mutex(true, "QuareVoSingleInstance", out createdNew))
                {
                    if (!createdNew)
                    {
                        MessageBox.Show("登录器已经在运行。", "星港", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // The update check runs only after this process owns the mutex. When it
                    // returns false, the launcher exits quietly, because UpdateDialog has already
                    // explained why.
                    if (!OnlineUpdate.EnsureAllowedToRun())
                    {
                        return;
                    }

                    LauncherConfig config = Store.LoadConfig();
                    SoltanorApi api = new SoltanorApi(config.ApiBaseUrl);
                    SoltanorSession session = null;
                    // Cancelling or closing the login dialog, or getting OK without a session,
                    // ends the program. If CheckLogin throws, a warning is shown and the dialog
                    // opens again.
                    while (session == null)
                    {
                        SoltanorSession loginSession;
                        using (SoltanorLoginDialog login = new SoltanorLoginDialog(api, true))
                        {
                            if (login.ShowDialog() != DialogResult.OK || login.Session == null)
                            {
                                return;
                            }
                            loginSession = login.Session;
                        }

                        try
                        {
                            // session is assigned only after CheckLogin succeeds, so the loop
                            // cannot leave with an unverified session.
                            api.CheckLogin(loginSession);
                            session = loginSession;
                        }
                        catch (Exception checkError)
                        {
                            MessageBox.Show("账号验证失败，请重新登录：" + checkError.Message, "星港", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }

                    Application.Run(new LauncherForm(session));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "星港", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Both calls are best effort: a failure at either level is ignored and the process keeps
        /// the default DPI behaviour.
        /// </summary>
        private static void ConfigureDpi()
        {
            try
            {
                // A value of 2 asks shcore for per-monitor DPI awareness.
                SetProcessDpiAwareness(2);
            }
            catch
            {
                try
                {
                    SetProcessDPIAware();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Turning off Expect100Continue stops requests that carry a body from waiting for a
        /// 100-Continue reply. SecurityProtocol is set to TLS 1.2 alone, replacing whatever
        /// protocol set was enabled before.
        /// </summary>
        private static void ConfigureNetwork()
        {
            try
            {
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Holds the default values. Store.LoadConfig replaces each field only when the JSON file
    /// supplies a usable value for it.
    /// </summary>
    internal sealed class LauncherConfig
    {
        public string ServerName = "星港 FiveM";
        public string ApiBaseUrl = "http://127.0.0.1:8765";
        public string ContentBaseUrl = "";
        public string WebsiteUrl = "https://community.example/";
        public string KookUrl = "https://kook.example/invite";
        public string Announcement = "欢迎来到星港。请填写真实的 FiveM 服务器地址。";
        public string[] Rules = new string[] {
            "进入服务器后请遵守社区规则和 RP 规范。",
            "遇到问题可通过官网或 KOOK 联系管理员。"
        };
        public string AccentColor = "#7767a2";
        /// <summary>
        /// The default of 5 is also used when the file gives zero, a negative number or a value
        /// that is not a number (see Store.GetInt).
        /// </summary>
        public int CarouselIntervalSeconds = 5;
        public AdItem[] Ads = new AdItem[] {
            new AdItem { Image = "assets/ads/ad1.png", Title = "星港欢迎你", Subtitle = "专属 FiveM Roleplay 登录器", LinkUrl = "https://community.example/" },
            new AdItem { Image = "assets/ads/ad2.png", Title = "加入 KOOK 社区", Subtitle = "获取公告、活动和客服支持", LinkUrl = "https://kook.example/invite" }
        };
    }

    internal sealed class AdItem
    {
        public string Image = "";
        public string Title = "";
        public string Subtitle = "";
        public string LinkUrl = "";
    }

    /// <summary>
    /// Reads and writes launcher.config.json with JavaScriptSerializer. Reads are forgiving: every
    /// missing, null, blank or unconvertible value falls back to the LauncherConfig default.
    /// </summary>
    internal static class Store
    {
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        public static string AppDirectory
        {
            // BaseDirectory is the executable's folder, so the config file is found there whatever
            // the current working directory is.
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string ConfigPath
        {
            get { return Path.Combine(AppDirectory, "launcher.config.json"); }
        }

        public static LauncherConfig LoadConfig()
        {
            LauncherConfig config = new LauncherConfig();
            // A missing file is not an error; the defaults are returned and no file is created.
            if (!File.Exists(ConfigPath))
            {
                return config;
            }

            // Any read or parse failure, such as malformed JSON or a locked file, discards the
            // whole file and returns all defaults.
            try
            {
                Dictionary<string, object> data = ReadDictionary(ConfigPath);
                return new LauncherConfig
                {
                    ServerName = GetString(data, "serverName", config.ServerName),
                    ApiBaseUrl = GetString(data, "apiBaseUrl", config.ApiBaseUrl),
                    ContentBaseUrl = GetString(data, "contentBaseUrl", config.ContentBaseUrl),
                    WebsiteUrl = GetString(data, "websiteUrl", config.WebsiteUrl),
                    KookUrl = GetString(data, "kookUrl", GetString(data, "discordUrl", config.KookUrl)),
                    Announcement = GetString(data, "announcement", config.Announcement),
                    AccentColor = GetString(data, "accentColor", config.AccentColor),
                    CarouselIntervalSeconds = GetInt(data, "carouselIntervalSeconds", config.CarouselIntervalSeconds),
                    Rules = GetStringArray(data, "rules", config.Rules),
                    Ads = GetAdItems(data, "ads", config.Ads)
                };
            }
            catch
            {
                return config;
            }
        }

        /// <summary>
        /// Writes every field, including the defaults, under the same camelCase keys that
        /// LoadConfig reads, and replaces the whole file. discordUrl is never written.
        /// </summary>
        public static void SaveConfig(LauncherConfig config)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["serverName"] = config.ServerName;
            data["apiBaseUrl"] = config.ApiBaseUrl;
            data["contentBaseUrl"] = config.ContentBaseUrl;
            data["websiteUrl"] = config.WebsiteUrl;
            data["kookUrl"] = config.KookUrl;
            data["announcement"] = config.Announcement;
            data["rules"] = config.Rules;
            data["accentColor"] = config.AccentColor;
            data["carouselIntervalSeconds"] = config.CarouselIntervalSeconds;
            data["ads"] = BuildAdDictionaries(config.Ads);

            WriteDictionary(ConfigPath, data);
        }

        /// <summary>
        /// JavaScriptSerializer returns a Dictionary&lt;string, object&gt; for a JSON object and an
        /// object[] for a JSON array; callers cast the result and treat anything else as absent.
        /// </summary>
        public static object ParseJson(string json)
        {
            return Serializer.DeserializeObject(json);
        }

        private static Dictionary<string, object> ReadDictionary(string path)
        {
            string json = File.ReadAllText(path, Encoding.UTF8);
            object data = Serializer.DeserializeObject(json);
            Dictionary<string, object> result = data as Dictionary<string, object>;
            // A file whose top level is an array or a scalar reads as an empty map, so every field
            // keeps its default.
            if (result == null)
            {
                return new Dictionary<string, object>();
            }
            return result;
        }

        private static void WriteDictionary(string path, Dictionary<string, object> data)
        {
            string json = Serializer.Serialize(data);
            // UTF8Encoding(false) writes UTF-8 without a byte order mark, and the same encoding is
            // used for reading.
            File.WriteAllText(path, PrettyJson(json), new UTF8Encoding(false));
        }

        /// <summary>
        /// Re-indents compact serializer output by two spaces per level. Structural characters
        /// count only outside string literals, and a backslash inside a string marks the next
        /// character as literal, so an escaped quote does not end the string. For example,
        /// {"a":[1,2]} becomes four-space-indented 1 and 2 lines inside a two-space-indented "a": [
        /// block.
        /// </summary>
        private static string PrettyJson(string json)
        {
            StringBuilder builder = new StringBuilder();
            int indent = 0;
            bool quote = false;
            bool escaped = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (escaped)
                {
                    builder.Append(c);
                    escaped = false;
                    continue;
                }
                if (c == '\\' && quote)
                {
                    builder.Append(c);
                    escaped = true;
                    continue;
                }
                if (c == '"')
                {
                    quote = !quote;
                    builder.Append(c);
                    continue;
                }
                if (!quote && (c == '{' || c == '['))
                {
                    builder.Append(c);
                    builder.AppendLine();
                    indent++;
                    builder.Append(new string(' ', indent * 2));
                    continue;
                }
                if (!quote && (c == '}' || c == ']'))
                {
                    builder.AppendLine();
                    indent--;
                    builder.Append(new string(' ', indent * 2));
                    builder.Append(c);
                    continue;
                }
                if (!quote && c == ',')
                {
                    builder.Append(c);
                    builder.AppendLine();
                    builder.Append(new string(' ', indent * 2));
                    continue;
                }
                if (!quote && c == ':')
                {
                    builder.Append(": ");
                    continue;
                }
                builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// A value that converts to an empty or whitespace-only string is treated as absent, so a
        /// config file cannot set a field to blank.
        /// </summary>
        private static string GetString(Dictionary<string, object> data, string key, string fallback)
        {
            if (!data.ContainsKey(key) || data[key] == null)
            {
                return fallback;
            }
            string value = Convert.ToString(data[key]);
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        private static bool GetBool(Dictionary<string, object> data, string key, bool fallback)
        {
            if (!data.ContainsKey(key) || data[key] == null)
            {
                return fallback;
            }
            try
            {
                return Convert.ToBoolean(data[key]);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Convert.ToInt32 rounds non-integer numbers (3.7 becomes 4) and parses numeric strings. A
        /// string that is not a number throws and falls back, and any result of zero or less is
        /// rejected as well.
        /// </summary>
        private static int GetInt(Dictionary<string, object> data, string key, int fallback)
        {
            if (!data.ContainsKey(key) || data[key] == null)
            {
                return fallback;
            }
            try
            {
                int value = Convert.ToInt32(data[key]);
                return value <= 0 ? fallback : value;
            }
            catch
            {
                return fallback;
            }
        }

        private static string[] GetStringArray(Dictionary<string, object> data, string key, string[] fallback)
        {
            if (!data.ContainsKey(key) || data[key] == null)
            {
                return fallback;
            }
            // Both list shapes are accepted. A value that is neither, such as a single string,
            // leaves the result empty.
            ArrayList list = data[key] as ArrayList;
            object[] array = data[key] as object[];
            List<string> result = new List<string>();
            if (list != null)
            {
                foreach (object item in list)
                {
                    result.Add(Convert.ToString(item));
                }
            }
            else if (array != null)
            {
                foreach (object item in array)
                {
                    result.Add(Convert.ToString(item));
                }
            }
            // An empty result, whether from [] or from a non-array value, returns the fallback, so
            // the default rules cannot be cleared through the file.
            return result.Count == 0 ? fallback : result.ToArray();
        }

        private static AdItem[] GetAdItems(Dictionary<string, object> data, string key, AdItem[] fallback)
        {
            if (!data.ContainsKey(key) || data[key] == null)
            {
                return fallback;
            }
            ArrayList list = data[key] as ArrayList;
            object[] array = data[key] as object[];
            List<AdItem> result = new List<AdItem>();
            if (list != null)
            {
                foreach (object item in list)
                {
                    AddAdItem(result, item);
                }
            }
            else if (array != null)
            {
                foreach (object item in array)
                {
                    AddAdItem(result, item);
                }
            }
            // Ads follow the same rule: if no entry turns into an AdItem, the default ads are
            // kept.
            return result.Count == 0 ? fallback : result.ToArray();
        }

        private static void AddAdItem(List<AdItem> ads, object item)
        {
            // An entry that is not a JSON object is skipped without affecting the rest. Fields
            // missing from an object become empty strings.
            Dictionary<string, object> map = item as Dictionary<string, object>;
            if (map == null)
            {
                return;
            }
            ads.Add(new AdItem
            {
                Image = GetString(map, "image", ""),
                Title = GetString(map, "title", ""),
                Subtitle = GetString(map, "subtitle", ""),
                LinkUrl = GetString(map, "linkUrl", "")
            });
        }

        /// <summary>
        /// Turns each ad into a map with the same keys AddAdItem reads back. A null array produces
        /// an empty JSON array.
        /// </summary>
        private static object[] BuildAdDictionaries(AdItem[] ads)
        {
            List<object> result = new List<object>();
            if (ads == null)
            {
                return result.ToArray();
            }
            for (int i = 0; i < ads.Length; i++)
            {
                Dictionary<string, object> item = new Dictionary<string, object>();
                item["image"] = ads[i].Image;
                item["title"] = ads[i].Title;
                item["subtitle"] = ads[i].Subtitle;
                item["linkUrl"] = ads[i].LinkUrl;
                result.Add(item);
            }
            return result.ToArray();
        }
    }

    internal static class FiveM
    {
        /// <summary>
        /// Looks in three places in order: the merged HKEY_CLASSES_ROOT view, the current user's
        /// Software\Classes and the machine's Software\Classes. Any registry exception, such as
        /// denied access, is reported as not registered.
        /// </summary>
        public static bool IsProtocolRegistered()
        {
            try
            {
                if (RegistryHasFiveMProtocol(Microsoft.Win32.Registry.ClassesRoot)) return true;
                using (Microsoft.Win32.RegistryKey current = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Classes"))
                {
                    if (RegistryHasFiveMProtocol(current)) return true;
                }
                using (Microsoft.Win32.RegistryKey machine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Classes"))
                {
                    return RegistryHasFiveMProtocol(machine);
                }
            }
            catch
            {
                return false;
            }
        }

        private static bool RegistryHasFiveMProtocol(Microsoft.Win32.RegistryKey root)
        {
            if (root == null) return false;
            using (Microsoft.Win32.RegistryKey key = root.OpenSubKey("fivem"))
            {
                if (key == null) return false;
                object urlProtocol = key.GetValue("URL Protocol");
                using (Microsoft.Win32.RegistryKey command = key.OpenSubKey("shell\\open\\command"))
                {
                    // A fivem key counts as registered if it has either the URL Protocol value or
                    // a shell\open\command subkey; it does not need both.
                    return urlProtocol != null || command != null;
                }
            }
        }

        public static void LaunchJoinFromDesktopShell(string url)
        {
            Uri parsed;
            // The URL becomes a raw command-line argument, so a quote or a line break would change
            // how Explorer splits it. Only absolute fivem URLs in the connect form are allowed
            // through.
            if (string.IsNullOrWhiteSpace(url)
                || url.IndexOfAny(new[] { '\r', '\n', '"' }) >= 0
                || !Uri.TryCreate(url, UriKind.Absolute, out parsed)
                || !parsed.Scheme.Equals("fivem", StringComparison.OrdinalIgnoreCase)
                || !url.StartsWith("fivem://connect/", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("FiveM 连接地址无效，不能启动游戏。");
            }
            if (!IsProtocolRegistered())
            {
                throw new InvalidOperationException("系统未注册 fivem:// 协议，请先正常安装并启动一次 FiveM。");
            }
            // This only checks that some explorer process exists, in any session; it does not
            // check which user owns it.
            if (Process.GetProcessesByName("explorer").Length == 0)
            {
                throw new InvalidOperationException("没有检测到 Windows 桌面 Explorer 进程。请登录 Windows 桌面后再启动星港。");
            }
            string explorerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            if (!File.Exists(explorerPath))
            {
                throw new InvalidOperationException("找不到 Windows explorer.exe，无法将 FiveM 启动请求交给桌面外壳。");
            }
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = explorerPath;
            start.Arguments = url;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.ErrorDialog = false;
            // Disposing the Process only releases the handle; the started Explorer keeps running.
            using (Process process = Process.Start(start))
            {
                if (process == null)
                {
                    throw new InvalidOperationException("Windows 桌面外壳没有接受 FiveM 启动请求。");
                }
            }
        }

        public static string BuildJoinUrl(string address)
        {
            string value = address == null ? "" : address.Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }
            if (value.StartsWith("fivem://", StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
            Match joinMatch = Regex.Match(value, "cfx\\.re/join/([A-Za-z0-9]+)", RegexOptions.IgnoreCase);
            if (joinMatch.Success)
            {
                return "fivem://connect/cfx.re/join/" + joinMatch.Groups[1].Value;
            }
            // A bare run of 4 to 12 letters and digits is taken as a join code; anything with a
            // dot or colon falls through to the host rules.
            if (Regex.IsMatch(value, "^[A-Za-z0-9]{4,12}$") && !Regex.IsMatch(value, "[:\\.]"))
            {
                return "fivem://connect/cfx.re/join/" + value;
            }
            if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Uri uri = new Uri(value);
                    string host = uri.Host;
                    if (!uri.IsDefaultPort)
                    {
                        host += ":" + uri.Port;
                    }
                    return "fivem://connect/" + host;
                }
                catch
                {
                    return "fivem://connect/" + value;
                }
            }
            return "fivem://connect/" + value;
        }

        public static string GetDirectHttpBase(string address)
        {
            string value = address == null ? "" : address.Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }
            if (value.StartsWith("fivem://connect/", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring("fivem://connect/".Length);
            }
            if (Regex.IsMatch(value, "cfx\\.re/join/", RegexOptions.IgnoreCase) || (Regex.IsMatch(value, "^[A-Za-z0-9]{4,12}$") && !Regex.IsMatch(value, "[:\\.]")))
            {
                return "";
            }
            if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return value.TrimEnd('/');
            }
            return "http://" + value.TrimEnd('/');
        }
    }

    /// <summary>
    /// WebClient has no timeout setting of its own, so this override stamps TimeoutMilliseconds on
    /// every request it creates. The field must be set before the download call to take effect.
    /// </summary>
    internal sealed class TimeoutWebClient : WebClient
    {
        public int TimeoutMilliseconds = 5000;

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = TimeoutMilliseconds;
            return request;
        }
    }

    /// <summary>
    /// Filled by OnlineUpdate.TryFetchUpdateInfo from the manifest's camelCase keys. Missing or
    /// blank values stay empty and ForceUpdate stays false.
    /// </summary>
    internal sealed class UpdateInfo
    {
        public string LatestVersion = "";
        public string MinimumVersion = "";
        public bool ForceUpdate;
        public string DownloadUrl = "";
        public string Changelog = "";
        public string Sha256 = "";
    }

    internal static class OnlineUpdate
    {
        /// <summary>
        /// Returns whether the launcher may continue. A missing manifest URL, a network error or an
        /// unreadable manifest all mean yes, so a failing update server never blocks startup.
        /// </summary>
        public static bool EnsureAllowedToRun()
        {
            UpdateInfo info = TryFetchUpdateInfo();
            if (info == null)
            {
                return true;
            }

            bool hasNewVersion = CompareVersions(info.LatestVersion, LauncherInfo.CurrentVersion) > 0;
            // A blank MinimumVersion never makes an update required.
            bool belowMinimum = !string.IsNullOrWhiteSpace(info.MinimumVersion) && CompareVersions(LauncherInfo.CurrentVersion, info.MinimumVersion) < 0;
            // ForceUpdate alone does not require anything; it applies only when a newer version
            // exists. Example: current 1.2, latest 1.3, minimum 1.0, force off gives an optional
            // dialog; with force on, or with a minimum of 1.3, the dialog is required.
            bool required = belowMinimum || (info.ForceUpdate && hasNewVersion);

            if (!hasNewVersion && !required)
            {
                return true;
            }

            using (UpdateDialog dialog = new UpdateDialog(info, required))
            {
                DialogResult result = dialog.ShowDialog();
                if (result == DialogResult.Yes)
                {
                    OpenDownloadUrl(info.DownloadUrl);
                }
                // When the update is required, this returns false whatever the user chose, even
                // after opening the download. When it is optional, only Abort blocks, and that
                // result is assigned only in required mode, so Download, Later and closing the
                // window all continue.
                return !required && result != DialogResult.Abort;
            }
        }

        /// <summary>
        /// Compares part by part, treating missing parts as 0, so "1.2" equals "1.2.0", "1.10" is
        /// newer than "1.9", and a null or blank version counts as 0.
        /// </summary>
        public static int CompareVersions(string left, string right)
        {
            int[] leftParts = ParseVersion(left);
            int[] rightParts = ParseVersion(right);
            int count = Math.Max(leftParts.Length, rightParts.Length);
            for (int i = 0; i < count; i++)
            {
                int l = i < leftParts.Length ? leftParts[i] : 0;
                int r = i < rightParts.Length ? rightParts[i] : 0;
                if (l > r) return 1;
                if (l < r) return -1;
            }
            return 0;
        }

        internal static UpdateInfo TryFetchUpdateInfo()
        {
            if (string.IsNullOrWhiteSpace(LauncherInfo.UpdateInfoUrl))
            {
                return null;
            }

            try
            {
                // A 4-second timeout keeps an unreachable update server from delaying startup for
                // long. Any exception, including a timeout, returns null.
                TimeoutWebClient client = new TimeoutWebClient();
                client.TimeoutMilliseconds = 4000;
                client.Encoding = Encoding.UTF8;
                string json = client.DownloadString(LauncherInfo.UpdateInfoUrl);
                Dictionary<string, object> data = Store.ParseJson(json) as Dictionary<string, object>;
                if (data == null)
                {
                    return null;
                }

                return new UpdateInfo
                {
                    LatestVersion = GetString(data, "latestVersion", ""),
                    MinimumVersion = GetString(data, "minimumVersion", ""),
                    ForceUpdate = GetBool(data, "forceUpdate", false),
                    DownloadUrl = GetString(data, "downloadUrl", ""),
                    Changelog = GetString(data, "changelog", ""),
                    Sha256 = GetString(data, "sha256", "")
                };
            }
            catch
            {
                return null;
            }
        }

        private static int[] ParseVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return new[] { 0 };
            }

            string[] parts = version.Trim().Split('.');
            List<int> values = new List<int>();
            for (int i = 0; i < parts.Length; i++)
            {
                // Only the first run of digits in each dot-separated part counts: "2-beta" reads
                // as 2, and "rc" reads as 0. A digit run too large for int fails TryParse and also
                // becomes 0.
                Match match = Regex.Match(parts[i], "\\d+");
                int value = 0;
                if (match.Success)
                {
                    int.TryParse(match.Value, out value);
                }
                values.Add(value);
            }
            return values.ToArray();
        }

        /// <summary>
        /// Same rules as Store.GetString: a missing, null or whitespace value returns the fallback.
        /// </summary>
        private static string GetString(Dictionary<string, object> data, string key, string fallback)
        {
            if (!data.ContainsKey(key) || data[key] == null)
            {
                return fallback;
            }
            string value = Convert.ToString(data[key]);
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Convert.ToBoolean accepts JSON booleans, numbers (any non-zero value is true) and the
        /// strings "true" and "false"; any other string throws and returns the fallback.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> data, string key, bool fallback)
        {
            if (!data.ContainsKey(key) || data[key] == null)
            {
                return fallback;
            }
            try
            {
                return Convert.ToBoolean(data[key]);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Only absolute http or https URLs are opened, in the default browser through the shell;
        /// any other value is ignored without a message.
        /// </summary>
        internal static void OpenDownloadUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }
            Uri parsed;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out parsed)
                || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
            {
                return;
            }
            Process.Start(new ProcessStartInfo { FileName = parsed.AbsoluteUri, UseShellExecute = true });
        }
    }

    internal sealed class UpdateDialog : Form
    {
        private readonly UpdateInfo info;
        private readonly bool required;

        public UpdateDialog(UpdateInfo updateInfo, bool isRequired)
        {
            info = updateInfo;
            required = isRequired;
            BuildInterface();
        }

        /// <summary>
        /// AutoScaleMode.None, together with equal minimum and maximum sizes, keeps the pixel
        /// layout fixed at 520 by 360 whatever the DPI.
        /// </summary>
        private void BuildInterface()
        {
            Text = required ? "需要更新后继续使用" : "检测到新版本";
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(520, 360);
            MinimumSize = new Size(520, 360);
            MaximumSize = new Size(520, 360);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(246, 247, 251);
            Font = new Font("Microsoft YaHei UI", 10F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            Label title = NewUpdateLabel(required ? "需要更新后继续使用" : "检测到新版本", 28, 24, 464, 34, 16F, FontStyle.Bold, Color.FromArgb(43, 48, 62));
            Controls.Add(title);

            string meta = "当前版本: 3.2.1" + Environment.NewLine +
                "最新版本: " + SafeText(info.LatestVersion) + Environment.NewLine +
                "最低版本: " + SafeText(info.MinimumVersion);
            Label metaLabel = NewUpdateLabel(meta, 30, 74, 460, 72, 10F, FontStyle.Regular, Color.FromArgb(105, 112, 130));
            Controls.Add(metaLabel);

            Label changelogLabel = NewUpdateLabel("更新内容", 30, 152, 460, 24, 10F, FontStyle.Bold, Color.FromArgb(105, 112, 130));
            Controls.Add(changelogLabel);

            TextBox changelog = new TextBox();
            changelog.Multiline = true;
            changelog.ReadOnly = true;
            changelog.BorderStyle = BorderStyle.None;
            changelog.Location = new Point(30, 182);
            changelog.Size = new Size(460, 86);
            changelog.BackColor = Color.White;
            changelog.ForeColor = Color.FromArgb(43, 48, 62);
            changelog.Font = new Font("Microsoft YaHei UI", 9F);
            changelog.Text = string.IsNullOrWhiteSpace(info.Changelog) ? "-" : info.Changelog;
            Controls.Add(changelog);

            Button downloadButton = NewUpdateButton("立即下载", 242, 294, 118, 38, Color.FromArgb(119, 103, 162), Color.White);
            // Each button's DialogResult closes the modal dialog with that result; OnlineUpdate
            // opens the download page when the result is Yes.
            downloadButton.DialogResult = DialogResult.Yes;
            Controls.Add(downloadButton);

            Button cancelButton = NewUpdateButton(required ? "退出" : "稍后再说", 374, 294, 118, 38, Color.FromArgb(240, 242, 248), Color.FromArgb(43, 48, 62));
            // Abort is used only in required mode, which is how OnlineUpdate tells "quit" apart
            // from the optional "later" (Ignore).
            cancelButton.DialogResult = required ? DialogResult.Abort : DialogResult.Ignore;
            Controls.Add(cancelButton);

            // Enter triggers Download and Esc triggers the cancel button, which returns that
            // button's result.
            AcceptButton = downloadButton;
            CancelButton = cancelButton;
        }

        private static string SafeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }

        private static Label NewUpdateLabel(string value, int x, int y, int width, int height, float size, FontStyle style, Color color)
        {
            return new Label
            {
                Text = value,
                Location = new Point(x, y),
                Size = new Size(width, height),
                Font = new Font("Microsoft YaHei UI", size, style),
                ForeColor = color,
                BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// Returns a GlowButton typed as Button. Its state colours depend on how dark the base
        /// colour is: the accent colour (R 119) is below 180 and gets purple hover, press and
        /// border colours plus a gradient, while the light colour (R 240) gets pale shades and
        /// Color.Empty as its gradient.
        /// </summary>
        private static Button NewUpdateButton(string value, int x, int y, int width, int height, Color backColor, Color foreColor)
        {
            return new GlowButton
            {
                Text = value,
                Location = new Point(x, y),
                Size = new Size(width, height),
                BackColor = backColor,
                NormalColor = backColor,
                HoverColor = backColor.R < 180 ? Color.FromArgb(107, 106, 210) : Color.FromArgb(239, 240, 255),
                PressedColor = backColor.R < 180 ? Color.FromArgb(98, 84, 140) : Color.FromArgb(225, 229, 238),
                BorderColor = backColor.R < 180 ? Color.FromArgb(118, 128, 174) : Color.FromArgb(218, 223, 235),
                GradientColor = backColor.R < 180 ? Color.FromArgb(94, 116, 178) : Color.Empty,
                CornerRadius = 12,
                ForeColor = foreColor,
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
        }
    }

    /// <summary>
    /// The fields are read at paint time, but BackColor is copied from StartColor only in the
    /// constructor, so changing StartColor later does not update BackColor.
    /// </summary>
    internal sealed class GradientPanel : Panel
    {
        public Color StartColor = Color.FromArgb(246, 247, 251);
        public Color EndColor = Color.FromArgb(232, 236, 246);
        public float Angle = 30F;

        public GradientPanel()
        {
            // Double buffering lets the full-area gradient repaint without visible flicker during
            // resizes and invalidations.
            DoubleBuffered = true;
            BackColor = StartColor;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The gradient covers the whole client rectangle at Angle degrees, replacing the usual
            // flat background fill, and the brush is disposed after each paint.
            using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, StartColor, EndColor, Angle))
            {
                e.Graphics.FillRectangle(brush, ClientRectangle);
            }
        }
    }

}
