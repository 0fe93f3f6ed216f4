/*
 * Appends timestamped, level-tagged lines to a per-user log file and can also echo them to the
 * console. Every public method goes through Write, which holds one static lock so that lines from
 * concurrent threads neither interleave nor collide in the append. LogException turns an exception
 * into a single message, and GetModuleAndMethodName supplies the Type.Method label that callers
 * pass as its location.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace Bgp
{
    public static class Logging
    {
        public enum LogLevel { Debug, Info, Error, Critical }

        private static readonly object logLock = new object();
        internal static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            @"Box\Box Tools\Logs\LocalComServer.log");

        public static void Log(string message, LogLevel level)
        {
            Write(message, level, false);
        }

        public static void Info(string message, bool console)
        {
            Write(message, LogLevel.Info, console);
        }

        public static void Error(string message, bool console)
        {
            Write(message, LogLevel.Error, console);
        }

        public static void LogException(Exception error, string where, LogLevel level, bool console)
        {
            Write($"{where}: {error.GetType().FullName}: {error.Message}{Environment.NewLine}{error.StackTrace}", level, console);
        }

        /// <summary>
        /// NoInlining keeps this method in its own stack frame, so StackFrame(1) is the caller;
        /// called from WebServer.HandleContext, it returns "WebServer.HandleContext".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetModuleAndMethodName()
        {
            var method = new StackFrame(1).GetMethod();
            return method.DeclaringType.Name + "." + method.Name;
        }

        // The bool of Info, Error and LogException also writes the line to the console.
        private static void Write(string message, LogLevel level, bool console)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            lock (logLock)
            {
                // The folder is recreated on each write, so deleting it while the program runs
                // does not make logging throw.
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                File.AppendAllText(LogFile, line + Environment.NewLine);
                if (console)
                {
                    Console.WriteLine(line);
                }
            }
        }
    }
}
