/*
 * Wraps a JSON-over-HTTP account and game server for a launcher. SoltanorApi checks its base URL
 * once, then sends every call through Request, which serializes the body and parses the reply into
 * a dictionary. Request retries GET and login POST once on transient network failures and turns
 * server and network errors into user-facing InvalidOperationExceptions. The higher-level methods
 * read specific keys out of that dictionary, and Diagnose runs a layered DNS, proxy, TCP, TLS and
 * HTTPS check. SoltanorApiLog appends failure lines to a per-user log, and SoltanorRememberedLogin
 * keeps a username, a DPAPI-protected password and an auto-login flag in a three-line file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using Forms = System.Windows.Forms;
using System.Web.Script.Serialization;

namespace QuareVo
{
    /// <summary>
    /// Client bound to one server root; every public call except Diagnose goes through Request, and
    /// Diagnose reuses NewRequest for its final HTTPS step.
    /// </summary>
    internal sealed class SoltanorApi
    {
        private readonly string baseUrl;
        /// <summary>
        /// One serializer instance both writes request bodies and parses every reply.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public SoltanorApi(string url)
        {
            // A null URL becomes empty, which fails TryCreate below and so throws.
            baseUrl = (url ?? "").Trim().TrimEnd('/');
            Uri parsed;
            bool configured = Uri.TryCreate(baseUrl, UriKind.Absolute, out parsed);
            // Accepted only for https, or for plain http when the host is one of the three
            // loopback forms listed; any other scheme or host throws.
            bool secure = configured &&
                          (parsed.Scheme == Uri.UriSchemeHttps ||
                           (parsed.Scheme == Uri.UriSchemeHttp && (parsed.Host == "localhost" || parsed.Host == "127.0.0.1" || parsed.Host == "[::1]")));
            if (!secure)
            {
                throw new InvalidOperationException("请先在 launcher.config.json 配置 apiBaseUrl。外网必须使用 HTTPS；本机测试可使用 http://127.0.0.1:8765。");
            }
        }

        /// <summary>
        /// Returns the reply as a dictionary. A JSON value that is not an object parses to an empty
        /// one. HTTP error statuses and network failures come back as InvalidOperationException
        /// with a readable message.
        /// </summary>
        public Dictionary<string, object> Request(string path, string method, object body, string token)
        {
            // Only GET and the login POST get a second attempt. Other POSTs, register included,
            // are sent once, so a lost reply never causes a second submission.
            bool canRetry = string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) ||
                            (string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase) &&
                             string.Equals(path, "/api/auth/login", StringComparison.Ordinal));
            int attempts = canRetry ? 2 : 1;
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    HttpWebRequest request = NewRequest(path, method, token);
                    // With a null body no content headers are set and no request stream is opened,
                    // which is how the GET calls are sent.
                    if (body != null)
                    {
                        byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(body));
                        request.ContentType = "application/json; charset=utf-8";
                        // ContentLength must be the UTF-8 byte count, not the character count:
                        // each Chinese character takes three bytes.
                        request.ContentLength = payload.Length;
                        using (Stream stream = request.GetRequestStream())
                        {
                            stream.Write(payload, 0, payload.Length);
                        }
                    }
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        return ParseDictionary(reader.ReadToEnd());
                    }
                }
                catch (WebException ex)
                {
                    // A non-null Response means the server answered with an HTTP error status. A
                    // null one means a network-level failure, which is logged as HTTP=0.
                    HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
                    int serverStatusCode = errorResponse == null ? 0 : (int)errorResponse.StatusCode;
                    // The log line carries only the status, HTTP code and attempt number, never
                    // the body or token.
                    SoltanorApiLog.Write(path, method,
                        "WebException=" + ex.Status + "; HTTP=" + serverStatusCode + "; attempt=" + attempt);
                    // HTTP error replies are never retried: this branch always throws.
                    if (errorResponse != null)
                    {
                        try
                        {
                            // Taking the response into a using block disposes it whether or not
                            // its body parses.
                            using (HttpWebResponse response = errorResponse)
                            using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream(), Encoding.UTF8))
                            {
                                Dictionary<string, object> serverError = ParseDictionary(reader.ReadToEnd());
                                object serverMessage;
                                // Only an "error" key becomes the server message. An error body
                                // without it, or one that fails to read or parse, falls through to
                                // the generic HTTP message below.
                                if (serverError.TryGetValue("error", out serverMessage))
                                {
                                    throw new SoltanorApiServerException("服务器返回 HTTP " + serverStatusCode + "：" + Convert.ToString(serverMessage));
                                }
                            }
                        }
                        catch (SoltanorApiServerException)
                        {
                            // Rethrown so the specific server message is not swallowed by the
                            // catch-all that follows.
                            throw;
                        }
                        catch (Exception)
                        {
                        }
                        throw new InvalidOperationException("登录服务器返回 HTTP " + serverStatusCode + "，请稍后重试或联系管理员。");
                    }
                    // Example: a GET times out on attempt 1, waits 500 ms and tries again. If
                    // attempt 2 also times out, attempt equals attempts and the explained network
                    // error is thrown.
                    bool transient = IsTransient(ex.Status);
                    if (transient && attempt < attempts)
                    {
                        System.Threading.Thread.Sleep(500);
                        continue;
                    }
                    throw new InvalidOperationException(ExplainNetworkError(ex.Status, path));
                }
                catch (IOException)
                {
                    // A transfer cut mid-stream is not retried, even for GET.
                    SoltanorApiLog.Write(path, method, "IOException during response transfer");
                    throw new InvalidOperationException("与登录服务器的数据传输中断。请检查网络，或点击“检测登录服务器”查看原因。");
                }
            }
            throw new InvalidOperationException("登录服务器暂时不可用，请稍后重试。");
        }

        /// <summary>
        /// Builds a request with 10-second connect and read timeouts. It opens a new connection
        /// each time (no keep-alive) and adds a Bearer header only for a non-blank token.
        /// </summary>
        private HttpWebRequest NewRequest(string path, string method, string token)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(baseUrl + path);
            request.Method = method;
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            request.KeepAlive = false;
            request.UserAgent = "TallaZo/3.1";
            request.Accept = "application/json";
            if (!String.IsNullOrWhiteSpace(token))
            {
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            }
            return request;
        }

        /// <summary>
        /// TrustFailure and SecureChannelFailure are not listed, so certificate and TLS errors fail
        /// on the first attempt.
        /// </summary>
        private static bool IsTransient(WebExceptionStatus status)
        {
            return status == WebExceptionStatus.Timeout ||
                   status == WebExceptionStatus.ConnectFailure ||
                   status == WebExceptionStatus.ConnectionClosed ||
                   status == WebExceptionStatus.SendFailure ||
                   status == WebExceptionStatus.ReceiveFailure ||
                   status == WebExceptionStatus.KeepAliveFailure ||
                   status == WebExceptionStatus.NameResolutionFailure ||
                   status == WebExceptionStatus.ProxyNameResolutionFailure;
        }

        /// <summary>
        /// Maps a network status to a user-facing cause plus a hint. A failed register call gets
        /// advice to try logging in instead of submitting again, because the account may already
        /// have been created.
        /// </summary>
        private static string ExplainNetworkError(WebExceptionStatus status, string path)
        {
            string cause;
            switch (status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    cause = "域名解析失败（DNS）。请切换网络后再试。";
                    break;
                case WebExceptionStatus.TrustFailure:
                    cause = "HTTPS 证书验证失败。请检查电脑时间与系统证书；不要关闭证书验证。";
                    break;
                case WebExceptionStatus.SecureChannelFailure:
                    cause = "HTTPS/TLS 安全连接失败。请检查系统更新、代理或网络拦截。";
                    break;
                case WebExceptionStatus.Timeout:
                    cause = "连接超时。网络或登录服务器当前响应较慢。";
                    break;
                case WebExceptionStatus.ConnectFailure:
                    cause = "无法连接登录服务器。请检查当前网络能否访问 API。";
                    break;
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                    cause = "连接被中途断开（" + status + "）。请尝试切换网络。";
                    break;
                default:
                    cause = "HTTPS 请求失败（" + status + "）。";
                    break;
            }
            if (string.Equals(path, "/api/auth/register", StringComparison.Ordinal))
            {
                return cause + " 注册结果可能尚未返回，请先用刚才的账号尝试登录，不要反复提交注册。";
            }
            return cause + " 点击“检测登录服务器”可查看诊断结果。";
        }

        /// <summary>
        /// Each stage has its own try, so a failure is written into the report and the later stages
        /// still run. The new Uri cannot fail here because the constructor already validated
        /// baseUrl.
        /// </summary>
        public string Diagnose()
        {
            Uri uri = new Uri(baseUrl);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("会玩城登录服务器 · 分层连接检测");
            sb.AppendLine("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("API 主机：" + uri.Host);
            sb.AppendLine("系统：" + Environment.OSVersion.VersionString);
            sb.AppendLine();

            try
            {
                // Counts resolved addresses by family. An IPv6-only result gets its own note
                // because a network without IPv6 would then fail to connect.
                IPAddress[] addresses = System.Net.Dns.GetHostAddresses(uri.Host);
                int v4 = 0, v6 = 0;
                foreach (IPAddress address in addresses)
                {
                    if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) v4++;
                    if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) v6++;
                }
                sb.AppendLine("① DNS：成功；IPv4=" + v4 + "，IPv6=" + v6);
                if (v4 == 0 && v6 > 0)
                {
                    sb.AppendLine("   注意：仅解析到 IPv6，若当前宽带 IPv6 不通可能连接失败。");
                }
                if (addresses.Length == 0)
                {
                    sb.AppendLine("   警告：未解析到地址。");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("① DNS：失败；" + ShortError(ex));
            }

            try
            {
                System.Net.IWebProxy proxy = WebRequest.DefaultWebProxy;
                // Routed is true only when a default proxy exists and does not bypass this URI.
                bool routed = proxy != null && !proxy.IsBypassed(uri);
                sb.AppendLine("② 系统 HTTP 代理：" + (routed ? "已配置（HTTPS 请求可能通过代理）" : "未使用 / 已绕过"));
            }
            catch (Exception ex)
            {
                sb.AppendLine("② 系统 HTTP 代理：无法读取；" + ShortError(ex));
            }

            try
            {
                // Connect-only probe with a 5-second limit; the client is closed as soon as it
                // connects.
                using (System.Net.Sockets.TcpClient tcp = OpenTcp(uri.Host, uri.Port, 5000))
                {
                    sb.AppendLine("③ TCP " + uri.Port + "（直连）：成功");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("③ TCP " + uri.Port + "（直连）：失败；" + ShortError(ex));
            }

            try
            {
                // Uses a fresh TCP connection for TLS 1.2 only, without client certificates or a
                // revocation check. With no validation callback, the server certificate gets the
                // default validation.
                using (System.Net.Sockets.TcpClient tcp = OpenTcp(uri.Host, uri.Port, 5000))
                using (System.Net.Security.SslStream ssl = new System.Net.Security.SslStream(tcp.GetStream(), false))
                {
                    IAsyncResult handshake = ssl.BeginAuthenticateAsClient(
                        uri.Host, new System.Security.Cryptography.X509Certificates.X509CertificateCollection(),
                        System.Security.Authentication.SslProtocols.Tls12, false, null, null);
                    // WaitOne returns false after 6 seconds without completion; disposing the
                    // stream and client then ends the pending handshake.
                    if (!handshake.AsyncWaitHandle.WaitOne(6000))
                    {
                        throw new TimeoutException("TLS handshake timeout");
                    }
                    ssl.EndAuthenticateAsClient(handshake);
                    sb.AppendLine("④ TLS 1.2（直连、验证证书）：成功；" + ssl.SslProtocol);
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("④ TLS 1.2（直连、验证证书）：失败；" + ShortError(ex));
            }

            try
            {
                // Built by the same NewRequest as real calls, so proxy and headers match, but
                // without a token and with 8-second timeouts.
                HttpWebRequest request = NewRequest("/health", "GET", null);
                request.Timeout = 8000;
                request.ReadWriteTimeout = 8000;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    sb.AppendLine("⑤ HTTPS /health（应用实际请求）：HTTP " + (int)response.StatusCode);
                }
            }
            catch (WebException ex)
            {
                // An HTTP error reply is closed and its code reported. A purely network failure
                // reports no code because statusCode stays 0.
                HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
                int statusCode = errorResponse == null ? 0 : (int)errorResponse.StatusCode;
                if (errorResponse != null)
                {
                    errorResponse.Close();
                }
                sb.AppendLine("⑤ HTTPS /health：失败；" + ex.Status + (statusCode > 0 ? "；HTTP " + statusCode : "") + "；" + ShortError(ex));
                SoltanorApiLog.Write("/health", "GET",
                    "Diagnostics WebException=" + ex.Status + "; HTTP=" + statusCode + "; cause=" + ShortError(ex));
            }
            catch (Exception ex)
            {
                sb.AppendLine("⑤ HTTPS /health：失败；" + ShortError(ex));
            }

            sb.AppendLine();
            sb.AppendLine("如何理解：DNS 成功不代表 HTTPS 可用。TCP 失败先排查网络；");
            sb.AppendLine("TCP 成功但 TLS 失败优先检查系统证书、时间、代理或网络拦截；");
            sb.AppendLine("TLS 直连成功但 HTTPS 失败，重点检查系统代理和请求连接。");
            sb.AppendLine("本次检查不包含账号密码；不会关闭 HTTPS 证书验证。");
            sb.AppendLine("日志：" + SoltanorApiLog.Path);
            return sb.ToString();
        }

        /// <summary>
        /// Applies a timeout to a blocking connect through the async wait handle. On any failure,
        /// timeout included, the client is closed before the exception is rethrown. On success the
        /// caller owns and disposes the returned client.
        /// </summary>
        private static System.Net.Sockets.TcpClient OpenTcp(string host, int port, int timeoutMs)
        {
            System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient();
            try
            {
                IAsyncResult connect = client.BeginConnect(host, port, null, null);
                if (!connect.AsyncWaitHandle.WaitOne(timeoutMs))
                {
                    throw new TimeoutException("TCP connection timeout");
                }
                client.EndConnect(connect);
                return client;
            }
            catch
            {
                client.Close();
                throw;
            }
        }

        /// <summary>
        /// Summarizes at most three levels of the exception chain: depth++ &lt; 3 admits depths 0,
        /// 1 and 2. Each level shows the type name, plus the socket error code or web status, e.g.
        /// "WebException(ConnectFailure) → SocketException(ConnectionRefused)".
        /// </summary>
        private static string ShortError(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            int depth = 0;
            for (; ex != null && depth++ < 3; ex = ex.InnerException)
            {
                if (sb.Length > 0)
                {
                    sb.Append(" → ");
                }
                sb.Append(ex.GetType().Name);
                System.Net.Sockets.SocketException socketError = ex as System.Net.Sockets.SocketException;
                if (socketError != null)
                {
                    sb.Append("(").Append(socketError.SocketErrorCode).Append(")");
                }
                WebException webError = ex as WebException;
                if (webError != null)
                {
                    sb.Append("(").Append(webError.Status).Append(")");
                }
            }
            return sb.ToString();
        }

        private Dictionary<string, object> ParseDictionary(string content)
        {
            // A null result or a JSON array or string is not a dictionary and becomes an empty
            // one, so callers' TryGetValue checks simply miss.
            return json.DeserializeObject(content) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// The register flag picks the endpoint; only the login path is retried by Request. Both
        /// "token" and an object-valued "user" are required, and the user indexer throws
        /// KeyNotFoundException when "username" is absent.
        /// </summary>
        public SoltanorSession Authenticate(string username, string password, string email, bool register)
        {
            Dictionary<string, object> result = Request(register ? "/api/auth/register" : "/api/auth/login", "POST",
                new { username = username, password = password, email = email }, null);
            object token, user;
            if (!result.TryGetValue("token", out token) || !result.TryGetValue("user", out user))
            {
                throw new InvalidOperationException("服务器未返回有效登录信息");
            }
            Dictionary<string, object> userInfo = user as Dictionary<string, object>;
            if (userInfo == null)
            {
                throw new InvalidOperationException("用户信息无效");
            }
            return new SoltanorSession { Token = Convert.ToString(token), Username = Convert.ToString(userInfo["username"]) };
        }

        /// <summary>
        /// Asks the server for the current account. A missing or null networkRoute counts as "p2p",
        /// and only an exact, case-sensitive "xian_relay" after trimming returns true.
        /// </summary>
        public bool HasXiAnVipChannel(SoltanorSession session)
        {
            if (session == null || string.IsNullOrWhiteSpace(session.Token))
            {
                throw new InvalidOperationException("请先登录会玩城账号");
            }
            Dictionary<string, object> result = Request("/api/auth/me", "GET", null, session.Token);
            object user;
            Dictionary<string, object> userInfo = result.TryGetValue("user", out user) ? user as Dictionary<string, object> : null;
            if (userInfo == null)
            {
                throw new InvalidOperationException("后台没有返回账号权限资料");
            }
            object route;
            string networkRoute = userInfo.TryGetValue("networkRoute", out route) && route != null ? Convert.ToString(route).Trim() : "p2p";
            return string.Equals(networkRoute, "xian_relay", StringComparison.Ordinal);
        }

        /// <summary>
        /// CheckLogin sends its own /api/auth/me request first, so one call makes two requests. The
        /// returned token must be 50 to 100 characters inclusive. A missing "alreadyBound" means
        /// false.
        /// </summary>
        public SoltanorGameTicket PrepareGame(SoltanorSession session, SoltanorLine line)
        {
            CheckLogin(session);
            Dictionary<string, object> result = Request("/api/game/prepare", "POST", new { lineId = line.Id }, session.Token);
            object tokenValue;
            string token = result.TryGetValue("token", out tokenValue) ? Convert.ToString(tokenValue) : "";
            if (string.IsNullOrWhiteSpace(token) || token.Length < 50 || token.Length > 100)
            {
                throw new InvalidOperationException("后台未返回有效的自动入城授权，请确认云端已升级到 V2.4。");
            }
            object alreadyBound;
            return new SoltanorGameTicket
            {
                Token = token,
                AlreadyBound = result.TryGetValue("alreadyBound", out alreadyBound) && Convert.ToBoolean(alreadyBound)
            };
        }

        /// <summary>
        /// The reply is discarded. Success means the server accepted the token, and any rejection
        /// surfaces as the exception Request throws.
        /// </summary>
        public void CheckLogin(SoltanorSession session)
        {
            if (session == null || string.IsNullOrEmpty(session.Token))
            {
                throw new InvalidOperationException("请先登录会玩城账号");
            }
            Request("/api/auth/me", "GET", null, session.Token);
        }

        /// <summary>
        /// A missing "lines" key or a value that cannot be enumerated gives an empty array. Entries
        /// that are not objects are skipped. Each kept entry must have id, name, mode and endpoint,
        /// or its indexer throws; description defaults to "".
        /// </summary>
        public SoltanorLine[] GetLines(SoltanorSession session)
        {
            Dictionary<string, object> result = Request("/api/lines", "GET", null, session.Token);
            object linesValue;
            if (!result.TryGetValue("lines", out linesValue))
            {
                return new SoltanorLine[0];
            }
            List<SoltanorLine> lines = new List<SoltanorLine>();
            // The serializer hands JSON arrays back as object arrays, which this IEnumerable cast
            // accepts.
            System.Collections.IEnumerable items = linesValue as System.Collections.IEnumerable;
            if (items == null)
            {
                return lines.ToArray();
            }
            foreach (object item in items)
            {
                Dictionary<string, object> entry = item as Dictionary<string, object>;
                if (entry != null)
                {
                    lines.Add(new SoltanorLine
                    {
                        Id = Convert.ToInt32(entry["id"]),
                        Name = Convert.ToString(entry["name"]),
                        Mode = Convert.ToString(entry["mode"]),
                        Endpoint = Convert.ToString(entry["endpoint"]),
                        Description = entry.ContainsKey("description") ? Convert.ToString(entry["description"]) : ""
                    });
                }
            }
            return lines.ToArray();
        }

        /// <summary>
        /// Private subtype so Request can tell a server-reported error apart from a failure while
        /// reading the error body. Callers still see an InvalidOperationException.
        /// </summary>
        private sealed class SoltanorApiServerException : InvalidOperationException
        {
            public SoltanorApiServerException(string message) : base(message)
            {
            }
        }
    }

    internal static class SoltanorApiLog
    {
        /// <summary>
        /// Serializes appends from threads in this process so lines do not interleave.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Recomputed on each read from the per-user local application data folder.
        /// </summary>
        public static string Path
        {
            get
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxmeRa", "launcher-network.log");
            }
        }

        /// <summary>
        /// Paths outside the fixed list are written as "other", so unknown paths never reach the
        /// file. Every failure is swallowed, so logging cannot break the request being logged.
        /// </summary>
        public static void Write(string path, string method, string result)
        {
            try
            {
                string safePath = path == "/api/auth/register" || path == "/api/auth/login" || path == "/api/auth/me" ||
                                  path == "/api/lines" || path == "/api/game/prepare" || path == "/health"
                    ? path
                    : "other";
                lock (Sync)
                {
                    // Creating an existing directory is a no-op, so calling it on every write is
                    // harmless.
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                    File.AppendAllText(Path,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + method + " " + safePath + " " + result + Environment.NewLine,
                        Encoding.UTF8);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Holds the remembered credentials in memory and mirrors them to one file in the same per-user
    /// folder as the log.
    /// </summary>
    internal static class SoltanorRememberedLogin
    {
        private static readonly string FilePath;

        public static string Username { get; private set; }

        public static string Password { get; private set; }

        public static bool AutoLogin { get; private set; }

        public static bool HasPassword
        {
            get { return !string.IsNullOrEmpty(Password); }
        }

        /// <summary>
        /// Runs on first use of the class, so the properties reflect the file before any caller
        /// reads them.
        /// </summary>
        static SoltanorRememberedLogin()
        {
            FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxmeRa", "remembered-login.dat");
            Load();
        }

        /// <summary>
        /// The file must have exactly three lines: the Base64 UTF-8 username, the Base64
        /// DPAPI-protected password and "1" for auto-login. With CurrentUser scope, only the same
        /// Windows user can unprotect it. A missing file or any other layout leaves the cleared
        /// defaults.
        /// </summary>
        private static void Load()
        {
            Username = "";
            Password = "";
            AutoLogin = false;
            try
            {
                if (!File.Exists(FilePath))
                {
                    return;
                }
                string[] lines = File.ReadAllLines(FilePath, Encoding.UTF8);
                if (lines.Length != 3)
                {
                    return;
                }
                Username = Encoding.UTF8.GetString(Convert.FromBase64String(lines[0]));
                byte[] protectedPassword = Convert.FromBase64String(lines[1]);
                Password = Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedPassword, null, DataProtectionScope.CurrentUser));
                AutoLogin = string.Equals(lines[2], "1", StringComparison.Ordinal);
            }
            catch
            {
                // Cleared again because Username may already be set when the password decode fails
                // after it.
                Username = "";
                Password = "";
                AutoLogin = false;
            }
        }

        /// <summary>
        /// Clears the in-memory values first. If remember is false or the password is empty, the
        /// file is deleted. Otherwise the file is written, and only after that succeeds do the
        /// properties take the new values, so a failed write leaves them empty.
        /// </summary>
        public static void Save(string username, string password, bool remember, bool autoLogin)
        {
            Username = "";
            Password = "";
            AutoLogin = false;
            try
            {
                if (!remember || string.IsNullOrEmpty(password))
                {
                    if (File.Exists(FilePath))
                    {
                        File.Delete(FilePath);
                    }
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                byte[] protectedPassword = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
                File.WriteAllLines(FilePath, new[]
                {
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(username)),
                    Convert.ToBase64String(protectedPassword),
                    autoLogin ? "1" : "0"
                }, Encoding.UTF8);
                Username = username;
                Password = password;
                AutoLogin = autoLogin;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rewrites the file with auto-login off and the credentials kept. Nothing happens when no
        /// password is remembered.
        /// </summary>
        public static void DisableAutoLogin()
        {
            if (HasPassword)
            {
                Save(Username, Password, true, false);
            }
        }
    }
}
