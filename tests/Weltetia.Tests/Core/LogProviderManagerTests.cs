/*
 * Checks that LogProviderManager writes messages to log files in a "logs" folder under the working
 * directory. Each test creates the folder and deletes the files first, so only lines from this run
 * are read back.
 */
using System;
using System.IO;
using Dev.Core.Logs;
using Xunit;

namespace Weltetia.Tests.Core
{
    public class LogProviderManagerTests
    {
        [Fact]
        public void LogsThroughTheFileProviderItsSectionNames()
        {
            string folder = Path.GetFullPath("logs");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "test.log");
            File.Delete(file);

            LogProviderManager.Log(LogType.Error, "disk is full");

            Assert.Contains("disk is full", File.ReadAllText(file));
        }

        [Fact]
        public void LogsToAllProvidersEachEntryOnALineOfItsOwnWithOrWithoutAFileName()
        {
            string folder = Path.GetFullPath("logs");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "test.log");
            // The daily file is named after the current date in yyyy-MM-dd form.
            string daily = Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            File.Delete(file);
            File.Delete(daily);

            LogProviderManager.LogToAll(LogType.Info, "Chart saved");
            LogProviderManager.LogToAll(LogType.Info, "Grid saved");

            Assert.EndsWith("Message: Grid saved", File.ReadAllLines(file)[1]);
            Assert.EndsWith("Message: Grid saved", File.ReadAllLines(daily)[1]);
        }
    }
}
