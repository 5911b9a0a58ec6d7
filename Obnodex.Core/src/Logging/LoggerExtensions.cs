using System.Runtime.CompilerServices;
using Serilog;

namespace Obnodex.Core
{
    public static class LoggerExtensions
    {
        /// <summary>
        /// The caller's source file, member and line, filled in by the compiler. The messenger keys
        /// a subscriber by its file, so Unsubscribe called from the same file finds it.
        /// </summary>
        public static (string file, string member, int line) ThisCallSite(this ILogger logger, int skipFrames,
            [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            return (file, member, line);
        }
    }
}
