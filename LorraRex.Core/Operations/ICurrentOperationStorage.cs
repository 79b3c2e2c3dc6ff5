using LorraRex.Core.Logging;

namespace LorraRex.Core.Operations
{
	/// <summary>
	/// The storage of the current operation.
	/// </summary>
	interface ICurrentOperationStorage
	{
		/// <summary>
		/// Holds the operation that Operation.Current reads from.
		/// </summary>
		Operation Value { get; set; }
	}
}
