using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using QuareVo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLTANOR.Tests
{
    /// <summary>
    /// Binds the collection name used by the test classes to StandIns as their shared fixture.
    /// </summary>
    [CollectionDefinition("stand-ins")]
    public sealed class StandInsCollection : ICollectionFixture<StandIns>
    {
    }

    // Starts the backend and desktop-shell stand-ins (stubs/) on test ports of this machine and
    // points the launcher's own config (beside the test assembly) at them.
    public sealed class StandIns : IDisposable
    {
        /// <summary>
        /// Fixed local ports: the API on 18765, the direct line on 31120, the EasyTier line on
        /// 31121, and two peers on 12010 and 12011.
        /// </summary>
        public const int ApiPort = 18765, GamePort = 31120, EasyTierGamePort = 31121, PeerPort = 12010;
        /// <summary>
        /// Root ends as the folder holding SOLTANOR.slnx. Work is a fresh temp folder per run, and
        /// ContentDirectory is its content subfolder, the one the backend settings name.
        /// </summary>
        public readonly string Root, Work, ContentDirectory;
        private readonly Process backend, shell;

        public StandIns()
        {
            Root = AppDomain.CurrentDomain.BaseDirectory;
            // Read before Root is walked up. For a base directory of .../bin/Debug/net48/,
            // trimming the slash and taking the parent folder's name gives Debug, which is used
            // later in the backend's bin path.
            string configuration = Path.GetFileName(Path.GetDirectoryName(Root.TrimEnd('/')));
            while (!File.Exists(Path.Combine(Root, "SOLTANOR.slnx"))) Root = Path.GetDirectoryName(Root.TrimEnd('/'));
            Work = Path.Combine(Path.GetTempPath(), "soltanor-tests-" + Guid.NewGuid().ToString("N"));
            ContentDirectory = Path.Combine(Work, "content");
            // Mono reads LocalApplicationData from XDG_DATA_HOME: the remembered login and network log of this
            // process and the launchers it starts stay in the work folder, not in the user's own.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Work, "data"));
            Directory.CreateDirectory(ContentDirectory);
            // Line ids 1 and 2 are the ones the tests pick: 2 is passed to --connect for the
            // EasyTier line.
            File.WriteAllText(Path.Combine(Work, "backend.settings.json"), "{\"apiPort\":" + ApiPort + ",\"contentDirectory\":\"content\",\"gamePort\":" + GamePort
                + ",\"peerPorts\":[" + PeerPort + "," + (PeerPort + 1) + "],\"easyTierGamePort\":" + EasyTierGamePort + ",\"networkName\":\"soltanor_test_net\",\"lines\":["
                + "{\"id\":1,\"name\":\"直连线路\",\"mode\":\"direct\",\"endpoint\":\"127.0.0.1:" + GamePort + "\"},"
                + "{\"id\":2,\"name\":\"EasyTier 线路\",\"mode\":\"easytier\",\"endpoint\":\"127.0.0.1:" + EasyTierGamePort + "\"}]}");
            // Two peers on 12010 and 12011, whose names the peer probe test looks for in its
            // result.
            File.WriteAllText(Path.Combine(ContentDirectory, "peers.json"), "{\"peers\":[{\"name\":\"测试节点 1\",\"url\":\"tcp://127.0.0.1:" + PeerPort
                + "\"},{\"name\":\"测试节点 2\",\"url\":\"tcp://127.0.0.1:" + (PeerPort + 1) + "\"}]}");
            // The default update file: latest 3.2.1 and an empty minimum. The update test writes
            // its own and then restores this one.
            WriteUpdate("3.2.1", "");

            string stubs = Path.Combine(Root, "build", "stubs");
            Directory.CreateDirectory(Path.Combine(Store.AppDirectory, "network"));
            // The core goes into the app's network folder, the same path the missing-core test
            // moves aside and back.
            File.Copy(Path.Combine(stubs, "easytier-core.exe"), Path.Combine(Store.AppDirectory, "network", "easytier-core.exe"), true);
            File.Copy(Path.Combine(stubs, "explorer.exe"), Path.Combine(Work, "explorer.exe"), true);
            // The launcher config holds only the API and content URLs, both on the local API port.
            // Dispose deletes this file.
            Store.SaveConfig(new LauncherConfig { ApiBaseUrl = "http://127.0.0.1:" + ApiPort, ContentBaseUrl = "http://127.0.0.1:" + ApiPort + "/content" });

            // The build configuration found above picks the backend's bin folder, and the settings
            // file is passed as its single argument.
            backend = Start("mono", Quote(Path.Combine(Root, "stubs", "backend", "bin", configuration, "net48", "SOLTANORBackendStub.exe")) + " " + Quote(Path.Combine(Work, "backend.settings.json")), Work);
            shell = Start(Path.Combine(Work, "explorer.exe"), "", Work);
            // Ready when the API port accepts TCP, a process named explorer exists and the fivem
            // protocol is registered. If any of these is still missing after 20 s, fixture setup
            // fails.
            Assert.True(WaitFor(() => Reachable(ApiPort) && Process.GetProcessesByName("explorer").Length > 0 && FiveM.IsProtocolRegistered(), 20000), "stand-ins did not start");
        }

        internal SoltanorApi Api
        {
            // Each read returns a new client pointed at the local API port.
            get { return new SoltanorApi("http://127.0.0.1:" + ApiPort); }
        }

        internal SoltanorSession NewPlayer(string prefix)
        {
            string name = prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Creates the account (last argument true) with the password "password-" plus the
            // name, so tests can sign in as it again.
            return Api.Authenticate(name, "password-" + name, "", true);
        }

        public void WriteUpdate(string latest, string minimum)
        {
            // Rewrites content/update.json. The other fields are fixed, with forceUpdate false and
            // an empty download URL and hash.
            File.WriteAllText(Path.Combine(ContentDirectory, "update.json"), "{\"latestVersion\":\"" + latest + "\",\"minimumVersion\":\"" + minimum
                + "\",\"forceUpdate\":false,\"downloadUrl\":\"\",\"changelog\":\"测试\",\"sha256\":\"\"}");
        }

        public static Process Start(string file, string arguments, string directory)
        {
            // Both streams are redirected and read asynchronously into empty handlers, so a child
            // never stalls on a full pipe and its output is discarded.
            ProcessStartInfo start = new ProcessStartInfo(file, arguments) { WorkingDirectory = directory, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            Process process = Process.Start(start);
            process.OutputDataReceived += delegate { };
            process.ErrorDataReceived += delegate { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public static string Quote(string value)
        {
            return "\"" + value + "\"";
        }

        public static bool Reachable(int port)
        {
            try
            {
                // One TCP connect to loopback. Any SocketException, such as a refused connection,
                // counts as unreachable.
                using (TcpClient client = new TcpClient()) { client.Connect("127.0.0.1", port); return true; }
            }
            catch (SocketException) { return false; }
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Checks every 100 ms and pumps WinForms messages in between, so forms on this thread
            // keep working. It returns false only after a failed check once the time budget has
            // passed.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Application.DoEvents();
                Thread.Sleep(100);
            }
            return true;
        }

        public static T Field<T>(object owner, string name)
        {
            // Reads a private instance field by name. A wrong name makes GetField return null and
            // this line throw NullReferenceException, and a wrong type throws
            // InvalidCastException.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        // Shows a dialog as the program does and drives it like a user: `step` runs on the dialog's own
        // message loop every 100 ms until it returns true; the dialog is closed after 30 s at the latest.
        public static DialogResult Drive(Form dialog, Func<int, bool> step)
        {
            int tick = 0;
            Stopwatch watch = Stopwatch.StartNew();
            // This WinForms timer ticks on the modal loop that ShowDialog runs, so step sees a
            // shown dialog. step gets 0, 1, 2 and so on, and returning true only stops the timer,
            // so the dialog must already be closing for ShowDialog to return.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    // After 30 s the timer closes the dialog, which makes ShowDialog return
                    // Cancel.
                    if (watch.ElapsedMilliseconds > 30000) { timer.Stop(); dialog.Close(); }
                    else if (step(tick++)) timer.Stop();
                };
                timer.Start();
                return dialog.ShowDialog();
            }
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException for a process that has already exited, which
            // is ignored here.
            foreach (Process process in new[] { backend, shell })
            {
                try { process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
            }
            File.Delete(Store.ConfigPath);
            // Deleting Work also removes the remembered login and network log, since XDG_DATA_HOME
            // points inside it.
            Directory.Delete(Work, true);
        }
    }
}
