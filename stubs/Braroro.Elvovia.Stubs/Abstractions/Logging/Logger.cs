// Stand-in for the maker's Braroro.Elvovia.TC.Libs.Abstractions library: logs to the console.
using System;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Logging
{
    public static class Logger
    {
        public static void Debug(string message) => Write("DEBUG", message);

        public static void Info(string message) => Write("INFO", message);

        public static void Error(string message) => Write("ERROR", message);

        public static void Error(Exception exception) => Write("ERROR", exception.ToString());

        public static void Error(Exception exception, string message) => Write("ERROR", message + ": " + exception);

        private static void Write(string level, string message)
        {
            Console.WriteLine($"{Clock.Now:O} [{level}] {message}");
        }
    }
}
