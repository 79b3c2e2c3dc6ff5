/*
 * Supplies one read-only string Token; implementations decide how it is produced, and callers
 * cannot set it through this interface.
 */
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using LorraRex.Core.Caching;
using LorraRex.Core.Configuration;
using LorraRex.Core.Factory;
using LorraRex.Core.Logging;

namespace LorraRex.Core.Operations
{
	/// <summary>
	/// Provides an operation context token.
	/// </summary>
    public interface IOperationContextTokenProvider
    {
		string Token { get; }
    }
}
