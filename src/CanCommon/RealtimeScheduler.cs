using System.Runtime.InteropServices;

namespace CanCommon
{
    public static class RealtimeScheduler
    {
        /// <summary>
        /// Puts the calling thread under SCHED_FIFO; returns null when engaged, else the reason.
        /// </summary>
        public static string TryEngage(int priority) =>
            sched_setscheduler(0, 1, ref priority) == 0 ? null : Marshal.GetPInvokeErrorMessage(Marshal.GetLastPInvokeError());

        [DllImport("libc", SetLastError = true)]
        private static extern int sched_setscheduler(int pid, int policy, ref int param);
    }
}
