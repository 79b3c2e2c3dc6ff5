using System;

namespace LorraRex.Core.Permissions
{
	/// <summary>
	/// Thrown when the current role does not have permissions to execute a requested operation.
	/// </summary>
	public class DeniedException : Exception
	{
		/// <summary>
		/// Create with the name of the denied action.
		/// </summary>
		/// <param name="actionName"></param>
		public DeniedException(String actionName)
			: base(actionName)
		{
		}

		/// <summary>
		/// Use when the denial arises from another exception that should be kept as the inner
		/// exception.
		/// </summary>
		public DeniedException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
