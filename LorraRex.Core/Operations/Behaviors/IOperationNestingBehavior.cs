/*
 * Internal contract with commit and dispose hooks that receive the current Operation, events
 * announcing commit start, success, failure and disposal, and typed aspect lookup.
 */
using System;
using LorraRex.Core.Operations.Aspects;

namespace LorraRex.Core.Operations.Behaviors
{
	interface IOperationNestingBehavior
	{
		string ContextToken { get; set; }

		event EventHandler CommitStarted;
		event EventHandler CommitSucceeded;
		event EventHandler CommitFailed;
		event EventHandler Disposed;

		void OnCommit(Operation currentOperation);
		void OnDispose(Operation currentOperation);

		TAspect GetAspect<TAspect>() where TAspect : IOperationAspect;
	}
}
