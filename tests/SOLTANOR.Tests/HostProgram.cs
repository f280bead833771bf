using System;
using System.Threading;
using QuareVo;

namespace SOLTANOR.Tests
{
    // `SOLTANOR.Tests.exe --connect <apiBaseUrl> <token> <lineId> <endpoint>` stands in for a running
    // launcher whose line dialog connects an EasyTier line; the EasyTier test ends it as a user closes the launcher.
    public static class HostProgram
    {
        public static int Main(string[] args)
        {
            // Any other argument list returns 2 without any request.
            if (args.Length != 5 || args[0] != "--connect") return 2;
            SoltanorApi api = new SoltanorApi(args[1]);
            var bootstrap = api.Request("/api/network/bootstrap", "POST", new { lineId = int.Parse(args[3]) }, args[2]);
            SoltanorEasyTier.ConnectForAuthenticatedPlayer(args[4], bootstrap, Console.WriteLine);
            Console.WriteLine("CONNECTED");
            // Keeps the connection up until the test kills this process.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
