/*
 * Each test points TMPDIR and SCHTASKS_TASKS into its own fresh folder, calls ScheduledTask, then
 * checks two outputs there: Setup.log, which SetupLog writes under Path.GetTempPath, and the tasks
 * file, one tab-separated line per task holding its name, its state and the options it received.
 * Dispose puts the environment and culture back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Installer.InstallTools.Tests
{
    /// <summary>
    /// Runs the library against stubs/schtasks (first on PATH, as the README's test command puts
    /// it) and reads what reached it from the stand-in's tasks file. The tests set process-wide
    /// environment variables, so they all stay in this one class: one collection, never in parallel.
    /// </summary>
    public class ScheduledTaskTests : IDisposable
    {
        /// <summary>
        /// A GUID-named folder, new for each test because xUnit builds a fresh class instance per
        /// test, so no test sees another's log or tasks.
        /// </summary>
        readonly string tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so these capture the values from
        /// before the constructor changes them.
        /// </summary>
        readonly string originalTempFolder = Environment.GetEnvironmentVariable("TMPDIR");
        readonly string originalPath = Environment.GetEnvironmentVariable("PATH");
        readonly CultureInfo originalCulture = CultureInfo.CurrentCulture;
        readonly ScheduledTask scheduledTask = new ScheduledTask();

        /// <summary>
        /// On Unix-like systems Path.GetTempPath reads TMPDIR, which sends SetupLog's Setup.log
        /// into tempFolder. Invariant culture keeps culture-dependent date formatting in
        /// month/day/year order, as the expected arrays assume.
        /// </summary>
        public ScheduledTaskTests()
        {
            Directory.CreateDirectory(tempFolder);
            Environment.SetEnvironmentVariable("TMPDIR", tempFolder);
            Environment.SetEnvironmentVariable("SCHTASKS_TASKS", TasksFile);
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        /// <summary>
        /// PATH is restored because one test overwrites it. SCHTASKS_TASKS is cleared rather than
        /// restored, since the constructor never saved it.
        /// </summary>
        public void Dispose()
        {
            CultureInfo.CurrentCulture = originalCulture;
            Environment.SetEnvironmentVariable("PATH", originalPath);
            Environment.SetEnvironmentVariable("SCHTASKS_TASKS", null);
            Environment.SetEnvironmentVariable("TMPDIR", originalTempFolder);
            // The recursive delete also removes Setup.log and the tasks file.
            Directory.Delete(tempFolder, true);
        }

        string TasksFile
        {
            get { return Path.Combine(tempFolder, "schtasks.tasks"); }
        }

        string ReadSetupLog()
        {
            return File.ReadAllText(Path.Combine(tempFolder, "Setup.log"));
        }

        /// <summary>
        /// File.ReadAllLines throws if no task was ever written. The method returns every matching
        /// row, so duplicates stay visible, and an empty array means the name is gone.
        /// </summary>
        string[][] TasksNamed(string taskName)
        {
            return File.ReadAllLines(TasksFile)
                .Select(line => line.Split('\t'))
                .Where(fields => fields[0] == taskName)
                .ToArray();
        }

        /// <summary>
        /// The state and options of the one task of that name
        /// </summary>
        string[] Task(string taskName)
        {
            // Assert.Single fails on zero or several rows. Skip(1) drops the name, leaving the
            // state ("Ready" or "Disabled") at index 0, then the option/value pairs in the order
            // sent.
            return Assert.Single(TasksNamed(taskName)).Skip(1).ToArray();
        }

        [Fact]
        public void CreateDailyTaskLogsTheCommandWithThePasswordMasked()
        {
            scheduledTask.CreateDailyTask("Nightly", "backup.exe", "02:00", "", "installer", "s3cret", false);

            var log = ReadSetupLog();
            // The logged create command quotes each value and shows the password as ****. The next
            // assert checks that the real password never reaches the log.
            Assert.Contains("Command to create scheduled task: /create /tn \"Nightly\" /tr \"backup.exe\" /sc \"DAILY\" /st \"02:00\" /ru \"installer\" /rp \"****\"", log);
            Assert.DoesNotContain("s3cret", log);
        }

        [Fact]
        public void CreateScheduleWithMinimumArgumentsSendsOnlyTheCommandAndSchedule()
        {
            Assert.True(scheduledTask.CreateScheduleWithMinimumArguments("Sync", "sync.exe", TaskFrequency.Hourly, false));

            // Only /tr and /sc are sent, with TaskFrequency.Hourly written as "HOURLY".
            Assert.Equal(new[] { "Ready", "/tr", "sync.exe", "/sc", "HOURLY" }, Task("Sync"));
        }

        [Fact]
        public void CreateScheduleWithBasicArgumentsSendsTheDayOfTheStartDate()
        {
            var endDate = new DateTime(2027, 6, 30);

            Assert.True(scheduledTask.CreateScheduleWithBasicArguments(
                "Report", "report.exe", TaskFrequency.Weekly, new DateTime(2027, 1, 6, 14, 5, 0), endDate, "installer", "s3cret", false));
            Assert.True(scheduledTask.CreateScheduleWithBasicArguments(
                "Cleanup", "cleanup.exe", TaskFrequency.Monthly, new DateTime(2027, 1, 15, 23, 0, 0), endDate, "installer", "s3cret", false));

            // 6 January 2027 is a Wednesday, so the weekly task gets /d WED, while the monthly one
            // gets the day of the month, 15. The DateTime start time becomes "14:05:00", and the
            // dates become 01/06/2027 and 06/30/2027.
            Assert.Equal(
                new[] { "Ready", "/tr", "report.exe", "/sc", "WEEKLY", "/d", "WED", "/st", "14:05:00", "/sd", "01/06/2027", "/ed", "06/30/2027", "/ru", "installer", "/rp", "s3cret" },
                Task("Report"));
            Assert.Equal(
                new[] { "Ready", "/tr", "cleanup.exe", "/sc", "MONTHLY", "/d", "15", "/st", "23:00:00", "/sd", "01/15/2027", "/ed", "06/30/2027", "/ru", "installer", "/rp", "s3cret" },
                Task("Cleanup"));
        }

        [Fact]
        public void CreateScheduleSendsEveryOptionThatIsNotItsDefault()
        {
            // dayToRun and month are passed as their SchtasksDefaultValues, so /d and /m are
            // absent from the expected array. The string start time "06:00" arrives unchanged,
            // unlike the DateTime form in the basic-arguments test.
            Assert.True(scheduledTask.CreateSchedule(
                "Full",
                "full.exe",
                TaskFrequency.Minute,
                howOftenToRunTask: "30",
                dayToRun: SchtasksDefaultValues.DayToRunTask,
                month: SchtasksDefaultValues.Month,
                idleTimeInMinutes: "10",
                startTime: "06:00",
                startDate: new DateTime(2027, 2, 1),
                endDate: new DateTime(2027, 3, 1),
                computerToRunOn: "server1",
                usernameToRunCommand: "admin",
                commandUsernamePassword: "adminpw",
                usernameToRunTask: "installer",
                taskUsernamePassword: "s3cret"));

            Assert.Equal(
                new[] { "Ready", "/tr", "full.exe", "/sc", "MINUTE", "/mo", "30", "/i", "10", "/st", "06:00", "/sd", "02/01/2027", "/ed", "03/01/2027",
                    "/s", "server1", "/u", "admin", "/p", "adminpw", "/ru", "installer", "/rp", "s3cret" },
                Task("Full"));
        }

        [Fact]
        public void CreateDailyTaskSendsTheEndDateOnlyWhenGiven()
        {
            // The end date "2027-12-31" is parsed and sent as 12/31/2027. An empty end date leaves
            // /ed out entirely.
            Assert.True(scheduledTask.CreateDailyTask("Backup", "backup.exe", "02:00", "2027-12-31", "System", "", false));
            Assert.True(scheduledTask.CreateDailyTask("Backup Forever", "backup.exe", "02:00", "", "System", "", false));

            Assert.Equal(new[] { "Ready", "/tr", "backup.exe", "/sc", "DAILY", "/st", "02:00", "/ed", "12/31/2027" }, Task("Backup"));
            Assert.Equal(new[] { "Ready", "/tr", "backup.exe", "/sc", "DAILY", "/st", "02:00" }, Task("Backup Forever"));
        }

        [Fact]
        public void CreateWeeklyTaskSendsTheDayOfTheWeek()
        {
            Assert.True(scheduledTask.CreateWeeklyTask("Report", "report.exe", "FRI", "08:30", "", "System", "", false));

            Assert.Equal(new[] { "Ready", "/tr", "report.exe", "/sc", "WEEKLY", "/d", "FRI", "/st", "08:30" }, Task("Report"));
        }

        [Fact]
        public void CreateMonthlyTaskSendsTheMonthOnlyWhenGiven()
        {
            // The optional trailing months argument adds /m between /d and /st. Without it, /m is
            // absent.
            Assert.True(scheduledTask.CreateMonthlyTask("Quarterly", "cleanup.exe", "15", "23:00", "", "System", "", false, "JAN,APR,JUL,OCT"));
            Assert.True(scheduledTask.CreateMonthlyTask("Monthly", "cleanup.exe", "15", "23:00", "", "System", "", false));

            Assert.Equal(new[] { "Ready", "/tr", "cleanup.exe", "/sc", "MONTHLY", "/d", "15", "/m", "JAN,APR,JUL,OCT", "/st", "23:00" }, Task("Quarterly"));
            Assert.Equal(new[] { "Ready", "/tr", "cleanup.exe", "/sc", "MONTHLY", "/d", "15", "/st", "23:00" }, Task("Monthly"));
        }

        [Fact]
        public void DeleteScheduledTaskRemovesTheTask()
        {
            scheduledTask.CreateScheduleWithMinimumArguments("Old", "old.exe", TaskFrequency.Daily, false);

            Assert.True(scheduledTask.DeleteScheduledTask("Old"));

            Assert.Empty(TasksNamed("Old"));
            // A second delete returns false, because no task of that name is left.
            Assert.False(scheduledTask.DeleteScheduledTask("Old"));
        }

        [Fact]
        public void DisableScheduledTaskDisablesTheTaskAndLogsTheCommand()
        {
            scheduledTask.CreateScheduleWithMinimumArguments("Report", "report.exe", TaskFrequency.Daily, false);

            Assert.True(scheduledTask.DisableScheduledTask("Report"));

            Assert.Equal("Disabled", Task("Report")[0]);
            // Unlike the create command, the logged disable command names the task without quotes.
            Assert.Contains("Command to disable scheduled task: /change /tn Report  /disable", ReadSetupLog());
            // Disabling a name that was never created returns false.
            Assert.False(scheduledTask.DisableScheduledTask("Missing"));
        }

        [Fact]
        public void CreatingATaskUnderAnExistingNameReplacesIt()
        {
            scheduledTask.CreateWeeklyTask("Report", "report.exe", "MON", "08:00", "", "System", "", false);

            Assert.True(scheduledTask.CreateDailyTask("Report", "report2.exe", "09:00", "", "System", "", false));

            // Task's Assert.Single proves there is one row, not two, and that it carries the newer
            // values.
            Assert.Equal(new[] { "Ready", "/tr", "report2.exe", "/sc", "DAILY", "/st", "09:00" }, Task("Report"));
        }

        [Fact]
        public void NamesAndCommandsWithSpacesAndQuotesReachSchtasksUnchanged()
        {
            const string taskName = "Nightly \"Full\" Backup";
            const string command = "\"C:\\Program Files\\Product\\backup.exe\" /all";

            // Tab-split fields are compared exactly, so any quoting or escaping added on the way
            // to schtasks would make these asserts fail.
            Assert.True(scheduledTask.CreateScheduleWithMinimumArguments(taskName, command, TaskFrequency.Daily, false));
            Assert.Equal(new[] { "Ready", "/tr", command, "/sc", "DAILY" }, Task(taskName));

            Assert.True(scheduledTask.DisableScheduledTask(taskName));
            Assert.Equal("Disabled", Task(taskName)[0]);
        }

        [Fact]
        public void BadArgumentsThrowOrFail()
        {
            // An unparsable end date throws FormatException instead of returning false.
            Assert.Throws<FormatException>(() => scheduledTask.CreateDailyTask("Bad", "bad.exe", "02:00", "not a date", "System", "", false));
            Assert.Throws<FormatException>(() => scheduledTask.CreateWeeklyTask("Bad", "bad.exe", "MON", "02:00", "not a date", "System", "", false));
            Assert.Throws<FormatException>(() => scheduledTask.CreateMonthlyTask("Bad", "bad.exe", "15", "02:00", "not a date", "System", "", false));

            // A null run-as user and TaskFrequency.None are reported as a false result, not an
            // exception.
            Assert.False(scheduledTask.CreateDailyTask("Bad", "bad.exe", "02:00", "", null, "", false));
            Assert.False(scheduledTask.CreateScheduleWithMinimumArguments("Bad", "bad.exe", TaskFrequency.None, false));
        }

        [Fact]
        public void WithoutSchtasksOnThePathEveryJobFails()
        {
            // tempFolder holds no schtasks, so every call below fails to find it and returns false
            // rather than throwing.
            Environment.SetEnvironmentVariable("PATH", tempFolder);

            Assert.False(scheduledTask.CreateScheduleWithMinimumArguments("Sync", "sync.exe", TaskFrequency.Daily, false));
            Assert.False(scheduledTask.DeleteScheduledTask("Sync"));
            Assert.False(scheduledTask.DisableScheduledTask("Sync"));
        }

        [Fact]
        public void AsyncCreateStillCreatesTheTask()
        {
            // With async true the call may return before the task is written, so the loop polls
            // every 50 ms for up to 5 seconds. It waits only for the tasks file to exist, not for
            // its contents.
            Assert.True(scheduledTask.CreateDailyTask("Background", "background.exe", "02:00", "", "System", "", true));

            var deadline = DateTime.Now.AddSeconds(5);
            while (!File.Exists(TasksFile) && DateTime.Now < deadline)
            {
                Thread.Sleep(50);
            }

            Assert.Equal(new[] { "Ready", "/tr", "background.exe", "/sc", "DAILY", "/st", "02:00" }, Task("Background"));
        }
    }
}
