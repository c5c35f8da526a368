/*
 * Runs the receiving side of a CAN benchmark. It optionally sets the interface bitrate, opens a
 * socket channel and starts a high-priority background thread in which CanReceiver sorts incoming
 * frames into a shared Statistics object. Meanwhile the main thread takes a snapshot once per
 * second and logs cumulative counts and instantaneous rates, until the configured duration passes
 * or Ctrl+C cancels. It then cancels the receiver, joins its thread with a timeout and writes a
 * summary, both as text lines and as a key/value record.
 */
using System;
using System.Threading;
using CanCommon;

namespace CanSlave
{
    public sealed class CanBenchmark
    {
        private readonly BenchmarkOptions _opt;

        public CanBenchmark(BenchmarkOptions opt) { _opt = opt; }

        public int Run()
        {
            // Configuration happens only on request; otherwise the interface keeps its current
            // setting, while Bitrate still names the log file and fills the summary.
            if (_opt.Configure)
                InterfaceConfigurator.SetBitrate(_opt.Interface, _opt.Bitrate);

            using (var log = new RunLogger(RunLogger.BuildPath(_opt.ResultsDir, "slave", _opt.Interface, _opt.Bitrate)))
            {
                var stats = new Statistics();
                using (var chan = new SocketCanChannel(_opt.Interface, 200))
                {
                    chan.Open();
                    PrintHeader(log);

                    using (var cts = new CancellationTokenSource())
                    {
                        // Ctrl+C cleanly stops the reporter and the receive loop.
                        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

                        var receiver = new CanReceiver(chan, stats, _opt.CanId, _opt.Dlc, _opt.PayloadFill, _opt.Realtime, _opt.RtPriority);
                        // The statistics clock starts before the thread that feeds it, so no frame
                        // is counted before timing begins.
                        stats.Start();
                        var rxThread = new Thread(() => receiver.Run(cts.Token))
                        {
                            IsBackground = true,
                            Priority = ThreadPriority.Highest,
                        };
                        rxThread.Start();

                        // Give the reception thread a moment to attempt RT engagement so it
                        // appears in the log before the reporting loop starts.
                        while (receiver.RealtimeStatus == "pending") Thread.Sleep(5);
                        log.Line(receiver.RealtimeStatus == null
                            ? $"Realtime        : SCHED_FIFO prio {_opt.RtPriority} engaged"
                            : $"Realtime        : not engaged ({receiver.RealtimeStatus})");
                        log.Line("");

                        RunReportingLoop(log, stats, cts);

                        // Cancelling here covers a normal timeout of the loop; after Ctrl+C it is
                        // already set, and cancelling again is harmless.
                        cts.Cancel();
                        // Waits at most 2 seconds; because the thread is a background thread, a
                        // receiver still blocked in Receive cannot keep the process alive.
                        rxThread.Join(2000);
                        stats.Stop();
                        PrintSummary(log, stats.Take());
                        log.Line("\nLog written to: " + log.Path);
                    }
                    // Normal completion always yields 0; exceptions propagate to the caller.
                    return 0;
                }
            }
        }

        private void RunReportingLoop(RunLogger log, Statistics stats, CancellationTokenSource cts)
        {
            var end = DateTime.UtcNow.AddSeconds(_opt.DurationSeconds);
            long prevFrames = 0;
            double prevSeconds = 0;
            int tick = 0;

            // The deadline is checked before each one-second sleep, so the loop can overrun the
            // duration, or notice Ctrl+C late, by up to about a second.
            while (DateTime.UtcNow < end && !cts.IsCancellationRequested)
            {
                Thread.Sleep(1000);
                var s = stats.Take();

                // Rates use deltas between successive cumulative snapshots, e.g. 5000 new frames
                // over dt 1.0 s at Dlc 8 gives 5000 fps and 5000*8*8/1e6 = 0.320 Mbps of payload
                // bits only.
                long dFrames = s.Frames - prevFrames;
                double dt = s.Seconds - prevSeconds;
                double fps   = dt > 0 ? dFrames / dt : 0.0;
                double mbps  = dt > 0 ? (dFrames * _opt.Dlc * 8.0) / dt / 1_000_000.0 : 0.0;
                prevFrames = s.Frames;
                prevSeconds = s.Seconds;

                // tick counts loop passes and is shown as seconds, not measured elapsed time.
                log.Line($"{DateTime.Now:HH:mm:ss.fff} [{++tick,3}s] " +
                         $"rx frames={s.Frames,-12} valid={s.ValidFrames,-12} " +
                         $"inst {fps,8:0} fps  {mbps,6:0.000} Mbps  " +
                         $"invalid={s.InvalidFrames} err={s.Errors}");
            }
        }

        private void PrintHeader(RunLogger log)
        {
            log.Line("========== CAN SLAVE ==========");
            log.Line("Interface       : " + _opt.Interface);
            log.Line("Bitrate         : " + _opt.BitrateLabel);
            // X3 pads to three hex digits, enough for any 11-bit standard ID up to 0x7FF.
            log.Line($"CAN ID          : 0x{_opt.CanId:X3}");
            log.Line($"DLC             : {_opt.Dlc}");
            log.Line($"Duration        : {_opt.DurationSeconds} s");
            log.Line($"Started         : {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
        }

        private void PrintSummary(RunLogger log, Statistics.Snapshot s)
        {
            log.Line("");
            log.Line("---------- SUMMARY (SLAVE) ----------");
            log.Line("CAN bitrate        : " + _opt.BitrateLabel);
            log.Line($"Duration (actual)  : {s.Seconds:0.000} s");
            log.Line($"Frames received    : {s.Frames}");
            log.Line($"Valid frames       : {s.ValidFrames}");
            log.Line($"Invalid frames     : {s.InvalidFrames}");
            log.Line($"CAN/bus errors     : {s.Errors}");
            log.Line($"Payload bytes      : {s.PayloadBytes}");
            log.Line($"Average frame/s    : {s.FramesPerSecond:0.00}");
            log.Line($"Payload throughput : {s.PayloadBytesPerSecond:0} B/s  ({s.PayloadMbps:0.0000} Mbps)");
            log.Summary(new System.Collections.Generic.Dictionary<string, string>
            {
                ["role"] = "slave",
                ["interface"] = _opt.Interface,
                ["bitrate"] = _opt.Bitrate.ToString(),
                ["duration_s"] = s.Seconds.ToString("0.000"),
                ["frames_received"] = s.Frames.ToString(),
                ["valid_frames"] = s.ValidFrames.ToString(),
                ["invalid_frames"] = s.InvalidFrames.ToString(),
                ["can_errors"] = s.Errors.ToString(),
                ["payload_bytes"] = s.PayloadBytes.ToString(),
                ["rx_frames_per_s"] = s.FramesPerSecond.ToString("0.00"),
                ["valid_frames_per_s"] = (s.Seconds > 0 ? s.ValidFrames / s.Seconds : 0.0).ToString("0.00"),
                ["payload_mbps"] = s.PayloadMbps.ToString("0.0000"),
            });
        }
    }
}
