/*
 * Pairs a time of day with an operation filter, where "*" matches any operation and any other
 * filter matches one name ignoring case. Instances compare by time.
 */
using System;
namespace LorraRex.Reptile.Integration.IQRetail
{
    public class ScheduledEventTime : IComparable<ScheduledEventTime>
    {
        public ScheduledEventTime(TimeSpan time, string filter)
        {
            Filter = filter;
            Time = time;
        }

        internal string Filter{ get; set; }
        internal TimeSpan Time{ get; set; }

        public bool MatchesFilter(string operation)
        {
            if (this.Filter == "*")
            {
                return true;
            }

            return Filter.Equals(operation, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// The order is descending: with this at 18:00 and other at 06:00, the result is -1, so a
        /// sort puts 18:00 first.
        /// </summary>
        public int CompareTo(ScheduledEventTime other)
        {
            if (other.Time < this.Time)
            {
                return -1;
            }
            else if (other.Time > this.Time)
            {
                return 1;
            }

            return 0;
        }
    }
}
