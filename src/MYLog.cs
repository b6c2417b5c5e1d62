using System;

namespace MYLog
{
    public static class Log
    {
        // Writes the message as one line on the console.
        public static void d(string message)
        {
            Console.WriteLine(message);
        }
    }
}
