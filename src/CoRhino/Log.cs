/*
 * Appends timestamped lines to a log file in the temp directory, with a shared lock so threads
 * never interleave writes. User also echoes to the Rhino command line, and a failed file write is
 * reported there instead of throwing.
 */
using System;
using System.IO;
using Rhino;

namespace CoRhino
{
    internal static class Log
    {
        private static readonly string LogPath =
            Path.Combine(Path.GetTempPath(), "CoRhino.log");
        private static readonly object Gate = new object();

        public static void Write(string message)
        {
            // The timestamp is taken before the lock, so lines written under contention can appear
            // out of time order.
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                    File.AppendAllText(LogPath, line + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[Claude/Log] Write failed: {ex.GetType().Name}: {ex.Message} path={LogPath}");
            }
        }

        public static void User(string message)
        {
            RhinoApp.WriteLine(message);
            Write(message);
        }
    }
}
