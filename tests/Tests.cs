/*
 * Checks the slave benchmark end to end on can_com4, then the common library's option parsing,
 * frame reading, statistics, bitrate setup and scheduler call. JobTests needs the interface, the
 * ip command and a built CanSlave.dll. RuleTests works on in-memory data only.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CanCommon;
using CanSlave;
using Xunit;

// One class: its runs on can_com4 must not overlap.
public class JobTests
{
    // A struct can_frame with DLC 8.
    internal static byte[] Frame(uint id, byte fill) => BitConverter.GetBytes(id | 8UL << 32).Concat(Enumerable.Repeat(fill, 8)).ToArray();

    /// <summary>
    /// Parses with can_com4 as the default interface and "Slave" as the role.
    /// </summary>
    internal static BenchmarkOptions Parse(params string[] args) => BenchmarkOptions.Parse(args, "can_com4", "Slave");

    private static string TempDir() => Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public async Task ReceiveRunCountsFrames()
    {
        string dir = TempDir();
        // Returns "" until a log file exists, so the wait below can poll before the run creates
        // it.
        string Log() => Directory.GetFiles(dir, "*.log").Select(File.ReadAllText).FirstOrDefault("");
        var run = Task.Run(new CanBenchmark(Parse("-i", "can_com4", "-d", "2", "--no-rt", "-o", dir)).Run);
        // Sends frames only after the log shows a Realtime line, waiting up to 20 s.
        Assert.True(SpinWait.SpinUntil(() => Log().Contains("Realtime"), 20000));
        using (var udp = new UdpClient())
            foreach (var frame in new[] { Frame(0x123, 0xA5), Frame(0x123, 0xA5), Frame(0x124, 0xA5), Frame(0x123, 0xA4), Frame(0x20000004, 0) })
                udp.Send(frame, 16, "127.0.0.1", 29501);

        // Expected counts: two matching frames are valid, ID 0x124 and fill 0xA4 are invalid, and
        // 0x20000004 sets the error flag. Payload is 2 × 8 = 16 bytes.
        Assert.Equal(0, await run);
        // frames_received, valid_frames, invalid_frames, can_errors, payload_bytes
        Assert.Equal(new[] { "4", "2", "2", "1", "16" }, File.ReadLines(dir + "/summary.csv").Last().Split(',')[4..9]);
        Assert.Contains("SUMMARY (SLAVE)", Log());
        Assert.Contains("not engaged (disabled)", Log());
    }

    [Fact]
    public void HelpEndsWithoutRun() => Assert.Null(Parse("--help"));

    [Fact]
    public void SetupFailuresThrow()
    {
        Assert.Throws<ArgumentException>(() => Parse("--bogus"));
        Assert.Throws<ArgumentException>(() => Parse("--dlc", "9"));
        // Expects the failure for an unknown interface to carry its name in the message.
        Assert.Contains("nosuch", Assert.ThrowsAny<Exception>(() => new CanBenchmark(Parse("-i", "nosuch")).Run()).Message);
    }

    [Fact]
    public void CtrlCEndsRunWithSummary()
    {
        var start = new ProcessStartInfo("dotnet", "CanSlave.dll -d 30 --no-rt -o " + TempDir())
        { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        using (var slave = Process.Start(start))
        {
            // Reads stdout up to the Realtime line so SIGINT arrives during the run.
            while (!slave.StandardOutput.ReadLine().StartsWith("Realtime")) { }
            // Sends SIGINT. The slave must then exit within 5 s with code 0 and print its summary.
            Process.Start("kill", "-INT " + slave.Id);
            Assert.True(slave.WaitForExit(5000));
            Assert.Equal(0, slave.ExitCode);
            Assert.Contains("SUMMARY (SLAVE)", slave.StandardOutput.ReadToEnd());
        }
    }

    [Fact]
    public void ConfigureSetsBitrateThroughIp()
    {
        InterfaceConfigurator.SetBitrate("can_com4", 250000);
        // Expects the bitrate and state files in this directory to read 250000 and up after the
        // call.
        string dir = Path.GetTempPath() + "standin-can/can_com4/";
        Assert.Equal("250000\nup\n", File.ReadAllText(dir + "bitrate") + File.ReadAllText(dir + "state"));
        Assert.ThrowsAny<Exception>(() => InterfaceConfigurator.SetBitrate("nosuch", 250000));
    }

    /// <summary>
    /// SCHED_FIFO accepts priorities 1..99, so 0 makes sched_setscheduler fail with EINVAL, whose
    /// text is "Invalid argument".
    /// </summary>
    [Fact]
    public void RealtimeRefusalIsReturned() => Assert.Equal("Invalid argument", RealtimeScheduler.TryEngage(0));
}

public class RuleTests
{
    [Fact]
    public void CanFrameReadsFlagsIdDlcAndPayload()
    {
        // 0x80001ABC sets the extended flag but not the error flag. Masking to 11 bits gives
        // 0x1ABC & 0x7FF = 0x2BC.
        var frame = JobTests.Frame(0x80001ABC, 1);
        Assert.True(CanFrame.IsExtended(frame) && !CanFrame.IsError(frame));
        Assert.Equal((0x2BCu, 8), (CanFrame.GetStandardId(frame), CanFrame.GetDlc(frame)));
        // Byte 15 is the last of the eight data bytes. A DLC of 8 sees it, while a DLC of 7
        // ignores it.
        frame[15] = 0;
        Assert.False(CanFrame.PayloadAllEqual(frame, 8, 1));
        Assert.True(CanFrame.PayloadAllEqual(frame, 7, 1));
    }

    [Fact]
    public void StatisticsCountsAndRates()
    {
        var stats = new Statistics();
        stats.AddValid(8);
        stats.AddInvalid();
        stats.AddError();
        var s = stats.Take();
        // Before Start the elapsed time is 0, so both rates are 0. Frames is 1 valid + 1 invalid =
        // 2.
        Assert.Equal((2L, 0.0, 0.0), (s.Frames, s.FramesPerSecond, s.PayloadMbps));
        stats.Start();
        Thread.Sleep(20);
        stats.Stop();
        s = stats.Take();
        Assert.Equal(2 / s.Seconds, s.FramesPerSecond, 9);
        // 8 payload bytes are 64 bits.
        Assert.Equal(64 / s.Seconds / 1e6, s.PayloadMbps, 9);
    }

    [Fact]
    public void OptionsDefaultsHexAndBitrateLabel()
    {
        var o = JobTests.Parse();
        Assert.Equal(("can_com4", 10, true, 80, "results", "500 kbit/s"),
            (o.Interface, o.DurationSeconds, o.Realtime, o.RtPriority, o.ResultsDir, o.BitrateLabel));
        // "0x7ff" loses its prefix, and "5A" parses as hex without one.
        o = JobTests.Parse("--id", "0x7ff", "--fill", "5A", "-b", "1000000");
        Assert.Equal((0x7FFu, (byte)0x5A, "1 Mbit/s"), (o.CanId, o.PayloadFill, o.BitrateLabel));
        Assert.Equal("83.333 kbit/s", JobTests.Parse("-b", "83333").BitrateLabel);
    }
}
