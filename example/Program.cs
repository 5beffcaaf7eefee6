/*
 * Runs ScheduledTask through a product's setup sequence: it creates a daily, a weekly and a
 * monthly task, then disables the weekly one and deletes the monthly one, printing each call's
 * boolean result. The disable and delete calls name tasks created just above, so they must come
 * after the creates.
 */
using System;
using Installer.InstallTools;

namespace Installer.InstallTools.Example
{
    /// <summary>
    /// Schedules an installed product's tasks as an installer would
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var scheduledTask = new ScheduledTask();

            // The empty end date leaves /ed off the command, as the tests show, and the final
            // false takes the non-background path, where the tests pass true to create in the
            // background.
            Console.WriteLine("Create daily task: {0}",
                scheduledTask.CreateDailyTask("Nightly Backup", @"C:\Product\backup.exe", "02:00", "", "System", "", false));
            Console.WriteLine("Create weekly task: {0}",
                scheduledTask.CreateWeeklyTask("WeeklyReport", @"C:\Product\report.exe", "MON", "08:30", "", "System", "", false));
            Console.WriteLine("Create monthly task: {0}",
                scheduledTask.CreateMonthlyTask("MonthlyCleanup", @"C:\Product\cleanup.exe", "15", "23:00", "", "System", "", false));
            Console.WriteLine("Disable weekly task: {0}", scheduledTask.DisableScheduledTask("WeeklyReport"));
            Console.WriteLine("Delete monthly task: {0}", scheduledTask.DeleteScheduledTask("MonthlyCleanup"));
        }
    }
}
