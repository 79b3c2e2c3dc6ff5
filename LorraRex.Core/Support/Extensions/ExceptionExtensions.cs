using System;
using System.Text;

namespace LorraRex.Core.Support.Extensions
{
	public static class ExceptionExtensions
	{
		/// <summary>
		/// The exception and each inner one as "Type: Message", each followed by its stack trace
		/// when <paramref name="includeStackTrace"/> is set.
		/// </summary>
		public static string FormatForLog(this Exception exception, bool includeStackTrace = true)
		{
			var text = new StringBuilder();
			for (var e = exception; e != null; e = e.InnerException)
			{
				if (e != exception)
				{
					text.Append("---> ");
				}
				text.AppendLine(e.GetType().FullName + ": " + e.Message);
				if (includeStackTrace && e.StackTrace != null)
				{
					text.AppendLine(e.StackTrace);
				}
			}
			return text.ToString().TrimEnd();
		}
	}
}
