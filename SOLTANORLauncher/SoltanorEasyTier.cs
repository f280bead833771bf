/*
 * Brings up the launcher's EasyTier virtual network so the game can reach its server endpoint, and
 * probes the configured bootstrap peers. Peer lists, network names, secrets and an optional
 * account route policy are read from loosely typed dictionaries and checked strictly before use.
 * Connecting reuses a reachable network when possible; otherwise it starts a separate elevated
 * guard executable, sends it the core arguments over a one-off named pipe, and waits for a READY
 * reply. Two static fields record whether this launcher started the guard and in which mode.
 * Restarting clears them, and the mode must match before a new connect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Management;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using Microsoft.Win32;

namespace QuareVo
{
    internal static class SoltanorEasyTier
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Set only after the guard acknowledges over the pipe and cleared by
        /// RestartLauncherOwnedInstance; volatile because callers may run on different threads.
        /// </summary>
        private static volatile bool guardStartedForThisLauncher;
        // 西安服务器的受限中继只服务于已被 worker 分配的指定账号；不能让玩家手动选节点绕过名单。
        private const string XiAnRelayPeer = "udp://203.0.113.10:56791";
        /// <summary>
        /// For the XiAn route the config's networkName must equal this value exactly (ordinal), or
        /// ConnectForAuthenticatedPlayer throws.
        /// </summary>
        private const string XiAnNetworkName = "soltanor_private_test_01";
        /// <summary>
        /// For the XiAn route the requested endpoint must equal this value, compared
        /// case-insensitively.
        /// </summary>
        private const string XiAnGameEndpoint = "10.144.144.1:30120";
        // 记住本次登录器实际建立的模式。线路不同时必须要求玩家在 FiveM 退出后重建组网，
        // 否则旧 P2P 直连会悄悄保留，玩家看到“已选 VIP”却仍然绕过中转。
        private static string guardNetworkMode = "";
        /// <summary>
        /// Validated bootstrap peer built only by MakePeer; Host and Port come from the parsed URI
        /// and are what the TCP probes connect to.
        /// </summary>
        private sealed class Peer
        {
            public string Name;
            public string Url;
            public string Host;
            public int Port;
        }

        /// <summary>
        /// Missing keys and null values both become "", and anything else is converted to text and
        /// trimmed, so callers can test with IsNullOrWhiteSpace or a regex without null checks.
        /// </summary>
        private static string GetString(Dictionary<string, object> data, string key)
        {
            object value;
            if (!data.TryGetValue(key, out value) || value == null) return "";
            return Convert.ToString(value).Trim();
        }

        /// <summary>
        /// Escapes embedded double quotes with a backslash and wraps the result in quotes, e.g.
        /// ab"c becomes "ab\"c"; other characters pass through unchanged.
        /// </summary>
        private static string QuotedArg(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }


        /// <summary>
        /// Returns true only when the TCP connect completes within timeoutMs. elapsed stays -1 on
        /// any failure and otherwise covers name resolution plus connect, since the stopwatch
        /// starts before BeginConnect.
        /// </summary>
        private static bool TcpProbe(string host, int port, int timeoutMs, out long elapsed)
        {
            elapsed = -1;
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    Stopwatch watch = Stopwatch.StartNew();
                    IAsyncResult done = client.BeginConnect(host, port, null, null);
                    try
                    {
                        // On timeout the pending connect is abandoned; disposing the client at the
                        // end of the using block closes it.
                        if (!done.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
                        // EndConnect throws on refusal or resolution failure, which the outer
                        // catch turns into false.
                        client.EndConnect(done);
                        watch.Stop();
                        elapsed = watch.ElapsedMilliseconds;
                        return true;
                    }
                    finally { done.AsyncWaitHandle.Close(); }
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Splits on the last colon so a bracketed IPv6 host keeps its inner colons, e.g.
        /// name:30120 gives host name and port 30120. An index below 1 means an empty host or no
        /// colon at all.
        /// </summary>
        private static bool Reachable(string endpoint, int timeoutMs)
        {
            try
            {
                int index = endpoint.LastIndexOf(':');
                if (index < 1) return false;
                string host = endpoint.Substring(0, index).Trim('[', ']');
                int port;
                long ignored;
                return int.TryParse(endpoint.Substring(index + 1), out port) && port > 0 && port <= 65535 && TcpProbe(host, port, timeoutMs, out ignored);
            }
            catch { return false; }
        }

        /// <summary>
        /// Matches any process named easytier-core, including ones this launcher did not start. The
        /// handles are disposed right away because only the count is needed.
        /// </summary>
        private static bool EasyTierCoreRunning()
        {
            Process[] cores = Process.GetProcessesByName("easytier-core");
            foreach (Process core in cores) core.Dispose();
            return cores.Length > 0;
        }

        private static Peer MakePeer(string name, string url)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "tcp" || uri.Port < 1 || uri.Port > 65535 || !string.IsNullOrEmpty(uri.UserInfo) || uri.AbsolutePath != "/" && uri.AbsolutePath != "" || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || !Regex.IsMatch(uri.Host, "^[A-Za-z0-9.:-]{1,180}$"))
                throw new InvalidOperationException("EasyTier 节点地址无效；V2.5 仅支持 tcp://域名:端口。");
            // The display name falls back to the host and is cut to 40 characters.
            string display = string.IsNullOrWhiteSpace(name) ? uri.Host : name.Trim();
            if (display.Length > 40) display = display.Substring(0, 40);
            return new Peer { Name = display, Url = url.Trim(), Host = uri.Host, Port = uri.Port };
        }

        /// <summary>
        /// Reads "peers" as an array of URL strings or objects. An object with enabled set to false
        /// is skipped, and duplicates are dropped by trimmed URL, ignoring case. The first
        /// duplicate keeps its name.
        /// </summary>
        private static List<Peer> ReadPeers(Dictionary<string, object> config)
        {
            List<Peer> peers = new List<Peer>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            object value;
            if (config.TryGetValue("peers", out value) && value != null)
            {
                IEnumerable items = value as IEnumerable;
                // A string is itself IEnumerable, so it is rejected explicitly rather than
                // iterated as characters.
                if (items == null || value is string) throw new InvalidOperationException("peers 应是节点数组。");
                foreach (object item in items)
                {
                    string name = "";
                    string url = "";
                    Dictionary<string, object> data = item as Dictionary<string, object>;
                    if (data != null)
                    {
                        object enabled;
                        if (data.TryGetValue("enabled", out enabled) && enabled != null && !Convert.ToBoolean(enabled)) continue;
                        name = GetString(data, "name");
                        url = GetString(data, "url");
                    }
                    else if (item is string) url = Convert.ToString(item);
                    else throw new InvalidOperationException("peers 数组成员必须是字符串或带 url 的对象。");
                    Peer peer = MakePeer(name, url);
                    if (seen.Add(peer.Url)) peers.Add(peer);
                }
            }
            // The legacy single peerUrl is used only when the "peers" key is absent. A present but
            // empty or fully disabled list still fails the count check below.
            if (peers.Count == 0 && !config.ContainsKey("peers"))
            {
                string oldUrl = GetString(config, "peerUrl");
                if (!string.IsNullOrWhiteSpace(oldUrl)) peers.Add(MakePeer("旧版单节点", oldUrl));
            }
            // The result must hold 1 to 8 peers, so a caller that gets a list back never has an
            // empty one.
            if (peers.Count == 0 || peers.Count > 8) throw new InvalidOperationException("请启用 1 至 8 个 EasyTier 组网节点；已禁用的节点不会使用。");
            return peers;
        }

        // 后台账号线路必须在验证通过后才下发。这里只认固定的本程序中继身份，避免旧缓存、OSS 配置
        // 或任意 peerUrl 误把玩家切到未知中转；普通用户不会收到任何可手动切换的中继选项。
        private static bool UseXiAnForThisAccount(Dictionary<string, object> config)
        {
            // A missing or null routePolicy means ordinary P2P. A policy that is present but is
            // not an object is treated as an error.
            object value;
            if (!config.TryGetValue("routePolicy", out value) || value == null) return false;
            Dictionary<string, object> policy = value as Dictionary<string, object>;
            if (policy == null) throw new InvalidOperationException("后台账号线路策略格式无效，请联系管理员。");
            string mode = GetString(policy, "mode");
            if (mode == "p2p") return false; // 普通后台挑战会明确下发 P2P，用于清除上一位使用者遗留的指定。
            // Any mode other than "p2p" must be "xian_relay" with the peer, next hop and target
            // all exactly equal to the fixed values; partial matches throw instead of falling back
            // to P2P.
            if (mode != "xian_relay" || GetString(policy, "peer") != XiAnRelayPeer || GetString(policy, "requiredNextHop") != "SOLTANOR-XIAN-RELAY" || GetString(policy, "targetIpv4") != "10.144.144.1")
                throw new InvalidOperationException("后台下发的专属中转线路配置异常，拒绝绕过验证。");
            object disable;
            object pathLen;
            // disableP2p must be a real boolean true, not a string, and requiredPathLen must
            // convert to exactly 2.
            if (!policy.TryGetValue("disableP2p", out disable) || !(disable is bool) || !((bool)disable) || !policy.TryGetValue("requiredPathLen", out pathLen) || Convert.ToInt32(pathLen) != 2)
                throw new InvalidOperationException("西安专属线路缺少必要的路径限制，请联系管理员。");
            return true;
        }

        /// <summary>
        /// The network name must be 4–64 characters from [A-Za-z0-9_-]. If credential is blank,
        /// networkSecret must be 12–128 of the same characters; otherwise credential must be
        /// 20–4096 base64-style characters and the secret is not checked. The core arguments built
        /// later use the same choice.
        /// </summary>
        private static void ValidateNetwork(Dictionary<string, object> config)
        {
            string name = GetString(config, "networkName");
            string secret = GetString(config, "networkSecret");
            string credential = GetString(config, "credential");
            if (!Regex.IsMatch(name, "^[A-Za-z0-9_-]{4,64}$") || (string.IsNullOrWhiteSpace(credential) ? !Regex.IsMatch(secret, "^[A-Za-z0-9_-]{12,128}$") : !Regex.IsMatch(credential, "^[A-Za-z0-9+/=_-]{20,4096}$")))
                throw new InvalidOperationException("EasyTier 网络名或密钥格式不正确；请使用自己的内测配置。");
        }

        /// <summary>
        /// Probes up to six peers at a time with a 2000 ms timeout each. Every task writes only its
        /// own slot, so the results array needs no locking.
        /// </summary>
        public static SoltanorPeerLatency[] ProbePublicPeerLatencies()
        {
            List<Peer> peers = ReadPeers(SoltanorPlayerSetup.GetPublicPeerConfig());
            SoltanorPeerLatency[] results = new SoltanorPeerLatency[peers.Count];
            Parallel.For(0, peers.Count, new ParallelOptions { MaxDegreeOfParallelism = 6 }, i =>
            {
                Peer peer = peers[i];
                long elapsed;
                bool available = TcpProbe(peer.Host, peer.Port, 2000, out elapsed);
                results[i] = new SoltanorPeerLatency { Name = peer.Name, Url = peer.Url, Available = available, ElapsedMs = available ? elapsed : -1, Order = i };
            });
            // Reachable peers come first, fastest first, and ties and unreachable peers keep their
            // config order. Example: A down (order 0), B 40 ms (order 1), C 25 ms (order 2) sorts
            // as C, B, A.
            Array.Sort(results, delegate(SoltanorPeerLatency a, SoltanorPeerLatency b)
            {
                if (a.Available != b.Available) return a.Available ? -1 : 1;
                int byTime = a.Available ? a.ElapsedMs.CompareTo(b.ElapsedMs) : 0;
                return byTime != 0 ? byTime : a.Order.CompareTo(b.Order);
            });
            return results;
        }

        /// <summary>
        /// Probes sequentially with a 2200 ms timeout, so eight dead peers can take about 17.6 s;
        /// the report reflects TCP connect time only.
        /// </summary>
        public static string ProbeBootstrapPeersForInternalTest()
        {
            Dictionary<string, object> config = SoltanorPlayerSetup.GetPublicPeerConfig();
            List<Peer> peers = ReadPeers(config);
            StringBuilder result = new StringBuilder();
            result.AppendLine("组网入口 TCP 检测（仅代表 TCP 连接，不代表 FiveM 游戏延迟）：");
            foreach (Peer peer in peers)
            {
                long elapsed;
                bool ok = TcpProbe(peer.Host, peer.Port, 2200, out elapsed);
                result.AppendLine(peer.Name + "：" + (ok ? elapsed + " ms · TCP 可连接" : "不可连接或超时") + "\n" + peer.Url);
            }
            return result.ToString();
        }

        /// <summary>
        /// Refuses while any game process is running, then stops exactly one easytier-core that
        /// matches this launcher's instance name and path, and clears the guard state so the next
        /// connect may choose either mode.
        /// </summary>
        public static void RestartLauncherOwnedInstance(Action<string> status)
        {
            // 绝不结束玩家可能正用于其他组织的普通 EasyTier 进程；结束操作只匹配我们创建的
            // 星港实例名和经过所有权验证的应用目录 core。FiveM 运行时拒绝切换网络。
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    string name = process.ProcessName;
                    // Throwing inside the loop still disposes the current process through the
                    // finally; the remaining Process objects are left for the garbage collector.
                    if (string.Equals(name, "FiveM", StringComparison.OrdinalIgnoreCase) || name.StartsWith("FiveM_b", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "FiveM_GTAProcess", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("检测到 FiveM 正在运行，不能中途切换网络。请先退出游戏再尝试。");
                }
                finally { process.Dispose(); }
            }

            // Maps PID to the full executable path captured at enumeration, so the path can be
            // compared again before killing.
            Dictionary<int, string> ownedProcesses = new Dictionary<int, string>();
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessId, CommandLine, ExecutablePath FROM Win32_Process WHERE Name='easytier-core.exe'"))
                using (ManagementObjectCollection items = searcher.Get())
                {
                    foreach (ManagementObject item in items)
                    {
                        string command = Convert.ToString(item["CommandLine"] ?? "");
                        string executable = Convert.ToString(item["ExecutablePath"] ?? "");
                        // 使用整数 PID + 精确实例名。绝不把实例名拼进 LIKE 命令，从而
                        // 规避 WMI 的通配符和引用转义；例如 soltanor-v27-player_a 会匹配 wildcard 的下划线。
                        if (command.IndexOf("--instance-name soltanor-v27-player", StringComparison.OrdinalIgnoreCase) >= 0
                            && string.Equals(Path.GetFileName(executable), "easytier-core.exe", StringComparison.OrdinalIgnoreCase)
                            && executable.IndexOf("\\network\\", StringComparison.OrdinalIgnoreCase) >= 0)
                            ownedProcesses[Convert.ToInt32(item["ProcessId"])] = Path.GetFullPath(executable);
                    }
                }
            }
            catch (Exception ex) { throw new InvalidOperationException("无法识别旧组网实例，未结束任何进程。请检查 Windows WMI 权限：" + ex.GetType().Name); }
            // Zero or several matches both stop here before anything is killed.
            if (ownedProcesses.Count != 1) throw new InvalidOperationException(ownedProcesses.Count == 0 ? "没找到可安全重启的星港 EasyTier 实例；可能是另一个软件启动的组网。请不要结束其他 EasyTier 进程。" : "找到多个星港组网实例，出于安全考虑未自动结束。请在关闭 FiveM 后联系管理员检查。");
            // 进程终止需要管理员权限。若用户未以管理员身份打开星港，这里给出明确非破坏性原因。
            if (status != null) status("正在重启上次由星港启动的 EasyTier（只处理匹配的实例）...");
            try
            {
                // WMI 枚举后再用保存的 PID 精确终止；重新打开同一 PID 后会比较完整核心路径，
                // 避免 PID 被新进程复用时误杀。
                foreach (KeyValuePair<int, string> owned in ownedProcesses) using (Process ownedProcess = Process.GetProcessById(owned.Key))
                {
                    // Re-reading the name and main module path guards against the PID having been
                    // reused since the WMI query.
                    if (!string.Equals(ownedProcess.ProcessName, "easytier-core", StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetFullPath(ownedProcess.MainModule.FileName), owned.Value, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("进程身份或路径已变化，未结束任何进程。");
                    ownedProcess.Kill();
                    // Waits up to 8 s for the exit so a new core is never started while the old
                    // one still holds the network.
                    if (!ownedProcess.WaitForExit(8000)) throw new InvalidOperationException("旧组网未能退出，未继续创建新实例。");
                }
            }
            catch (Win32Exception) { throw new InvalidOperationException("无法停止旧组网，可能需要管理员权限。请关闭 FiveM 后，以管理员身份重新打开星港再尝试。未结束其他进程。"); }
            catch (ArgumentException) { }
            guardStartedForThisLauncher = false;
            guardNetworkMode = "";
        }

        /// <summary>
        /// The order matters. Validate the config and the route policy, reject a mode change over a
        /// guard already running, then reuse a reachable network, wait on a running but unreachable
        /// core, and only then probe peers and start a new guarded core. After that it polls until
        /// the endpoint answers, and on the XiAn route the route table must also match.
        /// </summary>
        public static void ConnectForAuthenticatedPlayer(string endpoint, Dictionary<string, object> config, Action<string> status)
        {
            if (config == null) throw new InvalidOperationException("云端没有返回组网资料，请联系管理员。");
            ValidateNetwork(config);
            // 线路由后台账号资料决定，不能依赖玩家“手动选节点”。普通账号不会走这个指定分支；
            // 指定西安的账号建立隧道后仍会在上线前确认 route 里存在星港专属下一跳，而不是仅靠节点配置。
            bool useXiAn = UseXiAnForThisAccount(config);
            string networkMode = useXiAn ? "xian_relay" : "p2p";
            // The mode comparison applies only when this launcher started the guard; a core
            // started elsewhere is handled by the running-core checks below.
            if (guardStartedForThisLauncher && guardNetworkMode != "" && !string.Equals(guardNetworkMode, networkMode, StringComparison.Ordinal))
                throw new SoltanorExistingEasyTierException("已选择" + (useXiAn ? "西安电信VIP通道" : "普通P2P") + "。线路切换需要重新建立 EasyTier 连接；请在退出 FiveM 后确认重启星港托管的组网。只有新连接才会采用所选线路。");
            // Both checks apply only on the XiAn route, where peers are not read from config at
            // all.
            if (useXiAn && !string.Equals(GetString(config, "networkName"), XiAnNetworkName, StringComparison.Ordinal) || useXiAn && !string.Equals(endpoint, XiAnGameEndpoint, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("该账号已指定西安中转，但网络名称或 FiveM 目标与专属节点配置不一致。");
            List<Peer> peers = useXiAn ? new List<Peer>() : ReadPeers(config);
            string executable = SoltanorEasyTierPackage.EnsureInstalled(status);
            // An already reachable endpoint means no new core is started. It is still rejected if
            // a core runs that this launcher did not start, and on the XiAn route it must pass the
            // route-table check.
            if (Reachable(endpoint, 1600))
            {
                if (EasyTierCoreRunning() && !guardStartedForThisLauncher)
                    throw new SoltanorExistingEasyTierException("检测到未由本次星港登录器托管的 EasyTier 连接。为了确保关闭登录器即断开组网，请先关闭旧 EasyTier 实例，再从星港重新连接（不会结束其他软件组网）。");
                if (useXiAn && !VerifyXiAnGameRoute(executable)) throw new InvalidOperationException("已选择西安电信VIP通道，但现有 EasyTier 并未经过西安，请重新建立连接。");
                return;
            }
            // Reached only when the endpoint is unreachable but a core exists. Fourteen rounds of
            // up to 1200 ms probe plus 900 ms sleep give it roughly half a minute to recover
            // before failing.
            if (EasyTierCoreRunning())
            {
                // 玩家可能刚恢复网络，或当前服务器确实离线。先等候一次当前组网，不重复启动节点或创建多张虚拟网卡。
                for (int attempt = 0; attempt < 14; attempt++)
                {
                    if (status != null) status("检测到 EasyTier 正在运行，尝试恢复上次线路（" + (attempt + 1) + "/14）...");
                    if (Reachable(endpoint, 1200))
                    {
                        if (useXiAn && !VerifyXiAnGameRoute(executable)) throw new InvalidOperationException("当前账号必须走西安中转，但现有 EasyTier 路由不符。请退出旧组网再试。");
                        return;
                    }
                    Thread.Sleep(900);
                }
                throw new SoltanorExistingEasyTierException("旧 EasyTier 仍在运行，但 FiveM 服务器 " + endpoint + " 暂时不可达。\n这常见于加载中途关闭 FiveM、组网尚未恢复或服务端暂时离线。\n先确认 FiveM 已完全退出；可以选择只重启星港自己创建的组网。\n不会自动结束其他 EasyTier 进程。");
            }
            bool peerVerified = false;
            if (useXiAn)
            {
                if (status != null) status("账号分配线路：西安 UDP 专属中转（禁用普通自动 P2P）...");
            }
            else
            {
                if (status != null) status("正在检测 EasyTier 组网入口...");
                // For P2P one TCP-reachable peer is enough to proceed; all peers are still passed
                // to the core below.
                foreach (Peer peer in peers)
                {
                    long ignored;
                    if (TcpProbe(peer.Host, peer.Port, 1500, out ignored)) { peerVerified = true; break; }
                }
                if (!peerVerified) throw new InvalidOperationException("所有 EasyTier 组网节点均无法 TCP 连接。请检测网络入口或换节点，不要反复启动组网程序。");
            }
            StringBuilder args = new StringBuilder();
            args.Append("-d --instance-name soltanor-v27-player --network-name ");
            args.Append(QuotedArg(GetString(config, "networkName")));
            string credential = GetString(config, "credential");
            // A non-blank credential switches to secure mode and replaces the network secret,
            // matching ValidateNetwork.
            args.Append(string.IsNullOrWhiteSpace(credential) ? " --network-secret " : " --secure-mode --credential ");
            args.Append(QuotedArg(string.IsNullOrWhiteSpace(credential) ? GetString(config, "networkSecret") : credential));
            if (useXiAn)
            {
                // 指向西安受限中继并关闭 P2P。中继地址固定，后台资料只决定是否启用。
                args.Append(" --disable-p2p --default-protocol udp --rpc-portal 127.0.0.1:15888");
                args.Append(" -p ").Append(QuotedArg(XiAnRelayPeer));
            }
            else
            {
                for (int i = 0; i < peers.Count; i++)
                {
                    args.Append(" -p ");
                    args.Append(QuotedArg(peers[i].Url));
                }
            }
            // 启动前确认守护组件存在；它监视登录器进程，登录器退出时随之结束组网。
            string guard = Path.Combine(Store.AppDirectory, "SOLTANORNetworkGuard.exe");
            if (!File.Exists(guard)) throw new InvalidOperationException("缺少星港组网守护组件，请使用最新安装程序修复安装。");
            // A fresh GUID in N format gives each connect its own pipe name; the server allows a
            // single instance.
            string pipeName = "soltanor-et-" + Guid.NewGuid().ToString("N");
            using (Process current = Process.GetCurrentProcess()) using (NamedPipeServerStream pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = guard;
                psi.WorkingDirectory = Store.AppDirectory;
                // Passes the launcher's PID together with its UTC start time in ticks, the pipe
                // name, and the core path to the guard.
                psi.Arguments = "--watch " + current.Id.ToString(CultureInfo.InvariantCulture) + " " + current.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture) + " " + QuotedArg(pipeName) + " " + QuotedArg(executable);
                psi.Verb = "runas"; // 必须靠 Windows UAC/MOTW 认证外部路由守护组件，禁止登录器静默下载后直接执行。
                psi.UseShellExecute = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                if (status != null) status("请求 Windows 管理员权限，创建随登录器退出的星港组网...");
                // UseShellExecute is required for the runas verb. The guard's handle is disposed
                // immediately, and from here on the guard is tracked only through the pipe.
                try { using (Process.Start(psi)) { } } catch (Win32Exception ex) { throw new InvalidOperationException("EasyTier 需要 Windows 管理员确认，或守护组件启动失败：" + ex.Message); }
                // EasyTier 仅把 guard 的 stdout 当日志，不能回传控制信息。这里用私有管道握手；
                // 只有 EasyTier 已启动并建立受登录器监控的自动清理观察者后才继续。
                IAsyncResult waitingForGuard = pipe.BeginWaitForConnection(null, null);
                // Fails if the guard does not connect within 15 s; the wait handle is closed in
                // every case.
                try { if (!waitingForGuard.AsyncWaitHandle.WaitOne(15000)) throw new InvalidOperationException("EasyTier 守护组件连接超时，请检查 Windows 权限与防护软件。"); pipe.EndWaitForConnection(waitingForGuard); }
                finally { waitingForGuard.AsyncWaitHandle.Close(); }
                // BinaryWriter.Write(string) sends a length-prefixed UTF-8 string, and leaveOpen
                // keeps the pipe usable for the reply.
                using (BinaryWriter writer = new BinaryWriter(pipe, Encoding.UTF8, true)) { writer.Write(args.ToString()); writer.Flush(); }
                Task<string> handshake = Task<string>.Factory.StartNew(delegate() { using (BinaryReader reader = new BinaryReader(pipe, Encoding.UTF8, true)) return reader.ReadString(); });
                // Reading on a task lets the wait be bounded at 15 s. The state flags are set only
                // after the exact reply READY.
                if (!handshake.Wait(15000) || handshake.Result != "READY") throw new InvalidOperationException("EasyTier 守护组件未确认组网已受控，未继续连接。");
                guardStartedForThisLauncher = true; guardNetworkMode = networkMode;
            }
            if (status != null) status(useXiAn ? "正在等待西安中转的双跳路由确认..." : "EasyTier 已启动，正在检测服务器 FiveM TCP 端口...");
            // 西安节点使用两跳中转，组网初始化比直连慢；只有确认确实由西安账号指定进入该路径后才延长等待。
            int tries = useXiAn ? 25 : 10;
            for (int i = 0; i < tries; i++)
            {
                if (Reachable(endpoint, 1000))
                {
                    // 普通 P2P 账号端口可达后立刻进入；西安账号还必须确认路由确实经过专属中转，
                    // 这样不会把普通中继/伪直连误判为专属通道成功。
                    if (!useXiAn) return;
                    // A reachable port alone is not enough on the XiAn route; it keeps polling
                    // until the route check also passes.
                    if (VerifyXiAnGameRoute(executable)) { if (status != null) status("已确认通过西安中转 → 合肥游戏服务器；准备进入 FiveM..."); return; }
                }
                Thread.Sleep(550);
            }
            if (useXiAn) throw new InvalidOperationException("该账号被分配西安中转，但当前无法确认到合肥的两跳路由或 FiveM TCP 连接；已阻止绕过中转进入游戏。请联系管理员检查西安节点。");
            throw new InvalidOperationException("已尝试多个 EasyTier 节点，但仍无法连接 FiveM " + endpoint + "。请检查网络名单、主机虚拟 IP、防火墙和 TCP/UDP 30120。");
        }

        // EasyTier 启动后会以 10.144.144.1/32 暴露对端主机本身。不能只 Ping 10.144.144.1，
        // 必须读取 route 表确认下一跳与路径长度。
        private static bool VerifyXiAnGameRoute(string corePath)
        {
            string cli = Path.Combine(Path.GetDirectoryName(corePath), "easytier-cli.exe");
            if (!File.Exists(cli)) return false;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = cli;
                psi.WorkingDirectory = Path.GetDirectoryName(cli);
                psi.Arguments = "--rpc-portal 127.0.0.1:15888 --no-trunc route";
                psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true;
                using (Process cliProcess = Process.Start(psi))
                {
                    if (cliProcess == null) return false;
                    // Stdout is drained on a separate task so a full output buffer cannot block
                    // the process while WaitForExit runs.
                    Task<string> outputTask = Task<string>.Factory.StartNew(delegate() { return cliProcess.StandardOutput.ReadToEnd(); });
                    // After 5 s the CLI is killed and the route is treated as unverified.
                    if (!cliProcess.WaitForExit(5000)) { try { cliProcess.Kill(); } catch { } return false; }
                    if (cliProcess.ExitCode != 0 || !outputTask.Wait(1500)) return false;
                    foreach (string rawLine in outputTask.Result.Split('\n'))
                    {
                        // Each table row starts with a pipe, so columns[0] is empty and the
                        // destination is in columns[1].
                        string[] columns = rawLine.Split('|');
                        // 目标行须带预期标识、专属下一跳，且 path_len=2。
                        if (columns.Length >= 9 && columns[1].Trim().StartsWith("10.144.144.1/", StringComparison.Ordinal))
                            return string.Equals(columns[2].Trim(), "CGGAW", StringComparison.OrdinalIgnoreCase) && string.Equals(columns[5].Trim(), "SOLTANOR-XIAN-RELAY", StringComparison.OrdinalIgnoreCase) && string.Equals(columns[7].Trim(), "2", StringComparison.Ordinal);
                    }
                }
            }
            catch { }
            return false;
        }
    }
}
