/*
 * Checks service mode in two ways. First it loads each ERP type's scheduled action class from the
 * program assembly by reflection and asks its schedules for each operation's next run time. Then
 * it starts the whole program in service mode and waits for the scheduled jobs' files and event
 * log entries. The reflection tests depend on the values in the test project's own config, while
 * the service test sets its own times through ProgramRun.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using LorraRex.Core.Schedule;
using Xunit;

namespace IQRetail.Tests
{
    /// <summary>
    /// Service mode: the schedule times each ERP type's action gives (with this project's
    /// ScheduledTimes "customers@13:30, orders@06:00" and ERPType IQRetail), and the service run
    /// from the command line.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// A fixed time of day keeps the expected next times independent of when the tests run.
        /// </summary>
        static readonly DateTime Morning = new DateTime(2026, 12, 13, 10, 0, 0);

        /// <summary>
        /// Each operation's next run time after now, for the scheduled action of that ERP type.
        /// </summary>
        static IDictionary<string, DateTime> NextTimes(string actionType, DateTime now)
        {
            // The class is looked up by name under the Services namespace, e.g.
            // "IQRetail.IQRetailScheduledAction"; passing true to Activator allows a non-public
            // constructor.
            var type = typeof(LorraRex.Reptile.Integration.IQRetail.ScheduledEventTime).Assembly.GetType("LorraRex.Reptile.Integration.IQRetail.Services." + actionType);
            var action = (IScheduledAction)Activator.CreateInstance(type, true);
            // Operations maps each operation name to its schedule key; each key must match exactly
            // one schedule, or Single throws.
            var operations = (Dictionary<string, IScheduleKey>)type.GetProperty("Operations").GetValue(action);
            var schedules = action.GetSchedules();
            return operations.ToDictionary(op => op.Key, op => schedules.Single(s => s.Key == op.Value).GetNextActionTime(now));
        }

        [Fact]
        public void AnOperationRunsAtTheNextOfItsTimes()
        {
            var times = NextTimes("IQRetail.IQRetailScheduledAction", Morning);

            // Traced from 10:00: customers@13:30 is still ahead, so it falls on the same day;
            // orders@06:00 has passed, so it moves to 06:00 the next day. Asking at exactly 13:30
            // gives the next day, so a time equal to now is not returned.
            Assert.Equal(Morning.Date.AddHours(13.5), times["customers"]);
            Assert.Equal(Morning.Date.AddDays(1).AddHours(6), times["orders"]);
            Assert.Equal(Morning.Date.AddDays(1).AddHours(13.5), NextTimes("IQRetail.IQRetailScheduledAction", Morning.Date.AddHours(13.5))["customers"]);
        }

        [Fact]
        public void AnOperationNoTimeNamesAndAnotherErpTypesOperationsNeverRun()
        {
            // products has no entry in ScheduledTimes, so it never runs. The other ERP types'
            // actions give DateTime.MaxValue for every operation while ERPType is IQRetail.
            Assert.Equal(DateTime.MaxValue, NextTimes("IQRetail.IQRetailScheduledAction", Morning)["products"]);
            foreach (var other in new[] { "Syspro.SysproScheduledAction", "Palladium.PalladiumScheduledAction", "Pastel.PastelScheduledAction" })
            {
                Assert.All(NextTimes(other, Morning).Values, time => Assert.Equal(DateTime.MaxValue, time));
            }
        }

        [Fact]
        public void TheServiceRunsTheOperationsAtTheirTimesAndLogsThem()
        {
            // The next whole minute, with time to start; the scheduler fires 2 seconds after it.
            var due = DateTime.Now.AddSeconds(75);
            // Truncates to the minute. For example, now 10:14:20 plus 75 s is 10:15:35, giving
            // 10:15, which leaves at least 15 seconds to start the service.
            due = due.Date.AddHours(due.Hour).AddMinutes(due.Minute);
            var time = due.ToString("HH:mm", CultureInfo.InvariantCulture);
            // Both operations get the same HH:mm time, so one slot runs the customer export and
            // the XML order import.
            using (var program = new ProgramRun("IQRetail", new Dictionary<string, string> { { "ScheduledTimes", "customers@" + time + ",orders@" + time }, { "UseXMLforOrders", "true" } }))
            {
                File.Copy(Path.Combine(ProgramRun.Root, "samples", "IQRetail", "Exported order HB1001.xml"), program.Dropbox("Exports", "Exported order HB1001.xml"));
                var imported = program.Dropbox("Exports", "SuccessfulOrderImports", "Exported order HB1001.xml");
                var eventLog = Path.Combine(program.Home, "EventLog", "Application");
                Func<string> entries = () => Directory.Exists(eventLog) ? string.Join("\n", Directory.GetFiles(eventLog, "*.log").Select(File.ReadAllText)) : "";

                var service = program.Start("/service", "/cmd");
                try
                {
                    // Polls up to 200 seconds until the order has been filed as imported,
                    // Customers.xlsx exists, and the rescheduling line has been logged.
                    for (var i = 0; i < 200 && !(File.Exists(imported) && File.Exists(program.Dropbox("Imports", "Customers.xlsx")) && entries().Contains("next scheduled time")); i++)
                    {
                        Thread.Sleep(1000);
                    }
                }
                finally
                {
                    // Killed in finally so the service process does not outlive the test even if
                    // the wait throws.
                    service.Kill();
                }

                Assert.True(File.Exists(program.Dropbox("Imports", "Customers.xlsx")));
                Assert.True(File.Exists(imported));
                Assert.Contains("IQRetailScheduledAction started for scheduled time " + due.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture), entries());
                // After running, the schedule is expected to move to the same minute on the next
                // day.
                Assert.Contains("IQRetailScheduledAction next scheduled time " + due.AddDays(1).ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture), entries());
            }
        }
    }
}
