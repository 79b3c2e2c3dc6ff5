/*
 * Five levels, numbered 0 to 4 in the order declared.
 */
namespace LorraRex.Core.Logging
{
	public enum LogLevel { Info, Warning, Error, Detail, Verbose }
}
