/*
 * Writes each entry as one line on standard output, laid out by the base FormatMessage; exception
 * entries arrive here already flattened to text.
 */
using System;

namespace Dev.Core.Logs.Providers
{
    public class ConsoleLogProvider : BaseLogProvider
    {
        /// <summary>
        /// Writes the specified message to the log.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="message">The message.</param>
        public override void Log(LogType type, string message)
        {
            Console.WriteLine(this.FormatMessage(type, message));
        }
    }
}
