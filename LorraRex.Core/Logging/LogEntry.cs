/*
 * One log record: time, level, tag, user identity and a message kept as a template plus arguments,
 * formatted only when Message is read. The constructor stamps local time and the current
 * operation's user identity, then fills the rest through SetEntry. The Set methods can later
 * overwrite level, tag and message while keeping time and user.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Security.Principal;
using LorraRex.Core.Operations;

namespace LorraRex.Core.Logging
{
	public class LogEntry
	{
		public DateTime Time { get; set; }
		public LogLevel Level { get; set; }
		public string Tag { get; set; }
		public IIdentity User { get; set; }

		#region MessageTemplate and Construction
		public string Message
		{
			get 
			{
				try
				{
					// "Saved {0}" with argument 5 gives "Saved 5"; "Saved {1}" with one argument
					// throws FormatException, and the raw template is returned instead.
					return string.Format(MessageTemplate, MessageArguments.ToArray());
				}
				catch (FormatException)
				{
				    return MessageTemplate;
				}
			}
		}

		public string MessageTemplate { get; set; }
		public IList<object> MessageArguments { get; set; }
		public void SetMessage(string messageTemplate, params object[] messageArguments)
		{
			// Null inputs become an empty template and an empty argument list, and the arguments
			// are copied into a new list, so later changes to the passed array do not show.
			MessageTemplate = messageTemplate ?? string.Empty;
			MessageArguments = new List<object>(messageArguments ?? new object[] { });
		}
		#endregion

		#region Building log entries from log levels
		public void SetEntry(string tag, string messageTemplate, params object[] messageArguments)
		{
			Tag = tag;
			SetMessage(messageTemplate, messageArguments);
		}

		public void SetInfo(string tag, string messageTemplate, params object[] messageArguments)
		{
			Level = LogLevel.Info;
			SetEntry(tag, messageTemplate, messageArguments);
		}

		public void SetWarning(string tag, string messageTemplate, params object[] messageArguments)
		{
			Level = LogLevel.Warning;
			SetEntry(tag, messageTemplate, messageArguments);
		}

		public void SetError(string tag, string messageTemplate, params object[] messageArguments)
		{
			Level = LogLevel.Error;
			SetEntry(tag, messageTemplate, messageArguments);
		}

		public void SetDetail(string tag, string messageTemplate, params object[] messageArguments)
		{
			Level = LogLevel.Detail;
			SetEntry(tag, messageTemplate, messageArguments);
		}

		public void SetVerbose(string tag, string messageTemplate, params object[] messageArguments)
		{
			Level = LogLevel.Verbose;
			SetEntry(tag, messageTemplate, messageArguments);
		}
		#endregion
		
		public LogEntry(LogLevel level, string tag, string messageTemplate, params object[] messageArguments)
		{
			Time = DateTime.Now;
			Level = level;
			// The user is read from Operation.Current at construction, so the identity is the one
			// current when the entry is made, not when it is written.
			User = Operation.Current.User.Identity;
			SetEntry(tag, messageTemplate, messageArguments);
		}
	}
}
