using System;
using System.Threading;

namespace pridarix
{
    public static class Global
    {
        private static DateTime _lastHeartBeat = DateTime.Now;

        public static Common.Config XOptions { get; } = new Common.Config();

        /// <summary>
        /// Cancelled on a close request; the running server stops then.
        /// </summary>
        public static CancellationTokenSource CancellationTokenSource { get; } = new CancellationTokenSource();

        /// <summary>
        /// True once a minute has passed since the last ResetHeartBeat.
        /// </summary>
        public static bool IsHeartBeatNeed() => DateTime.Now - _lastHeartBeat >= TimeSpan.FromMinutes(1);

        public static void ResetHeartBeat() => _lastHeartBeat = DateTime.Now;
    }
}
