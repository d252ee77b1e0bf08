/*
 * Reports whole milliseconds elapsed since the current process started, measured from its start
 * time converted to UTC.
 */
using System;
using System.Diagnostics;

namespace FundamentalLib
{
    public static class X
    {
        public static readonly Watch watch = new Watch();

        public class Watch
        {
            private readonly DateTime start = Process.GetCurrentProcess().StartTime.ToUniversalTime();

            public long ElapsedMsFromStart => (long)(DateTime.UtcNow - start).TotalMilliseconds;
        }
    }
}
