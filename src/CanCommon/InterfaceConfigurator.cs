/*
 * Sets a CAN interface's bitrate by running the ip command three times: down, set type and
 * bitrate, then up. A nonzero exit from any step throws InvalidOperationException with the command
 * and its stderr, so the later steps don't run.
 */
using System;
using System.Diagnostics;

namespace CanCommon
{
    public static class InterfaceConfigurator
    {
        public static void SetBitrate(string iface, int bitrate)
        {
            // A CAN interface refuses a new bitrate while it is up.
            Ip("link", "set", iface, "down");
            Ip("link", "set", iface, "type", "can", "bitrate", bitrate.ToString());
            Ip("link", "set", iface, "up");
        }

        private static void Ip(params string[] args)
        {
            using (var ip = Process.Start(new ProcessStartInfo("ip", args) { RedirectStandardError = true }))
            {
                // Reads stderr to the end before waiting. Otherwise a child that fills the pipe
                // would never exit.
                string error = ip.StandardError.ReadToEnd().Trim();
                ip.WaitForExit();
                if (ip.ExitCode != 0) throw new InvalidOperationException($"ip {string.Join(" ", args)}: {error}");
            }
        }
    }
}
