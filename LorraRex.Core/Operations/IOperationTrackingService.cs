using System.Linq.Expressions;
using System.Security.Principal;
using LorraRex.Core.Operations;

namespace LorraRex.Core.Operations
{
	/// <summary>
	/// The Operation provider provides an operation for the duration of the given scope.
	/// </summary>
	public interface IOperationTrackingService
	{
		/// <summary>
		/// Create a new operation in the current scope.
		/// </summary>
		void CreateCurrentOperation(OperationContext operationContext);

		/// <summary>
		/// Disposes the current operation.
		/// </summary>
		void DisposeCurrentOperation();
	}
}
