using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Installer.InstallTools
{
    public class ScheduledTask
    {
        /// <summary>
        /// Creates a schedule w/ the minimum arguments required to run
        /// </summary>
        /// <param name="taskName"></param>
        /// <param name="commandToRun"></param>
        /// <param name="frequency"></param>
        /// <param name="asyncExecution"></param>
        /// <returns></returns>
        public bool CreateScheduleWithMinimumArguments(
            string taskName,
            string commandToRun,
            TaskFrequency frequency,
            bool asyncExecution)
        {
            return CreateSchedule(taskName, commandToRun, frequency, asyncExecution: asyncExecution);
        }

        /// <summary>
        /// Creates a schedule w/ the basic arguments required to run
        /// </summary>
        /// <param name="taskName"></param>
        /// <param name="commandToRun"></param>
        /// <param name="frequency"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <param name="userToRunTask"></param>
        /// <param name="userPassword"></param>
        /// <param name="asyncExecution"></param>
        /// <returns></returns>
        public bool CreateScheduleWithBasicArguments(
            string taskName,
            string commandToRun,
            TaskFrequency frequency,
            DateTime startDate,
            DateTime endDate,
            string userToRunTask,
            string userPassword,
            bool asyncExecution)
        {
            //the logic below here requires that dayToRun be set to something other than "1" for
            //weekly and monthly schtasks (which changed behavior). So, if it's weekly, set the day
            //to run to the start date's day of the week; if it's monthly, to its day of the month.
            var dayToRun = frequency == TaskFrequency.Weekly ?
                startDate.DayOfWeek.ToString().Substring(0, 3).ToUpperInvariant() :
                frequency == TaskFrequency.Monthly ? startDate.Day.ToString() : SchtasksDefaultValues.DayToRunTask;
            // The time is always formatted as 24-hour HH:mm:ss. For example, 14:05 becomes
            // "14:05:00".
            var startTime = startDate.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

            return CreateSchedule(
                taskName,
                commandToRun,
                frequency,
                howOftenToRunTask: SchtasksDefaultValues.HowOftenToRunTask,
                dayToRun: dayToRun,
                month: SchtasksDefaultValues.Month,
                idleTimeInMinutes: SchtasksDefaultValues.IdleTimeInMinutes,
                startTime: startTime,
                startDate: startDate,
                endDate: endDate,
                computerToRunOn: "localhost",
                usernameToRunCommand: "",
                commandUsernamePassword: "",
                usernameToRunTask: userToRunTask,
                taskUsernamePassword: userPassword,
                asyncExecution: asyncExecution);
        }

        /// <summary>
        /// Create a schedule for the command to run
        /// </summary>
        /// <param name="taskName">the name/unique id of the task</param>
        /// <param name="commandToRun">the command to execute</param>
        /// <param name="frequency">The frequency at which to run the scheduled task</param>
        /// <param name="howOftenToRunTask">how often the task is to run within the fequency</param>
        /// <param name="dayToRun">day to run the task</param>
        /// <param name="month">month to run the task (on which to run it)</param>
        /// <param name="idleTimeInMinutes">the idletime the computer must before to run the task</param>
        /// <param name="startTime">the time of day that the task starts</param>
        /// <param name="startDate">the date the task starts</param>
        /// <param name="endDate">the date the task ends</param>
        /// <param name="computerToRunOn">the computer to run the task on</param>
        /// <param name="usernameToRunCommand">the username to run the command under</param>
        /// <param name="commandUsernamePassword">the username password for the user to run the command </param>
        /// <param name="usernameToRunTask">the username to run the task under</param>
        /// <param name="taskUsernamePassword">the username password for the user to run the task </param>
        /// <param name="asyncExecution">should the scheduled task return immediately or wait for completion</param>
        public bool CreateSchedule(
            string taskName,
            string commandToRun,
            TaskFrequency frequency,
            string howOftenToRunTask = SchtasksDefaultValues.HowOftenToRunTask,
            string dayToRun = SchtasksDefaultValues.DayToRunTask,
            string month = SchtasksDefaultValues.Month,
            string idleTimeInMinutes = SchtasksDefaultValues.IdleTimeInMinutes,
            string startTime = SchtasksDefaultValues.StartTime,
            DateTime? startDate = default(DateTime?),
            DateTime? endDate = default(DateTime?),
            string computerToRunOn = SchtasksDefaultValues.ComputerToRunOn,
            string usernameToRunCommand = SchtasksDefaultValues.UsernameToRunCommand,
            string commandUsernamePassword = SchtasksDefaultValues.CommandUsernamePassword,
            string usernameToRunTask = SchtasksDefaultValues.UsernameToRunTask,
            string taskUsernamePassword = SchtasksDefaultValues.TaskUsernamePassword,
            bool asyncExecution = false
            )
        {
            var result = false;

            // Any existing task with the same name is deleted first, so creating a task replaces
            // it. The result of the delete is ignored, so creation goes ahead even if there was
            // nothing to delete.
            DeleteScheduledTask(taskName);

            using (var process = new Process())
            {
                try
                {
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.RedirectStandardInput = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.CreateNoWindow = true;

                    process.StartInfo.FileName = "schtasks";

                    process.StartInfo.Arguments =
                        BuildCommand(
                        GetEnabledParametersOnly(
                            taskName,
                            commandToRun,
                            frequency,
                            howOftenToRunTask,
                            dayToRun,
                            month,
                            idleTimeInMinutes,
                            startTime,
                            startDate,
                            endDate,
                            computerToRunOn,
                            usernameToRunCommand,
                            commandUsernamePassword,
                            usernameToRunTask,
                            taskUsernamePassword));

                    process.Start();
                    result = true;

                    //sync/async execution parameter check
                    if (!asyncExecution)
                    {
                        var stdOut = process.StandardOutput;
                        stdOut.ReadLine();
                        stdOut.Close();
                        process.WaitForExit();
                        result = process.ExitCode == 0;
                    }

                }
                catch (Exception)
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns a dictionary of all arguments and their values providing that they are not default options.
        /// </summary>
        /// <param name="taskName">the name/unique id of the task</param>
        /// <param name="commandToRun">the command to execute</param>
        /// <param name="frequency">The frequency at which to run the scheduled task</param>
        /// <param name="howOftenToRunTask">how often the task is to run within the fequency</param>
        /// <param name="dayToRun">day to run the task</param>
        /// <param name="month">month to run the task (on which to run it)</param>
        /// <param name="idleTimeInMinutes">the idletime the computer must before to run the task</param>
        /// <param name="startTime">the time of day that the task starts</param>
        /// <param name="startDate">the date the task starts</param>
        /// <param name="endDate">the date the task ends</param>
        /// <param name="computerToRunOn">the computer to run the task on</param>
        /// <param name="usernameToRunCommand">the username to run the command under</param>
        /// <param name="commandUsernamePassword">the username password for the user to run the command </param>
        /// <param name="usernameToRunTask">the username to run the task under</param>
        /// <param name="taskUsernamePassword">the username password for the user to run the task </param>
        /// <returns>dictionary of only those arguments that should be passed through to shtasks.</returns>
        static Dictionary<string, string> GetEnabledParametersOnly(
            string taskName,
            string commandToRun,
            TaskFrequency frequency,
            string howOftenToRunTask,
            string dayToRun,
            string month,
            string idleTimeInMinutes,
            string startTime,
            DateTime? startDate,
            DateTime? endDate,
            string computerToRunOn,
            string usernameToRunCommand,
            string commandUsernamePassword,
            string usernameToRunTask,
            string taskUsernamePassword)
        {
            var arguments = new Dictionary<string, string>();

            //required arguments
            arguments.Add(SchtasksArgumentNames.TaskName, EscapeSpaces(taskName));
            arguments.Add(SchtasksArgumentNames.TaskRun, EscapeDoubleQuotes(commandToRun));
            arguments.Add(SchtasksArgumentNames.Schedule, TaskFrequencyToString(frequency));

            //optional arguments
            if (howOftenToRunTask != SchtasksDefaultValues.HowOftenToRunTask)
            {
                arguments.Add(SchtasksArgumentNames.Modifier, EscapeDoubleQuotes(howOftenToRunTask));
            }

            // Because DayToRunTask is "1", a caller asking for day "1" sends no /d at all, which
            // is why CreateScheduleWithBasicArguments derives a different day for weekly and
            // monthly tasks.
            if (dayToRun != SchtasksDefaultValues.DayToRunTask)
            {
                arguments.Add(SchtasksArgumentNames.Day, EscapeDoubleQuotes(dayToRun));
            }

            if (month != SchtasksDefaultValues.Month)
            {
                arguments.Add(SchtasksArgumentNames.Month, EscapeDoubleQuotes(month));
            }

            if (idleTimeInMinutes != SchtasksDefaultValues.IdleTimeInMinutes)
            {
                arguments.Add(SchtasksArgumentNames.IdleTime, EscapeDoubleQuotes(idleTimeInMinutes));
            }

            if (startTime != SchtasksDefaultValues.StartTime)
            {
                arguments.Add(SchtasksArgumentNames.StartTime, EscapeDoubleQuotes(startTime));
            }

            // A null start date adds no /sd argument. When a date is given it is formatted with
            // ToShortDateString, so its text follows the current culture's short date pattern.
            if ((startDate != SchtasksDefaultValues.StartDate) && (startDate.HasValue))
            {
                arguments.Add(SchtasksArgumentNames.StartDate, startDate.Value.ToShortDateString());
            }

            // DateTime.MaxValue is the "no end date" marker set by the Create*Task helpers when
            // endDate is null or empty, so it is dropped here together with null.
            if ((endDate != SchtasksDefaultValues.EndDate) && (endDate.HasValue) &&
                (endDate.Value != DateTime.MaxValue))
            {
                arguments.Add(SchtasksArgumentNames.EndDate, endDate.Value.ToShortDateString());
            }


            if (computerToRunOn != SchtasksDefaultValues.ComputerToRunOn)
            {
                arguments.Add(SchtasksArgumentNames.Computer, EscapeDoubleQuotes(computerToRunOn));
            }

            if (usernameToRunCommand != SchtasksDefaultValues.UsernameToRunCommand)
            {
                arguments.Add(SchtasksArgumentNames.CommandUser, EscapeDoubleQuotes(usernameToRunCommand));
            }

            if (commandUsernamePassword != SchtasksDefaultValues.CommandUsernamePassword)
            {
                arguments.Add(SchtasksArgumentNames.CommandUserPassword, EscapeDoubleQuotes(commandUsernamePassword));
            }

            // UsernameToRunTask defaults to "System", so /ru is sent for any other value,
            // including an empty string.
            if (usernameToRunTask != SchtasksDefaultValues.UsernameToRunTask)
            {
                arguments.Add(SchtasksArgumentNames.TaskUser, EscapeDoubleQuotes(usernameToRunTask));
            }

            if (taskUsernamePassword != SchtasksDefaultValues.TaskUsernamePassword)
            {
                arguments.Add(SchtasksArgumentNames.TaskUserPassword, EscapeDoubleQuotes(taskUsernamePassword));
            }

            return arguments;
        }

        /// <summary>
        /// The name first gets its quotes backslash-escaped, and is then wrapped in quotes only if
        /// it contains a space. For example, My Task becomes "My Task", while MyTask stays bare and
        /// BuildCommand quotes it later.
        /// </summary>
        static string EscapeSpaces(string taskName)
        {
            taskName = EscapeDoubleQuotes(taskName);
            if (taskName.Contains(" ")) return string.Format("\"{0}\"", taskName);

            return taskName;

        }

        /// <summary>
        /// Create a daily schedule for the command to run.
        /// </summary>
        /// <param name="taskName">the name/unique id of the task</param>
        /// <param name="commandToRun">the command to execute</param>
        /// <param name="timeToRun">the time to run the task</param>
        /// <param name="endDate">the date the task ends</param>
        /// <param name="taskUser">the user the task should run under</param>
        /// <param name="taskUserPassword">the user's password</param>
        /// <param name="asyncExecution"></param>
        public bool CreateDailyTask(string taskName, string commandToRun, string timeToRun, string endDate, string taskUser, string taskUserPassword, bool asyncExecution)
        {
            // With no start date, /sd is never sent from the daily, weekly or monthly helpers.
            var startDate = default(DateTime?);
            // Convert.ToDateTime parses the end date text using the current culture and throws on
            // text it cannot parse. The exception escapes, because this call happens outside
            // CreateSchedule's try block.
            var endDateValue = (string.IsNullOrEmpty(endDate))
                    ? DateTime.MaxValue
                    : Convert.ToDateTime(endDate);

            return this.CreateSchedule(
                    taskName,
                    commandToRun,
                    TaskFrequency.Daily,
                    startTime: timeToRun,
                    startDate: startDate,
                    endDate: endDateValue,
                    usernameToRunTask: taskUser,
                    taskUsernamePassword: taskUserPassword,
                    asyncExecution: asyncExecution);
        }

        /// <summary>
        /// Create a weekly schedule for the command to run.
        /// </summary>
        /// <param name="taskName">the name/unique id of the task</param>
        /// <param name="commandToRun">the command to execute</param>
        /// <param name="dayOfWeekToRun">day of the week to run the task, i.e. MON, TUE, WED, FRI, SAT or SUN</param>
        /// <param name="timeToRun">the time to run the task</param>
        /// <param name="endDate">the date the task ends</param>
        /// <param name="taskUser">the user the task should run under</param>
        /// <param name="taskUserPassword">the user's password</param>
        /// <param name="asyncExecution"></param>
        public bool CreateWeeklyTask(string taskName, string commandToRun, string dayOfWeekToRun, string timeToRun, string endDate, string taskUser, string taskUserPassword, bool asyncExecution)
        {
            var startDate = default(DateTime?);
            var endDateValue = (string.IsNullOrEmpty(endDate))
                    ? DateTime.MaxValue
                    : Convert.ToDateTime(endDate);


            return this.CreateSchedule(
                    taskName,
                    commandToRun,
                    TaskFrequency.Weekly,
                    dayToRun: dayOfWeekToRun,
                    startTime: timeToRun,
                    startDate: startDate,
                    endDate: endDateValue,
                    usernameToRunTask: taskUser,
                    taskUsernamePassword: taskUserPassword,
                    asyncExecution: asyncExecution);
        }

        /// <summary>
        /// Create a monthly task.
        /// </summary>
        /// <param name="taskName">the name/unique id of the task</param>
        /// <param name="commandToRun">the command to execute</param>
        /// <param name="dayOfMonthToRun">the day of the month to run the task</param>
        /// <param name="timeToRun">the time to run the task</param>
        /// <param name="endDate">the date the task ends</param>
        /// <param name="taskUser">the user the task should run under</param>
        /// <param name="taskUserPassword">the user's password</param>
        /// <param name="asyncExecution"></param>
        /// <param name="monthToRun">the month to run the task (if unspecified, task is to run every month, i.e. value is starred (*))</param>
        public bool CreateMonthlyTask(string taskName, string commandToRun, string dayOfMonthToRun, string timeToRun, string endDate, string taskUser, string taskUserPassword, bool asyncExecution, string monthToRun = SchtasksDefaultValues.Month)
        {
            var startDate = default(DateTime?);
            var endDateValue = (string.IsNullOrEmpty(endDate))
                    ? DateTime.MaxValue
                    : Convert.ToDateTime(endDate);

            return this.CreateSchedule(
                    taskName,
                    commandToRun,
                    TaskFrequency.Monthly,
                    // The default modifier sends no /mo argument.
                    howOftenToRunTask: SchtasksDefaultValues.HowOftenToRunTask,
                    dayToRun: dayOfMonthToRun,
                    startTime: timeToRun,
                    startDate: startDate,
                    endDate: endDateValue,
                    month: monthToRun,
                    usernameToRunTask: taskUser,
                    taskUsernamePassword: taskUserPassword,
                    asyncExecution: asyncExecution);
        }

        /// <summary>
        /// Deletes a scheduled task schedule
        /// </summary>
        /// <param name="taskName">the name/unique id of the task</param>
        /// <returns></returns>
        public bool DeleteScheduledTask(string taskName)
        {
            var result = false;

            using (var process = new Process())
            {
                try
                {
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.RedirectStandardInput = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.CreateNoWindow = true;

                    process.StartInfo.FileName = "schtasks";
                    process.StartInfo.Arguments = BuildDeleteCommand(taskName);
                    process.Start();

                    // Reading one line makes the delete wait for schtasks to respond before
                    // CreateSchedule runs its create command. The method returns false when
                    // schtasks fails, e.g. when no task of that name exists.
                    var stdOut = process.StandardOutput;
                    stdOut.ReadLine();//clear log output
                    stdOut.Close();
                    process.WaitForExit();
                    result = process.ExitCode == 0;
                }
                catch (Exception)
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Disables a scheduled task
        /// </summary>
        /// <param name="taskName">the name/unique id of the task</param>
        /// <returns></returns>
        public bool DisableScheduledTask(string taskName)
        {
            var result = false;
            using (var process = new Process())
            {
                try
                {
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.RedirectStandardInput = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.CreateNoWindow = true;

                    process.StartInfo.FileName = "schtasks";
                    process.StartInfo.Arguments = BuildDisableCommand(taskName);
                    process.Start();

                    // Reading one line waits for schtasks to respond. The return value reflects
                    // whether schtasks succeeded, so it is false when the task was not found.
                    var stdOut = process.StandardOutput;
                    stdOut.ReadLine();//clear log output
                    stdOut.Close();
                    process.WaitForExit();
                    result = process.ExitCode == 0;
                }
                catch (Exception)
                {
                    result = false;
                }

            }
            return result;
        }

        #region Private methods
        static string BuildDeleteCommand(string taskName)
        {
            var builder = new StringBuilder();

            builder.Append("/delete ");
            builder.Append(string.Format("/tn {0} ", EscapeSpaces(taskName)));
            // /f forces the delete without a confirmation prompt, which is needed because no input
            // is ever written to the redirected standard input.
            builder.Append("/f");

            return builder.ToString();
        }
        static string BuildDisableCommand(string taskName)
        {
            var builder = new StringBuilder();

            builder.Append("/change ");
            builder.Append(string.Format("/tn {0} ", EscapeSpaces(taskName)));
            // A space is written both here and before /disable, which leaves a doubled space in
            // the arguments.
            builder.Append(" /disable ");
            SetupLog.Write(string.Format("Command to disable scheduled task: {0}", builder));
            return builder.ToString();
        }

        static string BuildCommand(Dictionary<string, string> arguments)
        {
            var builder = new StringBuilder();
            var logBuilder = new StringBuilder();

            Dictionary<string, string>.KeyCollection keys = arguments.Keys;
            // An empty dictionary produces empty arguments instead of a /create command.
            // GetEnabledParametersOnly always adds three entries, so this path is not reached from
            // CreateSchedule.
            if (keys.Count == 0)
            {
                return "";
            }

            builder.Append("/create ");
            logBuilder.Append("/create ");

            // Every value is wrapped in double quotes unless it already starts with one. A name
            // escaped and quoted by EscapeSpaces, e.g. "Nightly Backup", passes through untouched,
            // while a value like DAILY becomes "DAILY".
            foreach (var key in keys)
            {
                //commands with spaces must be wrapped in delimiters
                builder.Append(string.Format(
                    (arguments[key].StartsWith("\"")) ? "{0} {1} " : "{0} \"{1}\" ",
                    key,
                    arguments[key]));

                //passwords are kept out of the log
                var isPassword = key == SchtasksArgumentNames.CommandUserPassword ||
                    key == SchtasksArgumentNames.TaskUserPassword;
                // The log line is built with the same formatting as the real command, but password
                // values for /p and /rp are replaced with ****, so the logged command never shows
                // either password.
                logBuilder.Append(string.Format(
                    (arguments[key].StartsWith("\"")) ? "{0} {1} " : "{0} \"{1}\" ",
                    key,
                    isPassword ? "****" : arguments[key]));
            }
            SetupLog.Write(string.Format("Command to create scheduled task: {0}", logBuilder));
            return builder.ToString();
        }

        /// <summary>
        /// Double quotes are escaped, each becoming \". Backslashes before a quote or at the end,
        /// where the closing quote follows, are doubled; others are left unchanged. A null input
        /// throws NullReferenceException.
        /// </summary>
        static string EscapeDoubleQuotes(string stringToEscape)
        {
            return Regex.Replace(stringToEscape, @"(\\*)(""|\z)", "$1$1$2").Replace("\"", "\\\"");
        }

        /// <summary>
        /// None and any unlisted value map to an empty string. BuildCommand then sends /sc "".
        /// </summary>
        static string TaskFrequencyToString(TaskFrequency frequency)
        {
            switch (frequency)
            {
                case (TaskFrequency.Minute):
                    return "MINUTE";
                case (TaskFrequency.Hourly):
                    return "HOURLY";
                case (TaskFrequency.Daily):
                    return "DAILY";
                case (TaskFrequency.Weekly):
                    return "WEEKLY";
                case (TaskFrequency.Monthly):
                    return "MONTHLY";
                case (TaskFrequency.Once):
                    return "ONCE";
                case (TaskFrequency.OnStart):
                    return "ONSTART";
                case (TaskFrequency.OnLogon):
                    return "ONLOGON";
                case (TaskFrequency.OnIdle):
                    return "ONIDLE";
                case (TaskFrequency.None):
                default:
                    return "";
            }
        }
        #endregion
    }

    /// <summary>
    /// Encapsulates the default values of the schtasks arguments
    /// </summary>
    public static class SchtasksDefaultValues
    {
        /// <summary>
        /// Values marked "do not change" act as "not supplied" sentinels in
        /// GetEnabledParametersOnly.
        /// </summary>
        public const string HowOftenToRunTask = "1"; // do not change
        public const string DayToRunTask = "1";
        public const string Month = "*";
        public const string IdleTimeInMinutes = "0"; // do not change
        public const string StartTime = ""; // do not change
        public static readonly DateTime? StartDate = default(DateTime?); // do not change
        public static readonly DateTime? EndDate = default(DateTime?); // do not change
        public const string ComputerToRunOn = "localhost";
        public const string UsernameToRunCommand = "";
        public const string CommandUsernamePassword = "";
        public const string UsernameToRunTask = "System";
        public const string TaskUsernamePassword = "";
    }

    public static class SchtasksArgumentNames
    {
        public const string TaskName = @"/tn";
        public const string TaskRun = @"/tr";
        public const string Schedule = @"/sc";
        public const string Modifier = @"/mo";
        public const string Day = @"/d";
        public const string Month = @"/m";
        public const string IdleTime = @"/i";
        public const string StartTime = @"/st";
        public const string StartDate = @"/sd";
        public const string EndDate = @"/ed";
        public const string Computer = @"/s";
        public const string CommandUser = @"/u";
        public const string CommandUserPassword = @"/p";
        public const string TaskUser = @"/ru";
        public const string TaskUserPassword = @"/rp";
    }

    public enum TaskFrequency
    {
        None,
        Minute,
        Hourly,
        Daily,
        Weekly,
        Monthly,
        Once,
        OnStart,
        OnLogon,
        OnIdle
    }

}
