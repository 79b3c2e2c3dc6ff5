namespace LorraRex.Core.Support
{
	/// <summary>
	/// A string representation of some other object.
	/// </summary>
	public interface IFormattedString
	{
		/// <summary>
		/// The formatted text.
		/// </summary>
		string Value { get; set; }
	}
}
