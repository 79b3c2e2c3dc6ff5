/*
 * Runs the Pastel export as a scheduled action with one operation, "exports". The scheduler gets a
 * Schedule per operation from GetSchedules. Each Schedule works out its next run from the
 * configured times that match its operation name. When due, DoAction runs ExportPastelAll inside
 * DoSafeAction, which logs any failure. ExportPastelAll can first restart another Windows service
 * through RepairService when the test file is absent, and it then launches the integration
 * executable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorraRex.Core.Schedule;
using System.Diagnostics;
using LorraRex.Core.Support;
using LorraRex.Core.Support.Extensions;
using LorraRex.Core.Logging;
using LorraRex.Reptile.Integration.IQRetail.Schedule;
using System.IO;

namespace LorraRex.Reptile.Integration.IQRetail.Services.Pastel
{
    [ScheduledAction]
    class PastelScheduledAction : IScheduledAction
    {
        private const string LogTag = "Honeybee Pastel integrator";

        private static IScheduleLogger scheduleLogger = new ScopelessScheduleLogger(LogTag);

        public void ExportPastelAll()
        {
            bool serviceRestarted = false;

            if (ServiceConfiguration.RepairService)
            {
                //Does a test file for our honeybee integration exist in the Import directory on the server ?
                bool testFileFound = Directory.EnumerateFiles(Path.Combine(ServiceConfiguration.DropboxFolder, "Imports")).Any(f => f.Contains(ServiceConfiguration.TestFile));
                
                RepairService repairService = new RepairService();
                // The service is restarted only when no import file name contains the configured
                // test file name.
                serviceRestarted = repairService.DoRepairService(ServiceConfiguration.OtherService, !testFileFound);
                
            }

            // Process.Start can return null when no new process is started. Dispose only releases
            // the handle and neither waits for the process nor stops it.
            Process.Start(ServiceConfiguration.IntegrationEXE)?.Dispose();
           
        }

        Dictionary<string, IScheduleKey> _Operations;
        public Dictionary<string, IScheduleKey> Operations
        {
            get
            {
                // Built once and then reused, so the "exports" key stays the same instance; this
                // matters because keys compare by reference.
                return _Operations ?? (_Operations = new Dictionary<string, IScheduleKey>
                {
                    { "exports", new ScheduleKey() }
                });
            }
        }

        public ICollection<ISchedule> GetSchedules()
        {
            return Operations.Select(op => new Schedule(op.Value, this)).ToArray();
        }

        public class Schedule : ERPSchedule
        {
            public Schedule(IScheduleKey scheduleKey, PastelScheduledAction action)
                : base("Pastel", scheduleKey, action, PastelScheduledAction.scheduleLogger)
            {
                // Recovers the operation name by key identity; Single throws if the key is not one
                // of this action's.
                Operation = action.Operations.Single(x => x.Value == scheduleKey).Key;
            }

            protected string Operation { get; private set; }
            protected override DateTime GetNextActionTimeInternal(DateTime now)
            {
                // When no configured time matches, the sentinel yields DateTime.MaxValue, so the
                // operation never runs. Otherwise each time is placed today, moved to tomorrow if
                // it is not after now, and the earliest wins. At 14:00, times of 06:00 and 18:00
                // give 18:00 today.
                return ServiceConfiguration.ScheduledTimes
                    .Where(st => st.MatchesFilter(Operation))
                    .DefaultIfEmpty(new ScheduledEventTime(TimeSpan.MaxValue, "*"))
                    .Min(o =>
                    {
                        DateTime time = DateTime.MaxValue;
                        if (o.Time != TimeSpan.MaxValue)
                        {
                            time = now.Date.Add(o.Time);
                            if (time <= now)
                            {
                                time = time.AddDays(1);
                            }
                        }
                        else
                            return DateTime.MaxValue;
                        return time;
                    });
            }
        }

        private class ScheduleKey : BasicScheduleKey, LorraRex.Core.Operations.IOperationContextTokenProvider
        {
            public string Token { get { return "no context"; } }

            public ScheduleKey()
                : base(typeof(PastelScheduledAction), null)
            {
            }

            public override bool Equals(IScheduleKey other)
            {
                return object.ReferenceEquals(this, other);
            }

            public override bool Equals(object obj)
            {
                return object.ReferenceEquals(this, obj);
            }
        }

       
        public IScheduleDescription GetDescription(IScheduleKey key)
        {
            // Rejects keys that are not one of this action's instances.
            if (Operations.Any(op => op.Value == key))
                return new BasicScheduleDescription(key);
            else
                throw new ArgumentException("Invalid key instance");
        }

        /// <summary>
        /// Exceptions are logged and never rethrown, so the scheduler sees no failure.
        /// </summary>
        private static void DoSafeAction(Action action)
        {
            try
            {
                action();
            }
            catch (FileNotFoundException)
            {
                ScopelessLogger.Log.Error(LogTag, "HoneyBee_TaskScheduler.exe not found.");
            }
            catch (Exception ex)
            {
                ScopelessLogger.Log.Error(LogTag, ex.FormatForLog());
            }
        }

        public ScheduleActionResult DoAction(IScheduleKey key, DateTime actionTime)
        {
            // Always reschedules; failures are only logged by DoSafeAction.
            if (key == Operations["exports"])
            {
                DoSafeAction(() => ExportPastelAll());
            }
            return ScheduleActionResult.Reschedule;
        }
        
        
    }
}
