/*
 * Seven calendar and clock units, declared smallest first, millisecond through year.
 */
namespace LorraRex.Core.Support.Extensions
{
	public enum DateTimeUnit
	{
		Millisecond,
		Second,
		Minute,
		Hour,
		Day,
		Month,
		Year
	}
}
