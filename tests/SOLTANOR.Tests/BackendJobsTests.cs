/*
 * Drives the launcher's login, registration, line choice, update check, game join and sign-out
 * flows against the shared StandIns fixture, which xUnit passes to the constructor. Each dialog
 * test shows a real form through StandIns.Drive and works its private controls through
 * StandIns.Field, so the control field names used here must match the forms. Tests that need an
 * account get a fresh one from NewPlayer, whose password is "password-" plus the generated name.
 * The tests that change update.json or the process-wide current directory put them back in finally
 * blocks. The remembered login is left as the last test wrote it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using QuareVo;
using Xunit;

namespace SOLTANOR.Tests
{
    [Collection("stand-ins")]
    public sealed class BackendJobsTests
    {
        /// <summary>
        /// One fixture instance serves the whole collection, so state changed through it here is
        /// seen by later tests.
        /// </summary>
        private readonly StandIns standIns;

        public BackendJobsTests(StandIns fixture)
        {
            standIns = fixture;
        }

        // Fills the login dialog as a user does and presses one of its buttons.
        private static void Fill(SoltanorLoginDialog dialog, string name, string password, string confirm)
        {
            // All three boxes are set on every call, so passing an empty confirm clears whatever
            // an earlier registration step left in that box.
            StandIns.Field<TextBox>(dialog, "username").Text = name;
            StandIns.Field<TextBox>(dialog, "password").Text = password;
            StandIns.Field<TextBox>(dialog, "passwordConfirm").Text = confirm;
        }

        private static void Press(Form dialog, string button)
        {
            StandIns.Field<Button>(dialog, button).PerformClick();
        }

        [Fact]
        public void LoginRemembersPasswordAndRejectsAWrongOne()
        {
            SoltanorSession player = standIns.NewPlayer("login");
            string password = "password-" + player.Username;
            using (SoltanorLoginDialog login = new SoltanorLoginDialog(standIns.Api, false))
            {
                // The step keeps returning false, so Drive re-reads the note every 100 ms until
                // the HTTP 401 text appears. Only then does it close the dialog and stop.
                string note = null;
                StandIns.Drive(login, tick =>
                {
                    // Tick 0 submits the wrong password. The later ticks only poll for the answer.
                    if (tick == 0) { Fill(login, player.Username, "wrong-password", ""); Press(login, "loginButton"); return false; }
                    note = StandIns.Field<Label>(login, "note").Text;
                    if (!note.Contains("HTTP 401")) return false;
                    login.Close();
                    return true;
                });
                Assert.Contains("账号或密码错误", note);
                // A rejected login must leave Session null.
                Assert.Null(login.Session);
            }
            using (SoltanorLoginDialog login = new SoltanorLoginDialog(standIns.Api, false))
            {
                // Everything happens in one tick. On success the dialog closes itself with OK,
                // which is what ShowDialog hands back as result.
                DialogResult result = StandIns.Drive(login, tick =>
                {
                    Fill(login, player.Username, password, "");
                    StandIns.Field<CheckBox>(login, "autoCheck").Checked = true;
                    Press(login, "loginButton");
                    return true;
                });
                Assert.Equal(DialogResult.OK, result);
                standIns.Api.CheckLogin(login.Session);
            }
            // Ticking autoCheck before logging in stores the username, password and auto-login
            // flag. DisableAutoLogin then clears only the flag and keeps the password.
            Assert.Equal(player.Username, SoltanorRememberedLogin.Username);
            Assert.Equal(password, SoltanorRememberedLogin.Password);
            Assert.True(SoltanorRememberedLogin.AutoLogin);
            SoltanorRememberedLogin.DisableAutoLogin();
            Assert.Equal(password, SoltanorRememberedLogin.Password);
            Assert.False(SoltanorRememberedLogin.AutoLogin);
        }

        [Fact]
        public void RegistrationChecksPasswordsBeforeAnyRequest()
        {
            // An eight-hex-digit random suffix gives a name that no earlier test or run has used.
            string name = "reg" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (SoltanorLoginDialog dialog = new SoltanorLoginDialog(standIns.Api, false))
            {
                string shortNote = null, mismatchNote = null;
                DialogResult result = StandIns.Drive(dialog, tick =>
                {
                    // Each tick begins with a press of registerButton. The press on tick 0 comes
                    // one timer interval before any field is filled, and the checks start only
                    // from tick 1.
                    Press(dialog, "registerButton");
                    if (tick == 0) return false;
                    Fill(dialog, name, "short", "short");
                    Press(dialog, "registerButton");
                    // The note is read right after the click, so the length and mismatch messages
                    // must be set synchronously by the dialog, before any request. "short" has 5
                    // characters, below the 10 the message names, and "long-enough-1" has 13.
                    shortNote = StandIns.Field<Label>(dialog, "note").Text;
                    Fill(dialog, name, "long-enough-1", "long-enough-2");
                    Press(dialog, "registerButton");
                    mismatchNote = StandIns.Field<Label>(dialog, "note").Text;
                    // With the last argument false (NewPlayer passes true to create accounts),
                    // signing in as this name must fail. That shows neither rejected press created
                    // the account.
                    Assert.ThrowsAny<InvalidOperationException>(() => standIns.Api.Authenticate(name, "long-enough-1", "", false));
                    // Matching passwords register the account, the dialog ends with OK, and its
                    // Session carries the new name.
                    Fill(dialog, name, "long-enough-1", "long-enough-1");
                    Press(dialog, "registerButton");
                    return true;
                });
                Assert.Equal("注册密码至少需要 10 位。", shortNote);
                Assert.Equal("两次输入的密码不一致，请重新确认。", mismatchNote);
                Assert.Equal(DialogResult.OK, result);
                Assert.Equal(name, dialog.Session.Username);
            }
        }

        [Fact]
        public void DiagnosisReportsHealth()
        {
            // Only the fifth step of the diagnosis report, the HTTPS /health request, is checked,
            // and it must show HTTP 200.
            Assert.Contains("⑤ HTTPS /health（应用实际请求）：HTTP 200", standIns.Api.Diagnose());
        }

        [Fact]
        public void LineDialogListsLinesAndSelectsTheDirectLine()
        {
            SoltanorSession player = standIns.NewPlayer("lines");
            using (SoltanorLineDialog dialog = new SoltanorLineDialog(standIns.Api, player))
            {
                ListBox list = StandIns.Field<ListBox>(dialog, "list");
                // Lines come in the order the fixture's backend settings list them, id 1 direct
                // and then id 2 easytier.
                Assert.Equal(new[] { "direct", "easytier" }, list.Items.Cast<SoltanorLine>().Select(line => line.Mode));
                DialogResult result = StandIns.Drive(dialog, tick => { list.SelectedIndex = 0; Press(dialog, "joinButton"); return true; });
                Assert.Equal(DialogResult.OK, result);
                Assert.Equal("127.0.0.1:" + StandIns.GamePort, dialog.SelectedLine.Endpoint);
            }
        }

        [Fact]
        public void UpdateCheckStopsOnlyForARequiredVersion()
        {
            try
            {
                // With the fixture's default update.json (latest 3.2.1, no minimum), the check
                // lets the program run.
                Assert.True(OnlineUpdate.EnsureAllowedToRun());
                // A required minimum of 9.0.0 makes EnsureAllowedToRun show UpdateDialog and
                // return false once that dialog is cancelled.
                standIns.WriteUpdate("9.0.0", "9.0.0");
                bool shown = false;
                // EnsureAllowedToRun blocks inside the dialog's message loop, so this WinForms
                // timer ticks on that loop. It finds the open UpdateDialog and presses its cancel
                // button.
                using (Timer timer = new Timer { Interval = 200 })
                {
                    timer.Tick += delegate
                    {
                        // OpenForms is copied to an array first because clicking cancel closes a
                        // form and changes the collection being walked.
                        foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                        {
                            if (open is UpdateDialog) { shown = true; timer.Stop(); ((Button)open.CancelButton).PerformClick(); }
                        }
                    };
                    timer.Start();
                    Assert.False(OnlineUpdate.EnsureAllowedToRun());
                }
                // shown proves the false result came from the dialog being displayed and
                // cancelled.
                Assert.True(shown);
            }
            finally
            {
                // Restores the fixture's default so later update checks pass.
                standIns.WriteUpdate("3.2.1", "");
            }
        }

        [Fact]
        public void StartGameHandsTheJoinToTheDesktopShell()
        {
            SoltanorSession player = standIns.NewPlayer("join");
            SoltanorLine direct = standIns.Api.GetLines(player).First(line => line.Mode == "direct");
            // The log is expected in Work, where StandIns copied explorer.exe.
            string log = Path.Combine(standIns.Work, "fivem-client.log");
            string directory = Environment.CurrentDirectory;
            // The current directory is process-wide, so it is switched to Work for the join and
            // put back in the finally block.
            Environment.CurrentDirectory = standIns.Work;
            try
            {
                using (LauncherForm form = new LauncherForm(player))
                {
                    form.JoinGame(direct);
                    Assert.Contains("已签发入城授权", StandIns.Field<Label>(form, "status").Text);
                    Assert.True(StandIns.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("connected to 127.0.0.1:" + StandIns.GamePort), 10000));
                    // A second join with the same player must give a different status than the
                    // first, so a repeat join is told apart from a new one.
                    form.JoinGame(direct);
                    Assert.Contains("账号已绑定入城授权", StandIns.Field<Label>(form, "status").Text);
                }
            }
            finally
            {
                Environment.CurrentDirectory = directory;
            }
        }

        [Fact]
        public void SignOutReturnsToLoginWithoutAutoLogin()
        {
            SoltanorSession first = standIns.NewPlayer("out");
            SoltanorSession second = standIns.NewPlayer("again");
            // Stores a remembered login for the first player with both flags set, so the test can
            // see SignOut turn auto-login off.
            SoltanorRememberedLogin.Save(first.Username, "password-" + first.Username, true, true);
            LauncherForm form = new LauncherForm(first);
            form.Show();
            // Starts as true, so the assert only passes if the timer really found the login dialog
            // and read an unchecked box.
            bool autoLoginOffered = true;
            // SignOut blocks while it shows the login dialog. The timer, ticking on that loop,
            // picks the dialog up from OpenForms, reads autoCheck and signs in as the second
            // player.
            using (Timer timer = new Timer { Interval = 200 })
            {
                timer.Tick += delegate
                {
                    SoltanorLoginDialog login = Application.OpenForms.OfType<SoltanorLoginDialog>().FirstOrDefault();
                    if (login == null) return;
                    timer.Stop();
                    autoLoginOffered = StandIns.Field<CheckBox>(login, "autoCheck").Checked;
                    Fill(login, second.Username, "password-" + second.Username, "");
                    Press(login, "loginButton");
                };
                timer.Start();
                form.SignOut();
            }
            // After SignOut returns, the same form must still be visible and show the second
            // player's name.
            Assert.False(autoLoginOffered);
            Assert.False(SoltanorRememberedLogin.AutoLogin);
            Assert.True(form.Visible);
            Assert.Contains(second.Username, StandIns.Field<Label>(form, "status").Text);
            // The form was shown rather than created in a using block, so it is closed by hand.
            form.Close();
        }
    }
}
