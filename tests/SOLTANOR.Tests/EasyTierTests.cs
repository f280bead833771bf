/*
 * Tests the EasyTier line end to end and the rules that
 * SoltanorEasyTier.ConnectForAuthenticatedPlayer applies to a bootstrap document. The end-to-end
 * test runs the test assembly itself with --connect as a separate process, so killing that process
 * plays the launcher exiting. The remaining tests parse hand-written JSON with Store.ParseJson and
 * expect an InvalidOperationException whose message names the broken rule. Two files set up by the
 * fixture, the copied easytier-core.exe and the launcher config, are moved or rewritten here and
 * put back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using QuareVo;
using Xunit;

namespace SOLTANOR.Tests
{
    [Collection("stand-ins")]
    public sealed class EasyTierTests
    {
        /// <summary>
        /// Shared fixture that holds the ports and the line settings these tests rely on.
        /// </summary>
        private readonly StandIns standIns;

        public EasyTierTests(StandIns fixture)
        {
            standIns = fixture;
        }

        [Fact]
        public void EasyTierLineConnectsThroughGuardAndEndsWithTheLauncher()
        {
            SoltanorSession player = standIns.NewPlayer("et");
            // The port must start closed, so the later check proves the connect opened it.
            Assert.False(StandIns.Reachable(StandIns.EasyTierGamePort));
            ProcessStartInfo start = new ProcessStartInfo("mono", StandIns.Quote(Path.Combine(Store.AppDirectory, "SOLTANOR.Tests.exe"))
                + " --connect http://127.0.0.1:" + StandIns.ApiPort + " " + player.Token + " 2 127.0.0.1:" + StandIns.EasyTierGamePort)
                { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Store.AppDirectory };
            using (Process launcher = Process.Start(start))
            {
                string output = "";
                while (!output.EndsWith("CONNECTED\n") && !launcher.StandardOutput.EndOfStream) output += launcher.StandardOutput.ReadLine() + "\n";
                Assert.Contains("EasyTier 已启动", output);
                Assert.EndsWith("CONNECTED\n", output);
                Assert.True(StandIns.Reachable(StandIns.EasyTierGamePort));
                Assert.NotEmpty(Process.GetProcessesByName("easytier-core"));
                // Killing the launcher must also end every easytier-core process and close the
                // game port, within 10 s and 5 s respectively.
                launcher.Kill();
            }
            Assert.True(StandIns.WaitFor(() => Process.GetProcessesByName("easytier-core").Length == 0, 10000));
            Assert.True(StandIns.WaitFor(() => !StandIns.Reachable(StandIns.EasyTierGamePort), 5000));
        }

        [Fact]
        public void PeerProbeListsThePublicPeers()
        {
            // The probe reads the two nodes in the fixture's peers.json, and neither may be
            // reported unreachable.
            string result = SoltanorEasyTier.ProbeBootstrapPeersForInternalTest();
            Assert.Contains("测试节点 1：", result);
            Assert.Contains("测试节点 2：", result);
            Assert.DoesNotContain("不可连接", result);
        }

        [Fact]
        public void MissingCoreOrContentServerEndInARepairMessage()
        {
            string core = Path.Combine(Store.AppDirectory, "network", "easytier-core.exe");
            // Saved first because the test later writes a reduced config.
            LauncherConfig saved = Store.LoadConfig();
            // Moving the core binary aside makes the next connect fail with the missing-component
            // message.
            File.Move(core, core + ".moved");
            try
            {
                // Built from the Network and Peers constants, so the asserted message comes from
                // the missing core and not from the config rules.
                var bootstrap = (Dictionary<string, object>)Store.ParseJson("{" + Network + Peers + "}");
                Assert.Contains("缺少 EasyTier 组网组件", Assert.Throws<InvalidOperationException>(() =>
                    SoltanorEasyTier.ConnectForAuthenticatedPlayer("127.0.0.1:1", bootstrap, null)).Message);
                // Only ApiBaseUrl is kept, so ContentBaseUrl is unset and the peer probe must fail
                // with the unconfigured contentBaseUrl message.
                Store.SaveConfig(new LauncherConfig { ApiBaseUrl = saved.ApiBaseUrl });
                Assert.Contains("未配置 contentBaseUrl", Assert.Throws<InvalidOperationException>(() => SoltanorEasyTier.ProbePublicPeerLatencies()).Message);
            }
            finally
            {
                File.Move(core + ".moved", core);
                Store.SaveConfig(saved);
            }
        }

        /// <summary>
        /// Bootstrap fragments that the tests join and wrap in braces to form one JSON object. XiAn
        /// and XiAnTampered leave routePolicy open, so each case closes it either with or without
        /// requiredPathLen.
        /// </summary>
        private const string Network = "\"networkName\":\"soltanor_test_net\",\"networkSecret\":\"abcdefghijkl\"";
        private const string Peers = ",\"peers\":[\"tcp://127.0.0.1:1\"]";
        private const string XiAn = ",\"routePolicy\":{\"mode\":\"xian_relay\",\"peer\":\"udp://203.0.113.10:56791\",\"requiredNextHop\":\"SOLTANOR-XIAN-RELAY\",\"targetIpv4\":\"10.144.144.1\",\"disableP2p\":true";

        private const string XiAnTampered = ",\"routePolicy\":{\"mode\":\"xian_relay\",\"peer\":\"udp://127.0.0.1:56791\",\"requiredNextHop\":\"SOLTANOR-XIAN-RELAY\",\"targetIpv4\":\"10.144.144.1\",\"disableP2p\":true";

        /// <summary>
        /// Each case breaks one rule: a network name that is too short, a udp peer, nine peers
        /// against the 1 to 8 limit, a p2p policy whose only peer is on the closed port 1, a relay
        /// policy with requiredPathLen 2, the same policy without it, and a relay with a changed
        /// peer host.
        /// </summary>
        [Theory]
        [InlineData("\"networkName\":\"x\",\"networkSecret\":\"abcdefghijkl\"" + Peers, "EasyTier 网络名或密钥格式不正确")]
        [InlineData(Network + ",\"peers\":[\"udp://127.0.0.1:1\"]", "EasyTier 节点地址无效")]
        [InlineData(Network + ",\"peers\":[\"tcp://a:1\",\"tcp://b:1\",\"tcp://c:1\",\"tcp://d:1\",\"tcp://e:1\",\"tcp://f:1\",\"tcp://g:1\",\"tcp://h:1\",\"tcp://i:1\"]", "请启用 1 至 8 个 EasyTier 组网节点")]
        [InlineData(Network + Peers + ",\"routePolicy\":{\"mode\":\"p2p\"}", "所有 EasyTier 组网节点均无法 TCP 连接")]
        [InlineData(Network + Peers + XiAn + ",\"requiredPathLen\":2}", "网络名称或 FiveM 目标与专属节点配置不一致")]
        [InlineData(Network + Peers + XiAn + "}", "西安专属线路缺少必要的路径限制")]
        [InlineData(Network + Peers + XiAnTampered + ",\"requiredPathLen\":2}", "专属中转线路配置异常")]
        public void ConnectionConfigRulesEachEndInTheirOwnMessage(string config, string message)
        {
            var bootstrap = (Dictionary<string, object>)Store.ParseJson("{" + config + "}");
            // ThrowsAny also accepts subclasses, and only a substring of the message is compared.
            InvalidOperationException error = Assert.ThrowsAny<InvalidOperationException>(() =>
                SoltanorEasyTier.ConnectForAuthenticatedPlayer("127.0.0.1:1", bootstrap, null));
            Assert.Contains(message, error.Message);
        }
    }
}
