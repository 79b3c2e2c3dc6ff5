/*
 * Exposes one process-wide Scheduler through a lazily created singleton, and forwards schedule
 * queries, reloads and run-now requests to it. Start hands the scheduler's startup to a background
 * task inside the current operation context. A startup failure is logged and ends the process.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using LorraRex.Core.Operations;
using LorraRex.Core.Schedule;
using LorraRex.Core.Service.Logging;
using LorraRex.Core.Support.Extensions;

namespace LorraRex.Core.Service.Controller
{
    public class ScheduledServiceController : IServiceController
    {
        /// <summary>
        /// Created on the first read of Instance; the private constructor keeps other code from
        /// creating a second controller.
        /// </summary>
        private static ScheduledServiceController instance;
        public static ScheduledServiceController Instance
        {
            get
            {
                instance = instance ?? new ScheduledServiceController();
                return instance;
            }
        }

        private Scheduler scheduler = new Scheduler();

        private ScheduledServiceController()
        {
        }

        public IDictionary<DateTime, IList<IScheduleDescription>> GetSchedule()
        {
            return scheduler.GetSchedule();
        }

        public bool IsSchedulerEnabled
        {
            get { return scheduler.IsEnabled; }
        }
        public DateTime SchedulerLastReloadTime
        {
            get { return scheduler.LastReloadTime; }
        }
        public DateTime SchedulerNextDueTime
        {
            get { return scheduler.NextDueTime; }
        }
        public DateTime SchedulerLastIntervalSetTime
        {
            get { return scheduler.LastIntervalSetTime; }
        }
        public long? TimerInterval
        {
            get { return scheduler.TimerInterval; }
        }

        /// <summary>
        /// Returns without waiting for the scheduler to start. If scheduler.Start throws, the
        /// exception is logged under the ServiceController tag and the process exits with code 1,
        /// so a service that cannot schedule does not keep running.
        /// </summary>
        public void Start()
        {
            var action = Operation.WrapForCurrentOperation(() =>
            {
                try {
                    scheduler.Start();
                }
                catch(Exception e) {
                    ServiceLogger.Log.Error("ServiceController", e.FormatForLog());
                    Environment.Exit(1);
                }
            });

            Task.Factory.StartNew(action);
        }

        /// <summary>
        /// Stop runs on the calling thread, unlike Start.
        /// </summary>
        public virtual void Stop()
        {
            scheduler.Stop();
        }

        public void ReloadSchedules(IScheduledAction reloadScheduledAction)
        {
            scheduler.ReloadSchedules(reloadScheduledAction);
        }

        public void RunNow(IScheduleKey scheduleKey)
        {
            scheduler.RunNow(scheduleKey);
        }
    }
}
