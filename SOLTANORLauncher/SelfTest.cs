/*
 * Checks FiveM.BuildJoinUrl and OnlineUpdate.CompareVersions against fixed expected results and
 * throws InvalidOperationException on the first mismatch, so returning normally means every check
 * passed.
 */
using System;

namespace QuareVo
{
    internal static class SelfTest
    {
        public static void Run()
        {
            String direct = FiveM.BuildJoinUrl("1.2.3.4:30120");
            String cfx = FiveM.BuildJoinUrl("abc123");
            if (direct != "fivem://connect/1.2.3.4:30120")
            {
                throw new InvalidOperationException("Direct URL test failed: " + direct);
            }
            if (cfx != "fivem://connect/cfx.re/join/abc123")
            {
                throw new InvalidOperationException("CFX URL test failed: " + cfx);
            }

            // Expects a positive result when the first version is newer and a negative one when it
            // is older, and zero for "1.0.0" against "1.0", so a missing trailing part must
            // compare as equal.
            if (OnlineUpdate.CompareVersions("1.0.1", "1.0.0") <= 0
                || OnlineUpdate.CompareVersions("1.0.0", "1.0.1") >= 0
                || OnlineUpdate.CompareVersions("1.0.0", "1.0") != 0)
            {
                throw new InvalidOperationException("Version compare test failed.");
            }
        }
    }
}
