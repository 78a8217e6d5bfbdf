/*
 * Stand-in for the Matrix42 platform's logging: every logger writes to the console.
 */
using System;

namespace Matrix42.Logging.Contracts
{
    public interface ILog
    {
        void Debug(string message);
        void Debug(string message, Exception exception);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public static class LogFactory
    {
        public static ILog GetLog(Type type) => new ConsoleLog(type.Name);
    }

    internal class ConsoleLog : Matrix42.Common.ILog
    {
        private readonly string name;

        public ConsoleLog(string name)
        {
            this.name = name;
        }

        public void Debug(string message) => Write("DEBUG", message, null);
        public void Debug(string message, Exception exception) => Write("DEBUG", message, exception);
        public void Error(string message) => Write("ERROR", message, null);
        public void Error(string message, Exception exception) => Write("ERROR", message, exception);

        private void Write(string level, string message, Exception exception)
        {
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} {level} {name}: {message}" + (exception == null ? "" : " " + exception.Message));
        }
    }
}

namespace Matrix42.Common
{
    /// <summary>The logger as the workflow libraries resolve it.</summary>
    public interface ILog : Matrix42.Logging.Contracts.ILog
    {
    }
}
