/*
 * Starts the launcher: it enforces a single instance, checks for updates, loads the config,
 * repeats a modal login until the server accepts a session, and then runs the main window with
 * that session. The WPF application starts with explicit shutdown so that closing a login dialog
 * doesn't end it.
 */
using System;
using System.Windows;

namespace QuareVo
{
    internal static class WpfProgram
    {
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                // These arguments only show a notice and exit; no test runs here.
                if (args.Length > 0 && (args[0] == "--self-test" || args[0] == "--render-preview"))
                {
                    SoltanorThemedDialog.Show(null, "WPF 版本请使用窗口进行测试；原 WinForms 版保留了旧的命令行自检。", "solremex");
                    return;
                }
                // OR-ing adds TLS 1.2 to the enabled protocols without removing any, before the
                // first API call.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                bool notRunning;
                // The using block holds the mutex for the whole run; a second process gets
                // notRunning false and exits.
                using (var mutex = new System.Threading.Mutex(true, "QuareVoSingleInstance", out notRunning))
                {
                    if (!notRunning)
                    {
                        SoltanorThemedDialog.Show(null, "会玩城已经运行。", "solremex");
                        return;
                    }
	                    if (!OnlineUpdate.EnsureAllowedToRun()) return;
	                    var config = Store.LoadConfig();
	                    var api = new SoltanorApi(config.ApiBaseUrl);
                    var wpfApp = new System.Windows.Application();
                    wpfApp.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    SoltanorSession authSession = null;
                    // Cancelling the login, or getting no session, exits; a session rejected by
                    // CheckLogin shows the error and reopens login.
                    while (authSession == null)
                    {
                        var login = new WpfLoginWindow(api, true);
                        if (login.ShowDialog() != true || login.Session == null) return;
                        try
                        {
                            api.CheckLogin(login.Session);
                            authSession = login.Session;
                        }
                        catch (Exception authException)
                        {
                            SoltanorThemedDialog.Show(null, "账号验证失败：" + authException.Message, "solremex");
                        }
                    }
                    // Only now does closing the main window end the application.
                    wpfApp.ShutdownMode = ShutdownMode.OnMainWindowClose;
                    wpfApp.Run(new WpfLauncherWindow(config, authSession));
                }
            }
	            catch (Exception ex)
	            {
	                SoltanorThemedDialog.Show(null, "登录器启动失败：" + ex.Message, "solremex");
	            }
	        }
	    }
	}
