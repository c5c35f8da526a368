/*
 * Reads CAN frames from a raw SocketCAN socket through libc calls. Open must run before Receive.
 * It creates the socket, binds it to the interface index, and sets a receive timeout so reads
 * return periodically. It also asks for every error class. Each failing call throws
 * InvalidOperationException with the errno text, and Dispose closes the descriptor only if Open
 * got one.
 */
using System;
using System.Runtime.InteropServices;

namespace CanCommon
{
    public sealed class SocketCanChannel : ICanChannel, IDisposable
    {
        private readonly string _iface;
        private readonly int _timeoutMs;
        /// <summary>
        /// -1 means not opened, so Dispose skips close.
        /// </summary>
        private int _fd = -1;

        public SocketCanChannel(string iface, int timeoutMs) { _iface = iface; _timeoutMs = timeoutMs; }

        public void Open()
        {
            _fd = Check(socket(29, 3, 1), "socket"); // AF_CAN, SOCK_RAW, CAN_RAW
            // Family at offset 0 and interface index at offset 4. The remaining bytes stay zero.
            var addr = new byte[24]; // struct sockaddr_can
            addr[0] = 29;
            uint index = if_nametoindex(_iface);
            // A return of 0 means the name is unknown. Check(-1, ...) turns that into an exception
            // whose message names the interface.
            if (index == 0) Check(-1, $"if_nametoindex({_iface})");
            BitConverter.TryWriteBytes(addr.AsSpan(4), index);
            Check(bind(_fd, addr, 24), "bind");
            // SOL_SOCKET, SO_RCVTIMEO, struct timeval
            Check(setsockopt(_fd, 1, 20, new long[] { _timeoutMs / 1000, _timeoutMs % 1000 * 1000 }, 16), "setsockopt(SO_RCVTIMEO)");
            // SOL_CAN_RAW, CAN_RAW_ERR_FILTER, CAN_ERR_MASK: else the kernel delivers no error frames.
            Check(setsockopt(_fd, 101, 2, new[] { 0x1FFFFFFF }, 4), "setsockopt(CAN_RAW_ERR_FILTER)");
        }

        public int Receive(byte[] buffer, out bool timedOut)
        {
            // Asks for 16 bytes, the size of struct can_frame (8 header bytes plus 8 data bytes).
            int n = (int)read(_fd, buffer, 16);
            // True only when the read failed with EAGAIN, meaning the timeout passed with no
            // frame. Other failures return a negative count with timedOut false.
            timedOut = n < 0 && Marshal.GetLastPInvokeError() == 11; // EAGAIN
            return n;
        }

        public void Dispose()
        {
            if (_fd >= 0) close(_fd);
        }

        private static int Check(int result, string call) => result >= 0 ? result
            : throw new InvalidOperationException(call + ": " + Marshal.GetPInvokeErrorMessage(Marshal.GetLastPInvokeError()));

        [DllImport("libc", SetLastError = true)] private static extern int socket(int domain, int type, int protocol);
        [DllImport("libc", SetLastError = true)] private static extern uint if_nametoindex(string name);
        [DllImport("libc", SetLastError = true)] private static extern int bind(int fd, byte[] addr, int len);
        /// <summary>
        /// The long[] overload passes a 16-byte timeval, for example 1500 ms as {1, 500000}. The
        /// int[] overload passes the 4-byte error mask.
        /// </summary>
        [DllImport("libc", SetLastError = true)] private static extern int setsockopt(int fd, int level, int name, long[] value, int len);
        [DllImport("libc", SetLastError = true)] private static extern int setsockopt(int fd, int level, int name, int[] value, int len);
        [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buf, nint count);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
    }
}
