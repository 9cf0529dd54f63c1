// Stand-in for the maker's logger IXVANOR.External.Logger: each entry goes as one line with its
// level to System.Diagnostics.Trace.
using System;
using System.Linq.Expressions;

namespace IXVANOR.External.Logger
{
    public static class Logger
    {
        public static void Info(string message) => Write("INFO", message);

        public static void Trace(string message) => Write("TRACE", message);

        public static void Trace(string format, params object[] args) => Write("TRACE", string.Format(format, args));

        public static void Warn(string message) => Write("WARN", message);

        public static void Error(string message) => Write("ERROR", message);

        /// <summary>
        /// Logs the name of the method that the expression calls; the call itself is not run.
        /// </summary>
        public static void TraceCall(Expression<Action> call) =>
            Write("TRACE", "Call " + ((MethodCallExpression)call.Body).Method.Name);

        private static void Write(string level, string message) =>
            System.Diagnostics.Trace.WriteLine($"{DateTime.Now:O} {level} {message}");
    }
}
