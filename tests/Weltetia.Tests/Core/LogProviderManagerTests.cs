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
    }
}
