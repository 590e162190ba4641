using System;

namespace PelneVio.basic
{
    /// <summary>
    /// Program log on the console, one line per message with its level.
    /// </summary>
    public static class RLog
    {
        public static void info(string text)
        {
            Console.WriteLine("Info: " + text);
        }

        public static void warning(string text)
        {
            Console.WriteLine("Warning: " + text);
        }

        /// <summary>
        /// Errors also go to the main window's log, once there is one.
        /// </summary>
        public static void error(string text)
        {
            Console.Error.WriteLine("Error: " + text);
            if (utils.Trans.host != null)
            {
                utils.Trans.host.LogError(text);
            }
        }
    }
}
