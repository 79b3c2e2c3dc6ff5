/*
 * Exports the marked class as IScheduledAction for composition; Scheduler.ReloadSchedules asks
 * AppFactory for the exported IScheduledAction values.
 */
using System;
using System.ComponentModel.Composition;

namespace LorraRex.Core.Schedule {
	[MetadataAttribute]
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class ScheduledActionAttribute : ExportAttribute {
		public ScheduledActionAttribute()
			: base(typeof(IScheduledAction)) {
		}
	}
}
