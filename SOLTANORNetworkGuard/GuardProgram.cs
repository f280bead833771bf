/*
 * Ties an EasyTier core's lifetime to one launcher process. After validating arguments, the
 * program confirms the launcher by pid and start time, connects to the launcher's named pipe,
 * reads the core's command line from it, and starts the core without a window. It then writes
 * READY back and polls every 500 ms until the core exits or the launcher is no longer that
 * process. The finally block kills a core that is still running. Exit code 2 means bad arguments,
 * 1 means any failure with its message on stderr, and 0 means a normal end.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace QuareVo.NetworkGuard
{
    // 星港组网守护组件：由登录器以 --watch 启动，替登录器启动 EasyTier 核心，
    // 并在登录器进程退出时结束该核心，确保关闭登录器即断开组网。
    internal static class GuardProgram
    {
        private static int Main(string[] args)
        {
            long startTicks;
            int pid;
            // Exactly five arguments are required. Only the pid and start ticks are parsed here;
            // the pipe name and core path are used as given.
            if (args.Length != 5 || args[0] != "--watch"
                || !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out pid)
                || !long.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out startTicks))
            {
                Console.Error.WriteLine("用法：SOLTANORNetworkGuard.exe --watch <pid> <startTicksUtc> \"<pipe>\" \"<core>\"");
                return 2;
            }
            try
            {
                // The check runs before the pipe and the core are touched, so a launcher that has
                // already gone, or a reused pid, starts nothing.
                if (!IsLauncher(pid, startTicks)) throw new InvalidOperationException("登录器进程已退出或身份不符，未启动组网。");
                string core = Path.GetFullPath(args[4]);
                if (!File.Exists(core)) throw new FileNotFoundException("找不到 EasyTier 核心。", core);
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", args[3], PipeDirection.InOut))
                {
                    // Connect waits at most 10 seconds. On timeout it throws, and the outer catch
                    // turns that into exit code 1 without starting the core.
                    pipe.Connect(10000);
                    string coreArguments;
                    // leaveOpen is true so that disposing the reader keeps the pipe open for the
                    // READY reply. ReadString expects the length-prefixed format that
                    // BinaryWriter.Write(string) produces.
                    using (BinaryReader reader = new BinaryReader(pipe, Encoding.UTF8, true)) coreArguments = reader.ReadString();
                    ProcessStartInfo psi = new ProcessStartInfo(core, coreArguments);
                    psi.WorkingDirectory = Path.GetDirectoryName(core);
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    using (Process easyTier = Process.Start(psi))
                    {
                        try
                        {
                            // READY is written only after Process.Start has returned, so the
                            // launcher learns the core was started rather than merely requested.
                            using (BinaryWriter writer = new BinaryWriter(pipe, Encoding.UTF8, true)) { writer.Write("READY"); writer.Flush(); }
                            while (!easyTier.HasExited && IsLauncher(pid, startTicks)) Thread.Sleep(500);
                        }
                        finally
                        {
                            // This runs on a normal loop exit and on any exception inside the try,
                            // such as a failed READY write, so the core is not left running. The
                            // wait after Kill is capped at 8 seconds.
                            if (!easyTier.HasExited)
                            {
                                easyTier.Kill();
                                easyTier.WaitForExit(8000);
                            }
                        }
                    }
                }
                // The program returns 0 whether the core exited on its own or was killed because
                // the launcher left.
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("星港组网守护组件：" + ex.Message);
                return 1;
            }
        }

        // 以 PID 和启动时间共同确认是同一个登录器进程，避免 PID 被复用时误判。
        // 启动时间在不同进程中读取会有毫秒级误差，按一秒内视为相同。
        private static bool IsLauncher(int pid, long startTicks)
        {
            try
            {
                using (Process launcher = Process.GetProcessById(pid))
                {
                    // GetProcessById throws ArgumentException for an unknown pid, and StartTime
                    // can throw InvalidOperationException once the process has exited; both cases
                    // count as "not the launcher". For example, start times 0.4 s apart differ by
                    // 4,000,000 ticks, which is under TicksPerSecond (10,000,000), so the result
                    // is true.
                    return !launcher.HasExited && Math.Abs(launcher.StartTime.ToUniversalTime().Ticks - startTicks) < TimeSpan.TicksPerSecond;
                }
            }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
        }
    }
}
