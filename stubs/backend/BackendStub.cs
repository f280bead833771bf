// Stand-in for the game's backend server: the launcher's HTTP API (accounts, lines, game tickets,
// EasyTier bootstrap), the content files (update.json, peers.json), the FiveM game server's TCP port
// and the EasyTier peer node. Everything listens on 127.0.0.1 only. Not the real server.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SoltanorStubs.Backend
{
    internal static class BackendStub
    {
        private sealed class User
        {
            public string Username;
            public string Email;
            public byte[] Salt;
            public byte[] PasswordHash;
            public string NetworkRoute = "p2p";
            public bool GameBound;
        }

        private sealed class ApiError : Exception
        {
            public readonly int Status;
            public ApiError(int status, string message) : base(message) { Status = status; }
        }

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly RandomNumberGenerator Random = RandomNumberGenerator.Create();
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, User> Users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>(StringComparer.Ordinal);

        private static string contentDirectory;
        private static string networkName;
        private static string networkSecret;
        private static int easyTierGamePort;
        private static List<int> peerPorts = new List<int>();
        private static List<Dictionary<string, object>> lines = new List<Dictionary<string, object>>();
        private static int memberCount;
        private static TcpListener easyTierGameListener;

        private static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            string settingsPath = Path.GetFullPath(args.Length > 0 ? args[0]
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backend.settings.json"));
            Dictionary<string, object> settings;
            try
            {
                settings = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(settingsPath, Encoding.UTF8));
            }
            catch (Exception ex)
            {
                Log("backend: cannot read settings " + settingsPath + ": " + ex.Message);
                return 1;
            }
            int apiPort = Convert.ToInt32(settings["apiPort"]);
            int gamePort = Convert.ToInt32(settings["gamePort"]);
            easyTierGamePort = Convert.ToInt32(settings["easyTierGamePort"]);
            networkName = Convert.ToString(settings["networkName"]);
            networkSecret = RandomSecret(24);
            contentDirectory = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(settingsPath), Convert.ToString(settings["contentDirectory"])));
            foreach (object port in (IEnumerable)settings["peerPorts"]) peerPorts.Add(Convert.ToInt32(port));
            foreach (object line in (IEnumerable)settings["lines"]) lines.Add((Dictionary<string, object>)line);

            HttpListener http = new HttpListener();
            try
            {
                StartTcpService(gamePort, "game server", HandleGameClient);
                foreach (int port in peerPorts)
                {
                    int peerPort = port;
                    StartTcpService(peerPort, "EasyTier peer node", client => HandlePeerMember(client, peerPort));
                }
                http.Prefixes.Add("http://127.0.0.1:" + apiPort + "/");
                http.Start();
            }
            catch (Exception ex)
            {
                Log("backend: cannot listen: " + ex.Message);
                return 1;
            }
            Log("backend: listening on http://127.0.0.1:" + apiPort + "/ (content " + contentDirectory + "; game port " + gamePort +
                "; EasyTier peers " + string.Join(", ", peerPorts) + "; EasyTier game port " + easyTierGamePort + " while a member is joined)");
            while (true)
            {
                HttpListenerContext context = http.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { HandleHttp(context); });
            }
        }

        private static void Log(string message)
        {
            lock (Console.Out)
            {
                Console.Out.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + message);
                Console.Out.Flush();
            }
        }

        // ---- HTTP API ----

        private static void HandleHttp(HttpListenerContext context)
        {
            int status = 200;
            object reply;
            try
            {
                reply = Route(context.Request);
            }
            catch (ApiError ex)
            {
                status = ex.Status;
                reply = new Dictionary<string, object> { { "error", ex.Message } };
            }
            catch (Exception ex)
            {
                status = 500;
                reply = new Dictionary<string, object> { { "error", "服务器内部错误：" + ex.Message } };
                Log("backend: " + context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " failed: " + ex);
            }
            try
            {
                byte[] body = reply as byte[] ?? Encoding.UTF8.GetBytes(Json.Serialize(reply));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                Log("backend: could not send the reply: " + ex.Message);
            }
        }

        private static object Route(HttpListenerRequest request)
        {
            string method = request.HttpMethod.ToUpperInvariant();
            string path = request.Url.AbsolutePath;
            if (method == "GET" && path == "/health") return new Dictionary<string, object> { { "status", "ok" } };
            if (method == "GET" && path.StartsWith("/content/", StringComparison.Ordinal)) return ReadContent(path.Substring("/content/".Length));
            if (method == "POST" && path == "/api/auth/register") return Register(ReadBody(request));
            if (method == "POST" && path == "/api/auth/login") return Login(ReadBody(request));
            if (method == "GET" && path == "/api/auth/me") return new Dictionary<string, object> { { "user", UserJson(Authenticate(request)) } };
            if (method == "POST" && path == "/api/auth/logout") return Logout(request);
            if (method == "GET" && path == "/api/lines") { Authenticate(request); return new Dictionary<string, object> { { "lines", lines } }; }
            if (method == "POST" && path == "/api/game/prepare") return Prepare(Authenticate(request), ReadBody(request));
            if (method == "POST" && path == "/api/network/bootstrap") return Bootstrap(Authenticate(request), ReadBody(request));
            throw new ApiError(404, "接口不存在：" + method + " " + path);
        }

        private static Dictionary<string, object> ReadBody(HttpListenerRequest request)
        {
            string text;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
            try
            {
                Dictionary<string, object> body = Json.DeserializeObject(text) as Dictionary<string, object>;
                if (body != null) return body;
            }
            catch (ArgumentException) { }
            throw new ApiError(400, "请求内容不是有效的 JSON 对象");
        }

        private static string Field(Dictionary<string, object> body, string key)
        {
            object value;
            return body.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
        }

        private static Dictionary<string, object> UserJson(User user)
        {
            return new Dictionary<string, object> { { "username", user.Username }, { "networkRoute", user.NetworkRoute } };
        }

        private static Dictionary<string, object> SignedIn(User user)
        {
            string token = RandomHex(32);
            lock (Sync) Tokens[token] = user.Username;
            return new Dictionary<string, object> { { "token", token }, { "user", UserJson(user) } };
        }

        private static object Register(Dictionary<string, object> body)
        {
            string username = Field(body, "username").Trim();
            string password = Field(body, "password");
            string email = Field(body, "email").Trim();
            if (username.Length < 3 || username.Length > 32) throw new ApiError(400, "账号名称需要 3 至 32 个字符");
            if (password.Length < 10) throw new ApiError(400, "密码至少需要 10 位");
            if (email.Length > 0 && !Regex.IsMatch(email, "^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$")) throw new ApiError(400, "邮箱格式不正确");
            User user = new User { Username = username, Email = email, Salt = RandomBytes(16) };
            user.PasswordHash = HashPassword(user.Salt, password);
            lock (Sync)
            {
                if (Users.ContainsKey(username)) throw new ApiError(409, "该账号已被注册");
                Users[username] = user;
            }
            Log("backend: registered " + username);
            return SignedIn(user);
        }

        private static object Login(Dictionary<string, object> body)
        {
            string username = Field(body, "username").Trim();
            string password = Field(body, "password");
            if (username.Length == 0 || password.Length == 0) throw new ApiError(400, "请输入账号名称和密码");
            User user;
            lock (Sync) Users.TryGetValue(username, out user);
            if (user == null || !SameBytes(user.PasswordHash, HashPassword(user.Salt, password)))
            {
                Log("backend: login refused for " + username);
                throw new ApiError(401, "账号或密码错误");
            }
            Log("backend: login " + user.Username);
            return SignedIn(user);
        }

        private static string BearerToken(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : "";
        }

        private static User Authenticate(HttpListenerRequest request)
        {
            string token = BearerToken(request);
            if (token.Length == 0) throw new ApiError(401, "请先登录会玩城账号");
            lock (Sync)
            {
                string username;
                if (Tokens.TryGetValue(token, out username)) return Users[username];
            }
            throw new ApiError(401, "登录已失效，请重新登录");
        }

        private static object Logout(HttpListenerRequest request)
        {
            User user = Authenticate(request);
            lock (Sync) Tokens.Remove(BearerToken(request));
            Log("backend: logout " + user.Username);
            return new Dictionary<string, object> { { "ok", true } };
        }

        private static Dictionary<string, object> FindLine(Dictionary<string, object> body)
        {
            int id;
            if (!int.TryParse(Field(body, "lineId"), out id)) throw new ApiError(400, "缺少线路编号 lineId");
            foreach (Dictionary<string, object> line in lines)
                if (Convert.ToInt32(line["id"]) == id) return line;
            throw new ApiError(404, "线路不存在：" + id);
        }

        private static object Prepare(User user, Dictionary<string, object> body)
        {
            Dictionary<string, object> line = FindLine(body);
            bool alreadyBound;
            lock (Sync)
            {
                alreadyBound = user.GameBound;
                user.GameBound = true;
            }
            Log("backend: prepare " + user.Username + " on line " + line["id"] + " (" + line["name"] + "), alreadyBound=" + alreadyBound);
            return new Dictionary<string, object> { { "token", RandomHex(32) }, { "alreadyBound", alreadyBound } };
        }

        private static object Bootstrap(User user, Dictionary<string, object> body)
        {
            Dictionary<string, object> line = FindLine(body);
            if (!string.Equals(Convert.ToString(line["mode"]), "easytier", StringComparison.OrdinalIgnoreCase))
                throw new ApiError(400, "该线路是直连线路，不需要 EasyTier 组网");
            List<object> peers = new List<object>();
            for (int i = 0; i < peerPorts.Count; i++)
                peers.Add(new Dictionary<string, object> { { "name", "本机节点 " + (i + 1) }, { "url", "tcp://127.0.0.1:" + peerPorts[i] } });
            Log("backend: bootstrap " + user.Username + " on line " + line["id"] + " (" + line["name"] + ")");
            return new Dictionary<string, object>
            {
                { "networkName", networkName },
                { "networkSecret", networkSecret },
                { "peers", peers },
                { "routePolicy", new Dictionary<string, object> { { "mode", user.NetworkRoute } } }
            };
        }

        private static object ReadContent(string name)
        {
            if (!Regex.IsMatch(name, "^[A-Za-z0-9_-][A-Za-z0-9._-]*$")) throw new ApiError(404, "文件不存在");
            string path = Path.Combine(contentDirectory, name);
            if (!File.Exists(path)) throw new ApiError(404, "文件不存在：" + name);
            return File.ReadAllBytes(path);
        }

        // ---- TCP services ----

        private static TcpListener StartTcpService(int port, string name, Action<TcpClient> handler)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread thread = new Thread(delegate()
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) { return; } // listener stopped
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try { handler(client); }
                        catch (Exception ex) { Log("backend: " + name + " connection ended: " + ex.Message); }
                        finally { client.Close(); }
                    });
                }
            });
            thread.IsBackground = true;
            thread.Start();
            Log("backend: " + name + " listening on 127.0.0.1:" + port);
            return listener;
        }

        private static void HandleGameClient(TcpClient client)
        {
            Log("game server: FiveM client connected from " + client.Client.RemoteEndPoint);
            DrainUntilClosed(client.GetStream());
        }

        private static void HandleEasyTierGameClient(TcpClient client)
        {
            Log("game server (EasyTier line): FiveM client connected from " + client.Client.RemoteEndPoint + " to 127.0.0.1:" + easyTierGamePort);
            DrainUntilClosed(client.GetStream());
        }

        private static void DrainUntilClosed(Stream stream)
        {
            byte[] buffer = new byte[4096];
            while (stream.Read(buffer, 0, buffer.Length) > 0) { }
        }

        private static void HandlePeerMember(TcpClient client, int port)
        {
            string from = Convert.ToString(client.Client.RemoteEndPoint);
            NetworkStream stream = client.GetStream();
            stream.ReadTimeout = 10000;
            string hello = ReadLine(stream, 512);
            if (hello == null) return; // a TCP probe: connected and closed without a word
            string[] parts = hello.Split(' ');
            bool accepted = parts.Length == 3 && parts[0] == "JOIN" && parts[1] == networkName && parts[2] == networkSecret;
            byte[] answer = Encoding.ASCII.GetBytes(accepted ? "OK\n" : "DENIED\n");
            stream.Write(answer, 0, answer.Length);
            if (!accepted)
            {
                Log("EasyTier peer node " + port + ": denied " + from + " (network name or secret does not match)");
                return;
            }
            MemberJoined(port, from);
            try
            {
                stream.ReadTimeout = Timeout.Infinite;
                DrainUntilClosed(stream);
            }
            catch (IOException) { }
            finally { MemberLeft(port, from); }
        }

        private static string ReadLine(Stream stream, int maxLength)
        {
            StringBuilder line = new StringBuilder();
            while (line.Length < maxLength)
            {
                int b;
                try { b = stream.ReadByte(); }
                catch (IOException) { return null; }
                if (b < 0) return line.Length == 0 ? null : line.ToString();
                if (b == '\n') return line.ToString().TrimEnd('\r');
                line.Append((char)b);
            }
            return line.ToString();
        }

        private static void MemberJoined(int port, string from)
        {
            lock (Sync)
            {
                memberCount++;
                Log("EasyTier peer node " + port + ": member joined " + networkName + " from " + from + " (members: " + memberCount + ")");
                if (memberCount != 1) return;
                try { easyTierGameListener = StartTcpService(easyTierGamePort, "game server (EasyTier line)", HandleEasyTierGameClient); }
                catch (SocketException ex) { Log("backend: cannot open the EasyTier game port " + easyTierGamePort + ": " + ex.Message); }
            }
        }

        private static void MemberLeft(int port, string from)
        {
            lock (Sync)
            {
                memberCount--;
                Log("EasyTier peer node " + port + ": member left " + networkName + " from " + from + " (members: " + memberCount + ")");
                if (memberCount == 0 && easyTierGameListener != null)
                {
                    easyTierGameListener.Stop();
                    easyTierGameListener = null;
                    Log("backend: game server (EasyTier line) on 127.0.0.1:" + easyTierGamePort + " closed: no member joined");
                }
            }
        }

        // ---- secrets ----

        private static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            Random.GetBytes(bytes);
            return bytes;
        }

        private static string RandomHex(int byteCount)
        {
            return BitConverter.ToString(RandomBytes(byteCount)).Replace("-", "").ToLowerInvariant();
        }

        private static string RandomSecret(int length)
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            StringBuilder secret = new StringBuilder();
            while (secret.Length < length)
            {
                byte b = RandomBytes(1)[0];
                if (b < 248) secret.Append(alphabet[b % alphabet.Length]); // 248 = 4 * 62: no modulo bias
            }
            return secret.ToString();
        }

        private static byte[] HashPassword(byte[] salt, string password)
        {
            byte[] text = Encoding.UTF8.GetBytes(password);
            byte[] input = new byte[salt.Length + text.Length];
            Buffer.BlockCopy(salt, 0, input, 0, salt.Length);
            Buffer.BlockCopy(text, 0, input, salt.Length, text.Length);
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(input);
        }

        private static bool SameBytes(byte[] a, byte[] b)
        {
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}
