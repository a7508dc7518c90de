// Stand-in for the outside logging library that src/ imports: keeps one logger per category and
// writes each line to standard error. Not the real library.
using System;
using System.Collections.Concurrent;

namespace Velneto.RISr2.Lib.LogWriter
{
    public enum LogCategoriesEnum
    {
        Authentication,
        Communication
    }

    public static class LogManager
    {
        private static readonly ConcurrentDictionary<string, Logger> _loggers = new ConcurrentDictionary<string, Logger>();

        public static Logger GetCachedLogger(string category)
        {
            return _loggers.GetOrAdd(category, name => new Logger(name));
        }
    }

    public class Logger
    {
        private readonly string _category;

        public Logger(string category)
        {
            _category = category;
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        public void Debug(string message)
        {
            Write("DEBUG", message);
        }

        private void Write(string level, string message)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " [" + _category + "] " + message);
        }
    }
}
