using System;

namespace QuareVo
{
    internal static class LauncherInfo
    {
        public const string CurrentVersion = "3.2.1";

        // 更新信息放在内容服务器上，地址来自 launcher.config.json 的 contentBaseUrl；未配置时不检查更新。
        public static string UpdateInfoUrl
        {
            get
            {
                string contentBaseUrl = Store.LoadConfig().ContentBaseUrl;
                return string.IsNullOrWhiteSpace(contentBaseUrl) ? "" : contentBaseUrl.Trim().TrimEnd('/') + "/update.json";
            }
        }
    }
}
