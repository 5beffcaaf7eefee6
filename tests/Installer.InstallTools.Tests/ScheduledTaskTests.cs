using System;
using System.Globalization;
using System.IO;
using Xunit;

namespace Installer.InstallTools.Tests
{
    public class ScheduledTaskTests : IDisposable
    {
        readonly string tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly string originalTempFolder = Environment.GetEnvironmentVariable("TMPDIR");
        readonly ScheduledTask scheduledTask = new ScheduledTask();

        public ScheduledTaskTests()
        {
            Directory.CreateDirectory(tempFolder);
            Environment.SetEnvironmentVariable("TMPDIR", tempFolder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TMPDIR", originalTempFolder);
            Directory.Delete(tempFolder, true);
        }

        string ReadSetupLog()
        {
            return File.ReadAllText(Path.Combine(tempFolder, "Setup.log"));
        }

        [Fact]
        public void CreateDailyTaskLogsTheCommandWithThePasswordMasked()
        {
            scheduledTask.CreateDailyTask("Nightly", "backup.exe", "02:00", "", "installer", "s3cret", false);

            var log = ReadSetupLog();
            Assert.Contains("Command to create scheduled task: /create /tn \"Nightly\" /tr \"backup.exe\" /sc \"DAILY\" /st \"02:00\" /ru \"installer\" /rp \"****\"", log);
            Assert.DoesNotContain("s3cret", log);
        }
    }
}
