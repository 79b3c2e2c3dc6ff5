/*
 * Extension methods that truncate a DateTime to a unit and pick the later or earlier of two
 * values; every result keeps the input's Kind.
 */
using System;

namespace LorraRex.Core.Support.Extensions
{
	public static class DateTimeExtensions
	{
		/// <summary>
		/// Drops every part smaller than <paramref name="unit"/>.
		/// </summary>
		public static DateTime RoundDown(this DateTime dateTime, DateTimeUnit unit)
		{
			switch (unit)
			{
				// Units up to an hour drop the remainder of Ticks, so Second turns 10:15:42.750
				// into 10:15:42.
				case DateTimeUnit.Millisecond:
					return dateTime.AddTicks(-(dateTime.Ticks % TimeSpan.TicksPerMillisecond));
				case DateTimeUnit.Second:
					return dateTime.AddTicks(-(dateTime.Ticks % TimeSpan.TicksPerSecond));
				case DateTimeUnit.Minute:
					return dateTime.AddTicks(-(dateTime.Ticks % TimeSpan.TicksPerMinute));
				case DateTimeUnit.Hour:
					return dateTime.AddTicks(-(dateTime.Ticks % TimeSpan.TicksPerHour));
				case DateTimeUnit.Day:
					return dateTime.Date;
				case DateTimeUnit.Month:
					return dateTime.StartOfMonth();
				// Any other unit, Year included, gives midnight on 1 January of the same year.
				default:
					return new DateTime(dateTime.Year, 1, 1, 0, 0, 0, dateTime.Kind);
			}
		}

		public static DateTime StartOfMonth(this DateTime dateTime)
		{
			return new DateTime(dateTime.Year, dateTime.Month, 1, 0, 0, 0, dateTime.Kind);
		}

		public static DateTime Max(this DateTime dateTime, DateTime other)
		{
			return dateTime > other ? dateTime : other;
		}

		public static DateTime Min(this DateTime dateTime, DateTime other)
		{
			return dateTime < other ? dateTime : other;
		}
	}
}
