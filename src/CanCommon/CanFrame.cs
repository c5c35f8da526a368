using System;

namespace CanCommon
{
    /// <summary>
    /// Reads a Linux struct can_frame: can_id in host order at 0, the DLC at 4, data from 8.
    /// </summary>
    public static class CanFrame
    {
        private static uint Id(byte[] buf) => BitConverter.ToUInt32(buf, 0);

        public static bool IsError(byte[] buf) => (Id(buf) & 0x20000000) != 0;

        public static bool IsExtended(byte[] buf) => (Id(buf) & 0x80000000) != 0;

        public static uint GetStandardId(byte[] buf) => Id(buf) & 0x7FF;

        public static int GetDlc(byte[] buf) => buf[4];

        public static bool PayloadAllEqual(byte[] buf, int dlc, byte fill) =>
            buf.AsSpan(8, dlc).IndexOfAnyExcept(fill) < 0;
    }
}
