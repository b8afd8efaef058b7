/*
 * Stand-in for the print settings application (hpeprint.exe) that NativeQueueSettings starts. It
 * reports the arguments it was given, one a line, on its output and in hpeprint.log beside itself.
 */
using System;
using System.IO;

namespace HpePrint
{
    /// <summary>
    /// The settings application.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Reports the arguments.
        /// </summary>
        public static void Main(string[] args)
        {
            string report = string.Join(Environment.NewLine, args) + Environment.NewLine;
            Console.Write(report);
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hpeprint.log"), report);
        }
    }
}
