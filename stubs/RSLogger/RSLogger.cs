// Stand-in for the outside RSLogger logging library: just the members this project calls.
// Each line goes to standard error with its level and the logger's name.
using System;

namespace RSLogger
{
    public interface IRSLogger
    {
        void Debug(string message);
        void Info(string message);
        void Error(string message);
        void InfoFormat(string format, params object[] args);
        void ErrorFormat(string format, params object[] args);
        void WarnFormat(string format, params object[] args);
    }

    public static class RSLogManager
    {
        public static IRSLogger GetLogger(string name)
        {
            return new ConsoleLogger(name);
        }

        class ConsoleLogger : IRSLogger
        {
            readonly string name;

            public ConsoleLogger(string name)
            {
                this.name = name;
            }

            public void Debug(string message) { Write("DEBUG", message); }
            public void Info(string message) { Write("INFO", message); }
            public void Error(string message) { Write("ERROR", message); }
            public void InfoFormat(string format, params object[] args) { Write("INFO", Format(format, args)); }
            public void ErrorFormat(string format, params object[] args) { Write("ERROR", Format(format, args)); }
            public void WarnFormat(string format, params object[] args) { Write("WARN", Format(format, args)); }

            // callers pass ready text as a format with no arguments: it is written as it stands
            static string Format(string format, object[] args)
            {
                return args.Length == 0 ? format : string.Format(format, args);
            }

            void Write(string level, string message)
            {
                Console.Error.WriteLine(level + " " + name + ": " + message);
            }
        }
    }
}
