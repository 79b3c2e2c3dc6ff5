using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using LorraRex.Core.Operations;

namespace LorraRex.Core.Operations.Aspects
{
	/// <summary>
	/// An operation aspect is a piece of semi-autonomous functionality that operates within an operation framework.
	/// These may be used to provide users access to services, or to wrap behaviours such as database access that require commitment
	/// or disposal etc.
	/// </summary>
	public interface IOperationAspect : IDisposable
	{
		/// <summary>
		/// Commits the aspect's work. Disposing without committing leaves that work uncommitted.
		/// </summary>
		void Commit();
	}
}
