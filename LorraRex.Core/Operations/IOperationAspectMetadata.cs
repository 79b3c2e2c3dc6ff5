/*
 * Metadata contract carrying a single read-only integer Priority.
 */
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using LorraRex.Core.Operations.Aspects;

namespace LorraRex.Core.Operations
{
	public interface IOperationAspectMetadata
	{
		int Priority { get; }
	}
}
