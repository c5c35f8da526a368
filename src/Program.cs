/*
 * Parses slave options, runs the benchmark, and turns any exception into a stderr message and exit
 * code 1.
 */
using System;
using CanCommon;

internal class Program
{
    private static int Main(string[] args)
    {
        try
        {
            var opt = BenchmarkOptions.Parse(args, "can_com4", "Slave");
            // A null parse result ends successfully without running.
            if (opt == null) return 0;
            return new CanSlave.CanBenchmark(opt).Run();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[CanSlave] ERROR: " + ex.Message);
            return 1;
        }
    }
}
