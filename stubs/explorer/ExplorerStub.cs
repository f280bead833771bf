// Stand-in for the Windows desktop shell (explorer.exe) together with the FiveM client's fivem:// handler:
// with no argument it registers the fivem URL protocol (in Mono's own registry) and stays running as the
// "explorer" process; with fivem://connect/<host:port> it connects to that game endpoint by TCP and says so.
// Not Windows Explorer and not FiveM.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace SoltanorStubs
{
    internal static class ExplorerStub
    {
        private const string ConnectPrefix = "fivem://connect/";

        private static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            if (args.Length == 0) return RunShell();
            if (args.Length == 1 && args[0].StartsWith(ConnectPrefix, StringComparison.OrdinalIgnoreCase))
                return Connect(args[0].Substring(ConnectPrefix.Length).TrimEnd('/'));
            Console.WriteLine("usage: explorer.exe                           run as the desktop shell (registers fivem://)");
            Console.WriteLine("       explorer.exe fivem://connect/<host:port>  FiveM: join the game server at host:port");
            return 2;
        }

        private static int RunShell()
        {
            string self = Process.GetCurrentProcess().MainModule.FileName;
            using (RegistryKey fivem = Registry.CurrentUser.CreateSubKey("Software\\Classes\\fivem"))
            {
                fivem.SetValue("", "URL:FiveM");
                fivem.SetValue("URL Protocol", "");
                using (RegistryKey command = fivem.CreateSubKey("shell\\open\\command"))
                    command.SetValue("", "\"" + self + "\" \"%1\"");
            }
            Console.WriteLine("explorer: desktop shell running (pid " + Process.GetCurrentProcess().Id + "); fivem:// registered to " + self);
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static int Connect(string target)
        {
            string line;
            bool connected = false;
            try
            {
                int split = target.LastIndexOf(':');
                int port;
                if (split < 1 || !int.TryParse(target.Substring(split + 1), out port) || port < 1 || port > 65535)
                    throw new ArgumentException("not a host:port address");
                string host = target.Substring(0, split).Trim('[', ']');
                using (TcpClient client = new TcpClient(host.Contains(":") ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork))
                {
                    // Only a bare TCP connect is made, and the socket is closed again at once; the
                    // real FiveM client goes on to load and join the server session.
                    IAsyncResult attempt = client.BeginConnect(host, port, null, null);
                    if (!attempt.AsyncWaitHandle.WaitOne(3000)) throw new TimeoutException("timed out after 3 s");
                    client.EndConnect(attempt);
                    connected = true;
                }
                line = "FiveM: connected to " + target;
            }
            catch (Exception ex)
            {
                line = "FiveM: could not connect to " + target + ": " + ex.Message;
            }
            Console.WriteLine(line);
            File.AppendAllText(Path.Combine(Environment.CurrentDirectory, "fivem-client.log"),
                line + Environment.NewLine, new UTF8Encoding(false));
            return connected ? 0 : 1;
        }
    }
}
