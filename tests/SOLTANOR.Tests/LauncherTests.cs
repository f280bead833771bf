/*
 * Runs SOLTANORLauncher.exe under mono in its --self-test and --render-preview modes, and checks
 * helpers that need no backend: the Store config round trip, FiveM join-URL building, OnlineUpdate
 * version comparison and the rules form's search. RunLauncher waits up to 60 s for each child
 * process. StoreKeepsEveryConfigField overwrites the launcher config the fixture wrote and
 * restores it in a finally block, because other tests read that file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using QuareVo;
using Xunit;

namespace SOLTANOR.Tests
{
    [Collection("stand-ins")]
    public sealed class LauncherTests
    {
        private static Process RunLauncher(string arguments)
        {
            Process process = StandIns.Start("mono", StandIns.Quote(Path.Combine(Store.AppDirectory, "SOLTANORLauncher.exe")) + " " + arguments, Store.AppDirectory);
            // A launcher still running after 60 s fails the test here. ExitCode is read only after
            // the process has exited.
            Assert.True(process.WaitForExit(60000));
            return process;
        }

        [Fact]
        public void SelfTestExitsZero()
        {
            Assert.Equal(0, RunLauncher("--self-test").ExitCode);
        }

        [Fact]
        public void PreviewDrawsTheMainWindow()
        {
            string output = Path.Combine(Path.GetTempPath(), "preview-" + Guid.NewGuid().ToString("N") + ".png");
            Assert.Equal(0, RunLauncher("--render-preview " + StandIns.Quote(output)).ExitCode);
            using (Bitmap preview = new Bitmap(output))
            {
                Assert.Equal(new Size(980, 640), preview.Size);
                Color first = preview.GetPixel(0, 0);
                // Samples 64 points on a diagonal, from (0,0) to (945,630) in steps of 15 and 10,
                // and passes if any differs from the corner, so the image is not one flat colour.
                Assert.Contains(Enumerable.Range(0, 64), i => preview.GetPixel(i * 15, i * 10) != first);
            }
            File.Delete(output);
        }

        [Fact]
        public void StoreKeepsEveryConfigField()
        {
            // Kept so the finally block can put back the config the fixture points at its local
            // ports.
            LauncherConfig saved = Store.LoadConfig();
            LauncherConfig config = new LauncherConfig
            {
                ServerName = "测试城", ApiBaseUrl = "https://api.test", ContentBaseUrl = "https://content.test", WebsiteUrl = "https://site.test",
                KookUrl = "https://kook.test", Announcement = "公告 \"引号\"", Rules = new[] { "规则一", "规则二", "规则三" }, AccentColor = "#123456",
                CarouselIntervalSeconds = 9, Ads = new[] { new AdItem { Image = "a.png", Title = "标题", Subtitle = "副标题", LinkUrl = "https://ad.test" } }
            };
            try
            {
                Store.SaveConfig(config);
                LauncherConfig loaded = Store.LoadConfig();
                // Each public field is compared through its JavaScriptSerializer output, so arrays
                // such as Rules and Ads are compared by content, not by reference.
                foreach (System.Reflection.FieldInfo field in typeof(LauncherConfig).GetFields())
                {
                    Assert.Equal(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(field.GetValue(config)),
                        new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(field.GetValue(loaded)));
                }
            }
            finally
            {
                Store.SaveConfig(saved);
            }
        }

        [Fact]
        public void JoinUrlAndVersionRules()
        {
            Assert.Equal("fivem://connect/cfx.re/join/abc123", FiveM.BuildJoinUrl(" https://cfx.re/join/abc123 "));
            Assert.Equal("fivem://connect/play.test:30120", FiveM.BuildJoinUrl("http://play.test:30120/"));
            Assert.Equal("fivem://connect/play.test", FiveM.BuildJoinUrl("https://play.test"));
            Assert.Equal("fivem://connect/1.2.3.4:30120", FiveM.BuildJoinUrl("fivem://connect/1.2.3.4:30120"));
            Assert.Equal("", FiveM.BuildJoinUrl("  "));
            Assert.Equal("http://1.2.3.4:30120", FiveM.GetDirectHttpBase("fivem://connect/1.2.3.4:30120/"));
            Assert.Equal("https://play.test", FiveM.GetDirectHttpBase("https://play.test/"));
            Assert.Equal("", FiveM.GetDirectHttpBase("abc123"));
            Assert.Equal("", FiveM.GetDirectHttpBase("cfx.re/join/abc123"));
            // 3.10.0 beats 3.9.9, so parts are compared as numbers. A leading v and a -beta suffix
            // do not change the result for v3.2 against 3.2.0-beta, and null compares lower than
            // 0.0.1.
            Assert.Equal(1, OnlineUpdate.CompareVersions("3.10.0", "3.9.9"));
            Assert.Equal(0, OnlineUpdate.CompareVersions("v3.2", "3.2.0-beta"));
            Assert.Equal(-1, OnlineUpdate.CompareVersions(null, "0.0.1"));
        }

        [Fact]
        public void RulesCentreLoadsEmbeddedRulesAndSearchNarrows()
        {
            using (SoltanorRulesForm rules = new SoltanorRulesForm())
            {
                ListBox navigation = StandIns.Field<ListBox>(rules, "navigation");
                int all = navigation.Items.Count;
                Assert.True(all >= 5);
                // Setting the search text refilters navigation at once, with no message loop. NLR
                // must match some but not all sections, an unknown word matches none, and the
                // section title then shows the no-match text.
                StandIns.Field<TextBox>(rules, "search").Text = "NLR";
                Assert.InRange(navigation.Items.Count, 1, all - 1);
                StandIns.Field<TextBox>(rules, "search").Text = "没有这个词";
                Assert.Empty(navigation.Items);
                Assert.Equal("没有匹配的规则", StandIns.Field<Label>(rules, "sectionTitle").Text);
            }
        }
    }
}
