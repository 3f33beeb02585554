// Stands in for the PelteTor framework's logger: writes to the console.
using System;

namespace PelteTor.Logger
{
    public static class Log
    {
        public static void Info(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} INFO  {message}");

        public static void Warn(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} WARN  {message}");

        public static void Error(Exception ex) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} ERROR {ex}");
    }
}
