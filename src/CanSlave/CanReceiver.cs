using System.Threading;
using CanCommon;

namespace CanSlave
{
    /// <summary>
    /// Counts every received frame as valid, invalid or error by checking it against the expected
    /// ID, DLC and fill byte.
    /// </summary>
    public sealed class CanReceiver
    {
        private readonly ICanChannel _channel;
        private readonly Statistics _stats;
        private readonly uint _expectId;
        private readonly int _expectDlc;
        private readonly byte _expectFill;
        private readonly bool _realtime;
        private readonly int _rtPriority;

        /// <summary>
        /// Volatile so that the polling thread in CanBenchmark sees the change away from "pending".
        /// </summary>
        private volatile string _rtStatus = "pending"; // null once engaged, else a reason

        public CanReceiver(ICanChannel channel, Statistics stats, uint expectId, int expectDlc, byte expectFill,
                           bool realtime = true, int rtPriority = 80)
        {
            _channel = channel;
            _stats = stats;
            _expectId = expectId;
            _expectDlc = expectDlc;
            _expectFill = expectFill;
            _realtime = realtime;
            _rtPriority = rtPriority;
        }

        public string RealtimeStatus => _rtStatus;

        public void Run(CancellationToken token)
        {
            // This must come first in Run, because the caller waits for the status to leave
            // "pending".
            _rtStatus = _realtime ? RealtimeScheduler.TryEngage(_rtPriority) : "disabled";

            // Sixteen bytes holds one classic CAN frame as received through SocketCAN.
            var buf = new byte[16];
            while (!token.IsCancellationRequested)
            {
                int n = _channel.Receive(buf, out bool timedOut);
                // A timeout is not an error; it only lets the loop check the token again.
                if (timedOut)
                    continue;

                // A read that returns zero or a negative count is counted as an error and not
                // parsed, since the buffer holds no new frame.
                if (n <= 0)
                {
                    _stats.AddError();
                    continue;
                }

                if (CanFrame.IsError(buf))
                {
                    _stats.AddError();
                    continue;
                }

                // A data frame is "valid" when it has the expected 11-bit ID, the
                // expected DLC, and the expected payload bytes. Anything else
                // (extended frame, wrong ID, wrong length, wrong bits) counts as
                // invalid — this is how transmission errors surface that the kernel
                // didn't already flag.
                bool valid = !CanFrame.IsExtended(buf)
                             && CanFrame.GetStandardId(buf) == _expectId
                             && CanFrame.GetDlc(buf) == _expectDlc
                             && CanFrame.PayloadAllEqual(buf, _expectDlc, _expectFill);

                if (valid) _stats.AddValid(_expectDlc);
                else       _stats.AddInvalid();
            }
        }
    }
}
