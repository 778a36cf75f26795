// Stand-in for the company logger assembly (namespace AlbeRo.Logger), which is not available here.
// Only the members the drivers and the library call: a per-class logger that writes each line to the console.
using System.Diagnostics;

namespace AlbeRo.Logger
{
    public class DAIOLogger
    {
        private readonly string _name;

        public DAIOLogger(string name)
        {
            _name = name;
        }

        public void Info(string message, params object[] args) => Write("INFO ", message, args);

        public void Error(string message, params object[] args) => Write("ERROR", message, args);

        private void Write(string level, string message, object[] args)
        {
            Console.Out.WriteLine($"{level} {_name}: {(args.Length == 0 ? message : string.Format(message, args))}");
        }
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger()
        {
            Type caller = new StackFrame(1, false).GetMethod()?.DeclaringType;
            return new DAIOLogger(caller?.Name ?? "Log");
        }
    }
}
