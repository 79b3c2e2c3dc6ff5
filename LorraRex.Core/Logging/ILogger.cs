/*
 * Logging contract with one method per level taking a tag, a format string and its arguments, plus
 * Log for a prebuilt LogEntry.
 */
namespace LorraRex.Core.Logging
{
	public interface ILogger
	{
		void Info(string tag, string messageFormat, params object[] messageArguments);
		void Warning(string tag, string messageFormat, params object[] messageArguments);
		void Error(string tag, string messageFormat, params object[] messageArguments);
		void Detail(string tag, string messageFormat, params object[] messageArguments);
		void Verbose(string tag, string messageFormat, params object[] messageArguments);

		void Log(LogEntry logEntry);
	}
}
