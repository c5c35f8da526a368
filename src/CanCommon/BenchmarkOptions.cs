/*
 * Turns command-line arguments into the settings for one CAN benchmark run, starting from the
 * property defaults. Parse walks the array once, and options that take a value move the shared
 * index past it through Value. Numeric options go through Number, which checks the range and
 * optionally accepts hex. Help prints usage and returns null instead of settings. Unknown options
 * and missing or out-of-range values throw ArgumentException.
 */
using System;
using System.Globalization;

namespace CanCommon
{
    public sealed class BenchmarkOptions
    {
        public string Interface { get; private set; }
        public int Bitrate { get; private set; } = 500000;
        public int DurationSeconds { get; private set; } = 10;
        public uint CanId { get; private set; } = 0x123;
        public int Dlc { get; private set; } = 8;
        public byte PayloadFill { get; private set; } = 0xA5;
        public bool Configure { get; private set; }
        public bool Realtime { get; private set; } = true;
        public int RtPriority { get; private set; } = 80;
        public string ResultsDir { get; private set; } = "results";

        /// <summary>
        /// Divides as double, so 500000 gives "500 kbit/s", 1000000 gives "1 Mbit/s" and 83333
        /// gives "83.333 kbit/s".
        /// </summary>
        public string BitrateLabel => Bitrate >= 1_000_000 ? $"{Bitrate / 1e6} Mbit/s" : $"{Bitrate / 1e3} kbit/s";

        public static BenchmarkOptions Parse(string[] args, string defaultInterface, string role)
        {
            // Only Interface comes from the caller. A repeated option overwrites the earlier
            // value, so the last one wins.
            var o = new BenchmarkOptions { Interface = defaultInterface };
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-h": case "--help":
                        Console.WriteLine($@"Usage: Can{role} [options]
  -i, --interface NAME  default {defaultInterface}
  -b, --bitrate N       bit/s, default 500000
  -d, --duration N      seconds, default 10
      --id HEX          CAN ID, default 0x123
      --dlc N           0..8, default 8
      --fill HEX        payload byte, default 0xA5
      --configure       set the bitrate with ip first
      --no-rt           no SCHED_FIFO receive thread
      --rt-prio N       1..99, default 80
  -o, --results DIR     default results");
                        // Null tells the caller that help was shown. Any arguments after the help
                        // option are not parsed.
                        return null;
                    case "-i": case "--interface": o.Interface = Value(args, ref i); break;
                    case "-b": case "--bitrate": o.Bitrate = Number(args, ref i, 1, int.MaxValue); break;
                    case "-d": case "--duration": o.DurationSeconds = Number(args, ref i, 1, int.MaxValue); break;
                    // Limited to the 11-bit standard range 0..0x7FF, because
                    // CanFrame.GetStandardId compares only those bits.
                    case "--id": o.CanId = (uint)Number(args, ref i, 0, 0x7FF, true); break;
                    case "--dlc": o.Dlc = Number(args, ref i, 0, 8); break;
                    case "--fill": o.PayloadFill = (byte)Number(args, ref i, 0, 0xFF, true); break;
                    case "--configure": o.Configure = true; break;
                    case "--no-rt": o.Realtime = false; break;
                    case "--rt-prio": o.RtPriority = Number(args, ref i, 1, 99); break;
                    case "-o": case "--results": o.ResultsDir = Value(args, ref i); break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            return o;
        }

        /// <summary>
        /// Pre-increments i so the caller's loop skips the consumed value. Throws when the option
        /// is the last argument.
        /// </summary>
        private static string Value(string[] args, ref int i) =>
            i + 1 < args.Length ? args[++i] : throw new ArgumentException(args[i] + " needs a value");

        private static int Number(string[] args, ref int i, int min, int max, bool hex = false)
        {
            // Keeps the option name before Value advances i, so the error can show both the name
            // and the raw value in args[i].
            string option = args[i], text = Value(args, ref i);
            // NumberStyles.HexNumber rejects a "0x" prefix, so it is stripped first: "0x7ff"
            // becomes "7ff", which parses to 2047.
            if (hex && text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) text = text.Substring(2);
            // A parse failure and a range failure give the same message. For example, "--dlc 9"
            // fails with "--dlc 9: expected 0 to 8".
            if (!int.TryParse(text, hex ? NumberStyles.HexNumber : NumberStyles.Integer, null, out int n) || n < min || n > max)
                throw new ArgumentException($"{option} {args[i]}: expected {min} to {max}");
            return n;
        }
    }
}
