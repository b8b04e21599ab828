using System.Diagnostics;

using HardCore.Base;

namespace HardCore
{
    /// <summary>
    /// Writes log lines through System.Diagnostics.Trace, so a caller routes them with a
    /// TraceListener; each line names its channel and level.
    /// </summary>
    public static class Debug
    {
        public enum Level
        {
            Debug,
            Error
        }

        public static void Log(Channel channel, Level level, string message)
        {
            Trace.WriteLine("[" + channel + "] " + level + ": " + message);
        }

        public static void Log(Channel channel, string message)
        {
            Log(channel, Level.Debug, message);
        }
    }
}
