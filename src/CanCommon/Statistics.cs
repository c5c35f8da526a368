/*
 * Counts received frames for a benchmark: valid frames with their payload bytes, invalid frames
 * and errors, with a stopwatch for elapsed time. Writers use Interlocked so another thread can
 * call Take at any moment. Take returns an immutable Snapshot that derives totals and rates from
 * those figures.
 */
using System.Diagnostics;
using System.Threading;

namespace CanCommon
{
    /// <summary>
    /// Counters that the receive thread adds to while another thread takes snapshots.
    /// </summary>
    public sealed class Statistics
    {
        private readonly Stopwatch _clock = new Stopwatch();
        private long _valid, _invalid, _errors, _payloadBytes;

        public void Start() => _clock.Start();
        public void Stop() => _clock.Stop();

        public void AddValid(int payloadBytes)
        {
            Interlocked.Increment(ref _valid);
            Interlocked.Add(ref _payloadBytes, payloadBytes);
        }

        public void AddInvalid() => Interlocked.Increment(ref _invalid);
        public void AddError() => Interlocked.Increment(ref _errors);

        /// <summary>
        /// Reads each counter separately, so a snapshot can combine counts from slightly different
        /// instants.
        /// </summary>
        public Snapshot Take() => new Snapshot(Interlocked.Read(ref _valid), Interlocked.Read(ref _invalid),
            Interlocked.Read(ref _errors), Interlocked.Read(ref _payloadBytes), _clock.Elapsed.TotalSeconds);

        public sealed record Snapshot(long ValidFrames, long InvalidFrames, long Errors, long PayloadBytes, double Seconds)
        {
            public long Frames => ValidFrames + InvalidFrames;
            /// <summary>
            /// The rates are 0 while the clock has not run. Errors are not part of Frames.
            /// </summary>
            public double FramesPerSecond => Seconds > 0 ? Frames / Seconds : 0;
            public double PayloadBytesPerSecond => Seconds > 0 ? PayloadBytes / Seconds : 0;
            /// <summary>
            /// Converts bytes to bits and then to megabits: 8 bytes in 1 s gives 0.000064.
            /// </summary>
            public double PayloadMbps => PayloadBytesPerSecond * 8 / 1e6;
        }
    }
}
