using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace QuareVo
{
    /// <summary>
    /// Checks for the bundled core only; this class never fetches or copies it.
    /// </summary>
    internal static class SoltanorEasyTierPackage
    {
        // EasyTier 核心随安装程序放在登录器目录的 network 子目录；登录器不下载、不替换可执行文件。
        public static string EnsureInstalled(Action<string> status)
        {
            if (status != null) status("正在检查 EasyTier 组网组件...");
            string core = Path.Combine(Store.AppDirectory, "network", "easytier-core.exe");
            if (!File.Exists(core))
                throw new InvalidOperationException("缺少 EasyTier 组网组件（network\\easytier-core.exe），请使用最新安装程序修复安装。");
            // An absolute path is returned even when the application directory is relative.
            return Path.GetFullPath(core);
        }
    }

    internal static class SoltanorPlayerSetup
    {
        // 公共组网节点列表与后台 bootstrap 的 peers 同一格式，放在内容服务器的 peers.json。
        public static Dictionary<string, object> GetPublicPeerConfig()
        {
            string contentBaseUrl = Store.LoadConfig().ContentBaseUrl;
            if (string.IsNullOrWhiteSpace(contentBaseUrl))
                throw new InvalidOperationException("launcher.config.json 未配置 contentBaseUrl，无法获取公共组网节点列表。");
            Dictionary<string, object> data;
            try
            {
                TimeoutWebClient client = new TimeoutWebClient();
                client.Encoding = Encoding.UTF8;
                // Trailing slashes are trimmed so a base URL ending in '/' doesn't produce
                // '//peers.json'.
                data = Store.ParseJson(client.DownloadString(contentBaseUrl.Trim().TrimEnd('/') + "/peers.json")) as Dictionary<string, object>;
            }
            catch (Exception ex)
            {
                // Any download or parse failure is rethrown with only the inner message kept.
                throw new InvalidOperationException("无法读取公共组网节点列表：" + ex.Message);
            }
            // The 'as' cast gives null when the top-level JSON value is not an object.
            if (data == null) throw new InvalidOperationException("公共组网节点列表格式无效。");
            return data;
        }
    }
}
