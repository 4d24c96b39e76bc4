// Stand-in for SimHub's log: every line goes to standard error.
using System;

namespace SimHub
{
    public static class Logging
    {
        public static Log Current { get; } = new Log();

        public class Log
        {
            public void Info(string message) => Console.Error.WriteLine(message);
        }
    }
}
