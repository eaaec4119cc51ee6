// Stand-in for the maker's logger AbLogger.ErrorHandler, which can't be had: it writes each entry
// as one line to the TextWriter given to its constructor.
using System;
using System.IO;

namespace AbLogger
{
    public class ErrorHandler
    {
        private readonly TextWriter _writer;

        public ErrorHandler(TextWriter writer)
        {
            _writer = writer;
        }

        public void LogException(Exception exception)
        {
            Write("ERROR " + exception.GetType().Name + ": " + exception.Message);
        }

        public void LogException(string message, Exception exception)
        {
            Write("ERROR " + message + exception.GetType().Name + ": " + exception.Message);
        }

        public void LogInfo(string message)
        {
            Write("INFO " + message);
        }

        private void Write(string line)
        {
            lock (_writer)
                _writer.WriteLine(DateTime.Now.ToString("s") + " " + line.Replace(Environment.NewLine, " "));
        }
    }
}
