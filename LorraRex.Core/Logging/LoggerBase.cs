/*
 * Base logger that turns each level method into a LogEntry of that level and routes it to the
 * abstract Log, so subclasses only implement Log. Every call builds a full entry, including the
 * current operation's user, before the subclass sees it.
 */
namespace LorraRex.Core.Logging
{
	public abstract class LoggerBase : ILogger
	{
		public abstract void Log(LogEntry logEntry);

		public void Info(string tag, string messageTemplate, params object[] messageArguments)
		{
			Log(new LogEntry(LogLevel.Info, tag, messageTemplate, messageArguments));
		}

		public void Warning(string tag, string messageTemplate, params object[] messageArguments)
		{
			Log(new LogEntry(LogLevel.Warning, tag, messageTemplate, messageArguments));
		}

		public void Error(string tag, string messageTemplate, params object[] messageArguments)
		{
			Log(new LogEntry(LogLevel.Error, tag, messageTemplate, messageArguments));
		}

		public void Detail(string tag, string messageTemplate, params object[] messageArguments)
		{
			Log(new LogEntry(LogLevel.Detail, tag, messageTemplate, messageArguments));
		}

		public void Verbose(string tag, string messageTemplate, params object[] messageArguments)
		{
			Log(new LogEntry(LogLevel.Verbose, tag, messageTemplate, messageArguments));
		}
	}
}
