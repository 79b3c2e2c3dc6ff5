/*
 * Holds a date span in which a null End means open-ended, and builds common calendar spans (today,
 * yesterday, this and last week, this month, recent months) from DateTime.Now. The built-in spans
 * end on the last tick of their final day through EndOfDay, so End is inclusive. GetOverlap
 * intersects two spans and treats an open end as DateTime.MaxValue.
 */
using System;
using LorraRex.Core.Support.Extensions;

namespace LorraRex.Core.Support
{
    public class DateRange
    {
        public DateTime Start { get; set; }
        public DateTime? End { get; set; }
        
        public DateTime EndValue
        {
            get
            {
                return End ?? DateTime.MaxValue;
            }
        }

        public DateRange GetOverlap(DateRange other)
        {
            DateRange newDateRange = new DateRange()
            {
                Start = this.Start.Max(other.Start),
                End = this.EndValue.Min(other.EndValue)
            };

            // MaxValue here means both ends were open (or set to MaxValue), so it turns back into
            // null to keep the result open-ended.
            if (newDateRange.End == DateTime.MaxValue)
            {
                newDateRange.End = null;
            }

            // Spans that don't meet give null. For example, days 1–5 against days 10–20 give Start
            // 10 and End 5, so the result is null. An End equal to Start still counts as an
            // overlap.
            if (newDateRange.End != null && newDateRange.End < newDateRange.Start)
            {
                newDateRange = null;
            }

            return newDateRange;
        }

        public static DateRange Today()
        {
            var today = DateTime.Now.Date;
            return new DateRange { Start = today, End = EndOfDay(today) };
        }

        public static DateRange Yesterday()
        {
            var yesterDay = DateTime.Now.AddDays(-1).Date;
            return new DateRange { Start = yesterDay, End = EndOfDay(yesterDay) };
        }

        public static DateRange LastNMonths(int n)
        {
            var today = DateTime.Now.Date;
            var startOfNMonthsAgo = today.AddMonths(-n);
            return new DateRange { Start = startOfNMonthsAgo.StartOfMonth(), End = EndOfDay(today) };
        }

        public static DateRange ThisMonth()
        {
            var today = DateTime.Now.Date;
            return new DateRange { Start = today.StartOfMonth(), End = EndOfDay(today) };
        }

        public static DateRange ThisFullMonth()
        {
            var start = DateTime.Now.Date.StartOfMonth();
            return new DateRange { Start = start, End = EndOfDay(start.AddMonths(1).AddDays(-1)) };
        }

        public static DateRange ThisWeek()
        {
            var today = DateTime.Now.Date;
            // DayOfWeek counts Sunday as 0, so weeks start on Sunday. On a Wednesday (3) this
            // steps back three days.
            var startOfWeek = today.AddDays(-(int)today.DayOfWeek);
            return new DateRange { Start = startOfWeek.Date, End = EndOfDay(today) };
        }

        public static DateTime EndOfDay(DateTime date)
        {
            return date.Date.AddDays(1).AddTicks(-1);
        }

        public static DateRange LastWeek()
        {
            var dateRange = ThisWeek();
            // Moves to the previous Sunday and ends six days later on Saturday's last tick, in
            // place of ThisWeek's end of today.
            dateRange.Start = dateRange.Start.AddDays(-7);
            dateRange.End = EndOfDay(dateRange.Start.AddDays(6));
            return dateRange;
        }

        public DateRange AddDays(int days)
        {
            // Needs a set End, because End.Value on an open-ended range throws
            // InvalidOperationException.
            return new DateRange
            {
                Start = this.Start.AddDays(days),
                End = this.End.Value.AddDays(days)
            };
        }

        public DateRange RemoveAfter(DateTime endTime)
        {
            // endTime itself is left out: End is one tick before it, which keeps the inclusive-End
            // style of EndOfDay.
            return new DateRange
            {
                Start = this.Start,
                End = endTime.AddTicks(-1)
            };
        }
    }
}
