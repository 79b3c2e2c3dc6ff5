/*
 * Implements the storage behind Operation.Current as a per-thread state machine with four states.
 * Each thread gets its own OperationTrackingServiceState in a thread-static field, and every read
 * or write is dispatched to the state object chosen by that record's State value. When the derived
 * service reports IsInContext, one operation is held in CurrentOperation and operations set on top
 * of it go on a stack; outside a context operations only go on the stack. CreateCurrentOperation
 * and DisposeCurrentOperation open and close the single in-context operation and call the derived
 * hooks.
 */
using LorraRex.Core.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;

namespace LorraRex.Core.Operations
{
    /// <summary>
    /// Derived services supply IsInContext and the two hooks; the state transitions are fixed here.
    /// </summary>
    public abstract class OperationTrackingServiceBase : IOperationTrackingService, ICurrentOperationStorage
    {
        #region Protected Types and Members

        /// <summary>
        /// Mutable per-thread record shared by all state objects; State selects which state object
        /// handles the next call.
        /// </summary>
        protected class OperationTrackingServiceState
        {
            /// <summary>
            /// Thread that created the record; GetOrCreateServiceState throws if a different thread
            /// receives it.
            /// </summary>
            public int CreatingThreadID
            {
                get;
                set;
            }

            public ServiceStates State
            {
                get;
                set;
            }

            /// <summary>
            /// Used by the Custom states for the single in-context operation.
            /// </summary>
            public Operation CurrentOperation
            {
                get;
                set;
            }

            /// <summary>
            /// Used by the Thread states; created on first push and left empty, not nulled, when
            /// popped to zero.
            /// </summary>
            public Stack<Operation> ThreadOperations
            {
                get;
                set;
            }

            public OperationTrackingServiceState()
            {
                this.CreatingThreadID = Thread.CurrentThread.ManagedThreadId;
                this.State = ServiceStates.CustomEmpty;
            }
        }

        #endregion

        #region Private Types and Members

        /// <summary>
        /// Values double as indexes into serviceStates, so this order must match the array built in
        /// the constructor.
        /// </summary>
        protected enum ServiceStates
        {
            CustomEmpty = 0,
            CustomSet,
            ThreadCustomEmpty,
            ThreadCustomSet
        }

        private interface IServiceState
        {
            Operation GetCurrentOperation(OperationTrackingServiceState serviceState);

            /// <summary>
            /// Returning true asks the caller to switch to nextState and repeat the call with the
            /// same operation.
            /// </summary>
            bool SetCurrentOperation(OperationTrackingServiceState serviceState, Operation currentOperation, out ServiceStates nextState);

            Operation CreateCurrentOperation(OperationContext operationContext);

            void DisposeCurrentOperation(OperationTrackingServiceState serviceState);
        }

        private abstract class ServiceStateBase : IServiceState
        {
            protected OperationTrackingServiceBase Parent
            {
                get;
                private set;
            }

            protected ServiceStateBase(OperationTrackingServiceBase parent)
            {
                this.Parent = parent;
            }

            #region IServiceState Members

            public abstract Operation GetCurrentOperation(OperationTrackingServiceState serviceState);

            public abstract bool SetCurrentOperation(OperationTrackingServiceState serviceState, Operation currentOperation, out ServiceStates nextState);

            public abstract Operation CreateCurrentOperation(OperationContext operationContext);

            public abstract void DisposeCurrentOperation(OperationTrackingServiceState serviceState);

            #endregion
        }

        private class CustomEmptyServiceState : ServiceStateBase
        {
            public CustomEmptyServiceState(OperationTrackingServiceBase parent)
                : base(parent)
            {
            }

            public override Operation GetCurrentOperation(OperationTrackingServiceState serviceState)
            {
                return null;
            }

            /// <summary>
            /// Outside a context it defers to ThreadCustomEmpty by returning true; inside a context
            /// a null is ignored and a non-null operation becomes the single current one.
            /// </summary>
            public override bool SetCurrentOperation(OperationTrackingServiceState serviceState, Operation currentOperation, out ServiceStates nextState)
            {
                if (!this.Parent.IsInContext)
                {
                    nextState = ServiceStates.ThreadCustomEmpty;
                    return true;
                }
                else if (currentOperation == null)
                {
                    nextState = serviceState.State;
                    return false;
                }
                else
                {
                    serviceState.CurrentOperation = currentOperation;
                    nextState = ServiceStates.CustomSet;
                    return false;
                }
            }

            /// <summary>
            /// The hook runs before the Operation is built; building it makes it Current, which
            /// through the setter moves this thread to CustomSet when IsInContext is true. The
            /// public CreateCurrentOperation discards the returned operation.
            /// </summary>
            public override Operation CreateCurrentOperation(OperationContext operationContext)
            {
                this.Parent.OnCreateCurrentOperation(operationContext);
                return Operation.FromContext(operationContext);
            }

            /// <summary>
            /// Nothing to dispose; the public method then checks for leftovers and drops the thread
            /// record.
            /// </summary>
            public override void DisposeCurrentOperation(OperationTrackingServiceState serviceState)
            {
            }
        }

        private class ThreadCustomEmptyServiceState : ThreadServiceState
        {
            public ThreadCustomEmptyServiceState(OperationTrackingServiceBase parent)
                : base(parent)
            {
            }

            /// <summary>
            /// Popping the last operation drops the whole thread record, so the next access starts
            /// fresh in CustomEmpty; the returned state is written onto the dropped record.
            /// </summary>
            protected override ServiceStates OnStackCleared()
            {
                this.Parent.ClearServiceState();
                return ServiceStates.CustomEmpty;
            }
        }

        private class ThreadCustomSetServiceState : ThreadServiceState
        {
            public ThreadCustomSetServiceState(OperationTrackingServiceBase parent)
                : base(parent)
            {
            }

            /// <summary>
            /// Popping the last nested operation returns to the in-context operation still held in
            /// CurrentOperation.
            /// </summary>
            protected override ServiceStates OnStackCleared()
            {
                return ServiceStates.CustomSet;
            }
        }

        private class CustomSetServiceState : ServiceStateBase
        {
            public CustomSetServiceState(OperationTrackingServiceBase parent)
                : base(parent)
            {
            }

            public override Operation GetCurrentOperation(OperationTrackingServiceState serviceState)
            {
                return serviceState.CurrentOperation;
            }

            /// <summary>
            /// A null ends the in-context operation and returns to CustomEmpty; a non-null
            /// operation is nested by retrying in ThreadCustomSet, which pushes it while
            /// CurrentOperation stays set. Any value set while IsInContext is false throws.
            /// </summary>
            public override bool SetCurrentOperation(OperationTrackingServiceState serviceState, Operation currentOperation, out ServiceStates nextState)
            {
                if (!this.Parent.IsInContext)
                {
                    throw new InvalidOperationException("Operations leaked");
                }
                else if (currentOperation == null)
                {
                    serviceState.CurrentOperation = null;
                    nextState = ServiceStates.CustomEmpty;
                    return false;
                }
                else
                {
                    nextState = ServiceStates.ThreadCustomSet;
                    return true;
                }
            }

            /// <summary>
            /// Only one in-context operation may exist per thread.
            /// </summary>
            public override Operation CreateCurrentOperation(OperationContext operationContext)
            {
                throw new InvalidOperationException("Operations leaked");
            }

            /// <summary>
            /// Disposing the root sets Current to null, which re-enters this state's
            /// SetCurrentOperation and moves the thread to CustomEmpty before the hook runs.
            /// </summary>
            public override void DisposeCurrentOperation(OperationTrackingServiceState serviceState)
            {
                serviceState.CurrentOperation.Dispose();
                this.Parent.OnDisposedCurrentOperation();
            }
        }

        private abstract class ThreadServiceState : ServiceStateBase
        {
            protected ThreadServiceState(OperationTrackingServiceBase parent)
                : base(parent)
            {
            }

            protected abstract ServiceStates OnStackCleared();

            /// <summary>
            /// Top of the stack, or null when no stack exists or it is empty.
            /// </summary>
            public override Operation GetCurrentOperation(OperationTrackingServiceState serviceState)
            {
                Stack<Operation> threadCurrentOperations = serviceState.ThreadOperations;
                if (
                    threadCurrentOperations == null
                    || threadCurrentOperations.Count == 0
                    )
                {
                    return null;
                }
                else
                {
                    return threadCurrentOperations.Peek();
                }
            }

            /// <summary>
            /// Null pops and non-null pushes, and neither asks for a retry. Example in
            /// ThreadCustomSet: pushing Y over in-context X makes Get return Y; setting null pops
            /// Y, the stack is empty, OnStackCleared returns CustomSet and Get returns X again.
            /// </summary>
            public override bool SetCurrentOperation(OperationTrackingServiceState serviceState, Operation currentOperation, out ServiceStates nextState)
            {
                Stack<Operation> threadCurrentOperations = serviceState.ThreadOperations;

                if (currentOperation == null)
                {
                    if (threadCurrentOperations == null)
                    {
                        throw new InvalidOperationException("State error");
                    }
                    threadCurrentOperations.Pop();

                    nextState = threadCurrentOperations.Count == 0 ? OnStackCleared() : serviceState.State;
                }
                else
                {
                    if (threadCurrentOperations == null)
                    {
                        serviceState.ThreadOperations = threadCurrentOperations = new Stack<Operation>();
                    }
                    threadCurrentOperations.Push(currentOperation);

                    nextState = serviceState.State;
                }

                return false;
            }

            /// <summary>
            /// Creating or disposing the in-context operation is refused while the thread is in a
            /// stack state.
            /// </summary>
            public override Operation CreateCurrentOperation(OperationContext operationContext)
            {
                throw new InvalidOperationException("Operations leaked");
            }

            public override void DisposeCurrentOperation(OperationTrackingServiceState serviceState)
            {
                throw new InvalidOperationException("Operations leaked");
            }
        }

        /// <summary>
        /// ThreadStatic gives each thread its own record, created lazily by GetOrCreateServiceState
        /// and dropped by ClearServiceState.
        /// </summary>
        [ThreadStatic]
        private static OperationTrackingServiceBase.OperationTrackingServiceState outOfContextServiceState;

        /// <summary>
        /// Shared by all instances and threads; each constructor replaces it with state objects
        /// bound to the newly constructed service.
        /// </summary>
        private static IServiceState[] serviceStates;

        /// <summary>
        /// Selects between the Custom path, holding one current operation per thread, and the
        /// stack-only Thread path.
        /// </summary>
        protected abstract bool IsInContext
        {
            get;
        }

        protected abstract void OnCreateCurrentOperation(OperationContext operationContext);

        protected abstract void OnDisposedCurrentOperation();

        #endregion

        #region IOperationTrackingService Members

        Operation ICurrentOperationStorage.Value
        {
            get
            {
                OperationTrackingServiceState serviceState = this.GetOrCreateServiceState();
                return serviceStates[(int)serviceState.State].GetCurrentOperation(serviceState);
            }
            // Loops while the state handler asks for a retry, updating State before each retry,
            // then writes the final nextState. Example outside a context: setting X in CustomEmpty
            // returns true with ThreadCustomEmpty, the retry pushes X and State stays
            // ThreadCustomEmpty.
            set
            {
                OperationTrackingServiceState serviceState = this.GetOrCreateServiceState();

                ServiceStates nextState;
                while (serviceStates[(int)serviceState.State].SetCurrentOperation(serviceState, value, out nextState))
                {
                    serviceState.State = nextState;
                }

                serviceState.State = nextState;
            }
        }

        /// <summary>
        /// Only CustomEmpty creates an operation; the other states throw.
        /// </summary>
        public void CreateCurrentOperation(OperationContext operationContext)
        {
            OperationTrackingServiceState serviceState = this.GetOrCreateServiceState();
            serviceStates[(int)serviceState.State].CreateCurrentOperation(operationContext);
        }

        /// <summary>
        /// After the state handler runs, any operation still held or stacked, or a State other than
        /// CustomEmpty, throws; on success the thread record is dropped.
        /// </summary>
        public void DisposeCurrentOperation()
        {
            OperationTrackingServiceState serviceState = this.GetOrCreateServiceState();

            if (serviceState != null)
            {
                serviceStates[(int)serviceState.State].DisposeCurrentOperation(serviceState);

                if (
                    serviceState.CurrentOperation != null
                    || (serviceState.ThreadOperations != null && serviceState.ThreadOperations.Count != 0)
                    )
                {
                    throw new Exception("Operations leaked");
                }
                if (serviceState.State != ServiceStates.CustomEmpty)
                {
                    throw new Exception("State error");
                }

                this.ClearServiceState();
            }
        }

        /// <summary>
        /// Creates the per-thread record on first use; derived services may override where the
        /// record lives.
        /// </summary>
        protected virtual OperationTrackingServiceState GetOrCreateServiceState()
        {
            OperationTrackingServiceState serviceState = OperationTrackingServiceBase.outOfContextServiceState;
            if (serviceState == null)
            {
                OperationTrackingServiceBase.outOfContextServiceState = serviceState = new OperationTrackingServiceState();
            }

            if (serviceState.CreatingThreadID != Thread.CurrentThread.ManagedThreadId)
            {
                throw new Exception("State error");
            }

            return serviceState;
        }

        /// <summary>
        /// Dropping the record makes the next access start over in CustomEmpty.
        /// </summary>
        protected virtual void ClearServiceState()
        {
            OperationTrackingServiceBase.outOfContextServiceState = null;
        }

        #endregion

        /// <summary>
        /// Array order follows the ServiceStates values: CustomEmpty 0, CustomSet 1,
        /// ThreadCustomEmpty 2, ThreadCustomSet 3.
        /// </summary>
        protected OperationTrackingServiceBase()
        {
            serviceStates = new IServiceState[] 
            {
                new CustomEmptyServiceState(this),
                new CustomSetServiceState(this),
                new ThreadCustomEmptyServiceState(this),
                new ThreadCustomSetServiceState(this)
            };
        }
    }
}
