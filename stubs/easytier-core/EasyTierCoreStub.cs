// Stand-in for EasyTier's core (easytier-core.exe): takes the arguments SoltanorEasyTier builds
// (--network-name, --network-secret or --credential, -p tcp://host:port ...), joins the network through
// the first listed peer node that accepts it (the backend stand-in's line protocol "JOIN <name> <secret>"),
// and stays joined while it runs. Not EasyTier.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SoltanorStubs
{
    internal static class EasyTierCoreStub
    {
        private static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            string networkName = "", secret = "", credential = "";
            List<string> peers = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : "";
                switch (args[i])
                {
                    case "--network-name": networkName = value; i++; break;
                    case "--network-secret": secret = value; i++; break;
                    case "--credential": credential = value; i++; break;
                    case "-p": case "--peers": peers.Add(value); i++; break;
                }
            }
            string key = credential.Length > 0 ? credential : secret;
            if (networkName.Length == 0 || key.Length == 0 || peers.Count == 0)
                return Fail("easytier-core: need --network-name, --network-secret or --credential, and at least one -p peer");

            List<string> reasons = new List<string>();
            foreach (string url in peers)
            {
                string reason;
                TcpClient member = Join(url, networkName, key, out reason);
                if (member == null)
                {
                    reasons.Add(url + ": " + reason);
                    continue;
                }
                Console.WriteLine("easytier-core: joined " + networkName + " via " + url);
                Console.Out.Flush();
                using (member)
                {
                    try
                    {
                        byte[] buffer = new byte[4096];
                        while (member.GetStream().Read(buffer, 0, buffer.Length) > 0) { }
                    }
                    catch (IOException) { }
                }
                // The stub ends as soon as its one joined peer drops and never tries the peers
                // left in the list; the real easytier-core links to every listed peer and
                // reconnects lost ones instead of exiting.
                return Fail("easytier-core: peer " + url + " closed the connection; left " + networkName);
            }
            return Fail("easytier-core: could not join " + networkName + ": " + string.Join("; ", reasons));
        }

        private static int Fail(string message)
        {
            Console.WriteLine(message);
            Console.Out.Flush();
            return 1;
        }

        private static TcpClient Join(string url, string networkName, string key, out string reason)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "tcp" || uri.Port < 1)
            {
                reason = "only tcp://host:port peers are supported";
                return null;
            }
            TcpClient client = new TcpClient();
            try
            {
                IAsyncResult attempt = client.BeginConnect(uri.Host, uri.Port, null, null);
                if (!attempt.AsyncWaitHandle.WaitOne(3000)) throw new TimeoutException("connect timed out after 3 s");
                client.EndConnect(attempt);
                NetworkStream stream = client.GetStream();
                byte[] hello = Encoding.UTF8.GetBytes("JOIN " + networkName + " " + key + "\n");
                stream.Write(hello, 0, hello.Length);
                stream.ReadTimeout = 5000;
                StringBuilder answer = new StringBuilder();
                for (int b = stream.ReadByte(); b >= 0 && b != '\n' && answer.Length < 64; b = stream.ReadByte())
                    answer.Append((char)b);
                if (answer.ToString() == "OK")
                {
                    stream.ReadTimeout = System.Threading.Timeout.Infinite;
                    reason = null;
                    return client;
                }
                reason = answer.Length == 0 ? "the peer closed without an answer" : "the peer answered " + answer + " (network name or secret refused)";
            }
            catch (Exception ex)
            {
                reason = ex.Message;
            }
            client.Close();
            return null;
        }
    }
}
