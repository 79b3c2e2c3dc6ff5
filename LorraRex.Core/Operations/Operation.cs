/*
 * Models a unit of work whose repository access, commit and disposal are delegated to a nesting
 * behavior. An Operation created while the tracking storage holds none becomes a root: it imports
 * its own aspects through AppFactory, becomes Current, commits aspects by descending Priority and
 * cleans up on dispose. Operations created while one is current become children that register with
 * that root and forward events, commits and aspect lookups to it. The static WrapForContext and
 * ExecuteInContext helpers capture an OperationContext and later run code inside a fresh root
 * built from it, and OperationDataStore keeps per-operation dictionaries.
 */
using LorraRex.Core.Factory;
using LorraRex.Core.Support;
using LorraRex.Core.Support.Extensions;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Principal;
using LorraRex.Core.Operations.Behaviors;
using LorraRex.Core.Repository;
using LorraRex.Core.Operations.Aspects;
using LorraRex.Core.EntityChangeTracking;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using LorraRex.Core.Logging;

namespace LorraRex.Core.Operations
{

    /// <summary>
    /// Commit and Dispose only delegate; whether they touch aspects depends on whether this
    /// instance got a root or a child behavior at construction.
    /// </summary>
    public class Operation : IDisposable
    {
        /// <summary>
        /// Either a RootOperationNestingBehavior that owns aspects and children, or a
        /// ChildOperationNestingBehavior that forwards to one; every instance member below except
        /// User goes through it.
        /// </summary>
        IOperationNestingBehavior nestingBehavior;
        /// <summary>
        /// Resolved by currentOperationStorage from the exported IOperationTrackingService, which
        /// must also implement ICurrentOperationStorage or the cast throws.
        /// </summary>
        static ICurrentOperationStorage _currentOperationStorage = null;

       
        /// <summary>
        /// Set by CreateOperationFor or by the Context setter; the Context getter reads
        /// User.Identity.Name from it.
        /// </summary>
        public IPrincipal User { get; private set; }

        /// <summary>
        /// Resolves the repository aspect on every call; on a child this is the root's aspect, so a
        /// root and its children share repositories.
        /// </summary>
        public IRepository<TEntity> Repository<TEntity>() where TEntity : class
        {
            return GetAspect<IRepositoryAspect>()
                .GetRepository<TEntity>();
        }

        public IRepository Repository(Type entityType)
        {
            return GetAspect<IRepositoryAspect>()
                .GetRepository(entityType);
        }

        public IEntityChangeDetector<TEntity> ChangeDetector<TEntity>()
            where TEntity : class
        {
            return GetAspect<IRepositoryAspect>()
                .GetChangeDetector<TEntity>();
        }

        public IEntityChangeTriggerBuilder<TEntity> ChangeTriggerBuilder<TEntity>()
            where TEntity : class
        {
            return GetAspect<IRepositoryAspect>()
                .GetChangeTriggerBuilder<TEntity>();
        }

        /// <summary>
        /// Reads and writes the repository aspect's CommandTimeout, so the value is shared by the
        /// root and all of its children.
        /// </summary>
        public int? DBCommandTimeout
        {
            get
            {
                return GetAspect<IRepositoryAspect>().CommandTimeout;
            }
            set
            {
                GetAspect<IRepositoryAspect>().CommandTimeout = value;
            }
        }

        /// <summary>
        /// Subscriptions are stored on the nesting behavior; a child forwards them to its root, so
        /// handlers attached to a child fire when the root commits or is disposed.
        /// </summary>
        public event EventHandler CommitStarted
        {
            add { nestingBehavior.CommitStarted += value; }
            remove { nestingBehavior.CommitStarted -= value; }
        }

        public event EventHandler CommitSucceeded
        {
            add { nestingBehavior.CommitSucceeded += value; }
            remove { nestingBehavior.CommitSucceeded -= value; }
        }

        public event EventHandler CommitFailed
        {
            add { nestingBehavior.CommitFailed += value; }
            remove { nestingBehavior.CommitFailed -= value; }
        }

        public event EventHandler Disposed
        {
            add { nestingBehavior.Disposed += value; }
            remove { nestingBehavior.Disposed -= value; }
        }

        /// <summary>
        /// On a child this only marks it committed with the root; aspects are committed only when
        /// the root itself commits.
        /// </summary>
        public virtual void Commit()
        {
            nestingBehavior.OnCommit(this);
        }

        /// <summary>
        /// Disposing a child that has not committed makes the root skip its own later commit.
        /// </summary>
        public virtual void Dispose()
        {
            nestingBehavior.OnDispose(this);
        }

        /// <summary>
        /// The nesting role is fixed here from whatever operation is current at construction time;
        /// CreateOperationFor assigns User only after this runs.
        /// </summary>
        public Operation()
        {
            InitializeNestingBehavior();
        }

        /// <summary>
        /// Used by FromContext: chooses root or child like the public constructor, then applies the
        /// context's user name and token; for a child the token is written onto the root.
        /// </summary>
        private Operation(OperationContext context)
            : this()
        {
            Context = context;
        }

        /// <summary>
        /// Used only by ExecuteInContext to give the wrapped code a fresh root even when another
        /// operation is current. nestingBehavior is assigned before Context because the Context
        /// setter writes ContextToken through it, and Current is set here because
        /// InitializeNestingBehavior is not called.
        /// </summary>
        private Operation(OperationContext context, IOperationNestingBehavior nestingBehavior)
        {
            this.nestingBehavior = nestingBehavior;
            Current = this;
            Context = context;
        }

        /// <summary>
        /// Returns default when no imported aspect implements TAspect.
        /// </summary>
        internal TAspect GetAspect<TAspect>()
            where TAspect : IOperationAspect
        {
            return nestingBehavior.GetAspect<TAspect>();
        }

        /// <summary>
        /// Subclass hook that starts a transaction on the repository aspect shared by the root and
        /// its children.
        /// </summary>
        protected void BeginTransaction()
        {
            GetAspect<IRepositoryAspect>().BeginTransaction();
        }

        /// <summary>
        /// A null storage value means no operation is active, so this one becomes the root and
        /// Current; otherwise it attaches as a child of Current's root and Current stays unchanged.
        /// The cast relies on Current holding an operation with a root behavior; child operations
        /// never assign Current in this class.
        /// </summary>
        private void InitializeNestingBehavior()
        {
            if (currentOperationStorage.Value == null)
            {
                nestingBehavior = new RootOperationNestingBehavior();
                Current = this;
            }
            else
            {
                nestingBehavior = new ChildOperationNestingBehavior(this, (RootOperationNestingBehavior)Current.nestingBehavior);
            }
        }

        /// <summary>
        /// Resolved on first use and cached in the static field for later calls.
        /// </summary>
        private static ICurrentOperationStorage currentOperationStorage
        {
            get
            {
                _currentOperationStorage = _currentOperationStorage ?? (ICurrentOperationStorage)AppFactory.Instance.GetExportedValue<IOperationTrackingService>();
                return _currentOperationStorage;
            }
        }

        /// <summary>
        /// Throws when no operation is current; code that only needs to test for one reads
        /// currentOperationStorage.Value instead, as GetWrappingContext and WrapForCurrentOperation
        /// do.
        /// </summary>
        public static Operation Current
        {
            get
            {
                return GetCurrentFromTrackingService();
            }
            // Internal setter; assigning null clears the current operation in the tracking
            // storage.
            internal set
            {
                currentOperationStorage.Value = value;
            }
        }

        /// <summary>
        /// User name used by GetWrappingContext when a token provider is given but the storage
        /// holds no operation with a User.
        /// </summary>
        public static string DefaultUserName { get; set; }

        /// <summary>
        /// Stored on the nesting behavior, so a child reads and writes its root's token.
        /// </summary>
        public string ContextToken
        {
            get
            {
                return nestingBehavior.ContextToken;
            }
            private set
            {
                nestingBehavior.ContextToken = value;
            }
        }

        /// <summary>
        /// The getter builds a new snapshot on each call and needs User to be set; the setter
        /// builds a GenericPrincipal with no roles from UserName and copies the token.
        /// </summary>
        public OperationContext Context
        {
            get
            {
                return new OperationContext
                {
                    UserName = User.Identity.Name,
                    ContextToken = ContextToken
                };
            }
            private set
            {
                User = new GenericPrincipal(new GenericIdentity(value.UserName), null);
                ContextToken = value.ContextToken;
            }
        }

        /// <summary>
        /// The context is captured when WrapForContext is called, not when the delegate runs: with
        /// a provider it takes the provider's token now, without one it copies Current.Context,
        /// which throws if no operation is current. Each invocation of the returned delegate runs
        /// the action inside a new root Operation.
        /// </summary>
        public static Action WrapForContext(Action action, IOperationContextTokenProvider contextTokenProvider = null)
        {
            var context = GetWrappingContext(contextTokenProvider);
            return () => ExecuteInContext(GetExecuteFunc(action), context);
        }

        /// <summary>
        /// Same capture-then-run pattern; the argument supplied at invocation is bound into a
        /// parameterless function by GetExecuteFunc before the new root is created.
        /// </summary>
        public static Action<T> WrapForContext<T>(Action<T> action, IOperationContextTokenProvider contextTokenProvider = null)
        {
            var context = GetWrappingContext(contextTokenProvider);
            return argument => ExecuteInContext(GetExecuteFunc(action, argument), context);
        }

        public static Action<T1, T2> WrapForContext<T1, T2>(Action<T1, T2> action, IOperationContextTokenProvider contextTokenProvider = null)
        {
            var context = GetWrappingContext(contextTokenProvider);
            return (a1, a2) => ExecuteInContext(GetExecuteFunc(action, a1, a2), context);
        }

        public static Func<TResult> WrapForContext<TResult>(Func<TResult> function, IOperationContextTokenProvider contextTokenProvider = null)
        {
            var context = GetWrappingContext(contextTokenProvider);
            return () => ExecuteInContext(GetExecuteFunc(function), context);
        }

        public static Func<T, TResult> WrapForContext<T, TResult>(Func<T, TResult> function, IOperationContextTokenProvider contextTokenProvider = null)
        {
            var context = GetWrappingContext(contextTokenProvider);
            return argument => ExecuteInContext(GetExecuteFunc(function, argument), context);
        }

        /// <summary>
        /// Unlike WrapForContext, this reuses the captured Operation itself rather than building a
        /// new one, so aspects and repositories are shared with it; Current is read now and throws
        /// if none exists.
        /// </summary>
        public static Action WrapForCurrentOperation(Action action)
        {
            Operation wrappedCurrentOperation = Current;
            return () =>
            {
                // Read from storage directly rather than through Current so that no current
                // operation gives null instead of an exception; the finally block restores that
                // value even when the action throws.
                Operation originalCurrent = currentOperationStorage.Value;
                try
                {
                    Current = wrappedCurrentOperation;
                    action();
                }
                finally
                {
                    Current = originalCurrent;
                }
            };
        }

        /// <summary>
        /// These adapters turn each delegate shape into a parameterless function, actions returning
        /// null, so a single private ExecuteInContext serves actions and functions alike.
        /// </summary>
        private static Func<object> GetExecuteFunc(Action action)
        {
            return () =>
            {
                action();
                return null;
            };
        }

        private static Func<object> GetExecuteFunc<T>(Action<T> action, T argument)
        {
            return () =>
            {
                action(argument);
                return null;
            };
        }

        private static Func<object> GetExecuteFunc<T1, T2>(Action<T1, T2> action, T1 a1, T2 a2)
        {
            return () =>
            {
                action(a1, a2);
                return null;
            };
        }

        private static Func<TResult> GetExecuteFunc<TResult>(Func<TResult> function)
        {
            return function;
        }

        private static Func<TResult> GetExecuteFunc<T, TResult>(Func<T, TResult> function, T argument)
        {
            return () => function(argument);
        }

        /// <summary>
        /// Unlike WrapForContext, a provider is mandatory here, and the function runs immediately
        /// inside a new root whose context carries the provider's token.
        /// </summary>
        public static TResult ExecuteInContext<TResult>(IOperationContextTokenProvider contextTokenProvider, Func<TResult> function)
        {
            if (contextTokenProvider == null)
                throw new ArgumentNullException();
            var context = GetWrappingContext(contextTokenProvider);
            return ExecuteInContext(function, context);
        }

        public static void ExecuteActionInContext(IOperationContextTokenProvider contextTokenProvider, Action function)
        {
            if (contextTokenProvider == null)
                throw new ArgumentNullException();
            var context = GetWrappingContext(contextTokenProvider);
            // Wraps the action in a function returning 0 to reuse the generic ExecuteInContext.
            ExecuteInContext(() =>
                {
                    function();
                    return 0;
                }
                , context);

        }

        /// <summary>
        /// The operation is disposed but never committed here, so the wrapped code must call Commit
        /// on Operation.Current itself for its aspects' Commit to run; disposing the root also
        /// disposes any children it left open and removes its OperationDataStore entry.
        /// </summary>
        private static TResult ExecuteInContext<TResult>(Func<TResult> function, OperationContext context)
        {
            if (context == null) throw new ArgumentNullException();

            using (new Operation(context, new RootOperationNestingBehavior()))
            {
                return function();
            }
        }

        /// <summary>
        /// With a provider, the user name comes from the operation in storage when it has a User,
        /// else DefaultUserName; without a provider, the whole current context is copied.
        /// </summary>
        private static OperationContext GetWrappingContext(IOperationContextTokenProvider contextTokenProvider)
        {
            if (contextTokenProvider != null)
            {
                var context = new OperationContext
                {
                    ContextToken = contextTokenProvider.Token
                };
                var currentOperation = currentOperationStorage.Value;
                if (currentOperation != null && currentOperation.User != null)
                {
                    context.UserName = currentOperation.User.Identity.Name;
                }
                else
                {
                    context.UserName = DefaultUserName;
                }
                return context;
            }
            else
                return Current.Context;
        }

        /// <summary>
        /// The object initializer assigns User after the constructor has already chosen the root or
        /// child behavior.
        /// </summary>
        public static Operation CreateOperationFor(IPrincipal user)
        {
            return new Operation
            {
                User = user
            };
        }

        // creates an Operation wrapper for an existing context
        internal static Operation FromContext(OperationContext context)
        {
            // Called by the tracking service's CreateCurrentOperation; a null context throws
            // before any operation is built or made current.
            if (context == null) throw new ArgumentNullException();
            return new Operation(context);
        }

        /// <summary>
        /// A null storage value, whether none was created or the last root was disposed, raises a
        /// plain Exception.
        /// </summary>
        private static Operation GetCurrentFromTrackingService()
        {
            Operation operation = currentOperationStorage.Value;
            if (operation == null)
            {
                throw new Exception("No operation created for this context");
            }
            return operation;
        }

        /// <summary>
        /// Holds nothing but its root and its Operation; token, events and aspects all resolve on
        /// the root.
        /// </summary>
        private class ChildOperationNestingBehavior : IOperationNestingBehavior
        {
            RootOperationNestingBehavior rootNestingBehavior;
            Operation operation;

            public string ContextToken
            {
                get
                {
                    return rootNestingBehavior.ContextToken;
                }
                set
                {
                    rootNestingBehavior.ContextToken = value;
                }
            }

            public event EventHandler CommitStarted
            {
                add { rootNestingBehavior.CommitStarted += value; }
                remove { rootNestingBehavior.CommitStarted -= value; }
            }

            public event EventHandler CommitSucceeded
            {
                add { rootNestingBehavior.CommitSucceeded += value; }
                remove { rootNestingBehavior.CommitSucceeded -= value; }
            }

            public event EventHandler CommitFailed
            {
                add { rootNestingBehavior.CommitFailed += value; }
                remove { rootNestingBehavior.CommitFailed -= value; }
            }

            public event EventHandler Disposed
            {
                add { rootNestingBehavior.Disposed += value; }
                remove { rootNestingBehavior.Disposed -= value; }
            }

            /// <summary>
            /// Ignores the argument and reports the Operation given at construction, which is the
            /// same instance when called through Operation.Commit.
            /// </summary>
            public void OnCommit(Operation currentOperation)
            {
                rootNestingBehavior.OnChildCommit(operation);
            }

            public void OnDispose(Operation currentOperation)
            {
                rootNestingBehavior.OnChildDispose(operation);
            }

            public TAspect GetAspect<TAspect>()
              where TAspect : IOperationAspect
            {
                return rootNestingBehavior.GetAspect<TAspect>();
            }

            /// <summary>
            /// Registers the child at once, so a child that is never committed or disposed is still
            /// disposed by the root's OnDispose.
            /// </summary>
            internal ChildOperationNestingBehavior(Operation operation, RootOperationNestingBehavior rootNestingBehavior)
            {
                this.rootNestingBehavior = rootNestingBehavior;
                this.operation = operation;
                rootNestingBehavior.AddChild(this.operation);
            }
        }

        /// <summary>
        /// Owns the aspect instances for a root and all of its children, and tracks which children
        /// are open or committed.
        /// </summary>
        private class RootOperationNestingBehavior : IOperationNestingBehavior
        {
            /// <summary>
            /// Lazy so a root without children allocates no lists; DisposeDanglingOperations checks
            /// IsValueCreated to skip them.
            /// </summary>
            Lazy<ICollection<Operation>> childOperations = new Lazy<ICollection<Operation>>(() => new List<Operation>());
            Lazy<ICollection<Operation>> committedChildOperations = new Lazy<ICollection<Operation>>(() => new List<Operation>());

            /// <summary>
            /// MEF fills the aspects field here; the NonShared policy gives every root its own
            /// aspect instances.
            /// </summary>
            public RootOperationNestingBehavior()
            {
                AppFactory.Instance.SatisfyImportsOnce(this);
            }

            internal void AddChild(Operation operation)
            {
                childOperations.Value.Add(operation);
            }

            internal void OnChildCommit(Operation operation)
            {
                childOperations.Value.Remove(operation);
                committedChildOperations.Value.Add(operation);
            }

            /// <summary>
            /// A child disposed without having committed sets hasFailedChildOperations, and the OR
            /// keeps it set for the rest of the root's life. Example: child A commits then
            /// disposes, leaving the flag false; child B disposes without committing, setting it
            /// true, so the root's later Commit does nothing.
            /// </summary>
            internal void OnChildDispose(Operation operation)
            {
                hasFailedChildOperations = (hasFailedChildOperations || !committedChildOperations.Value.Contains(operation));
                childOperations.Value.Remove(operation);
                committedChildOperations.Value.Remove(operation);
            }

            /// <summary>
            /// Imported once at construction; each Lazy creates its aspect only when its Value is
            /// first read, and its metadata carries the Priority from AspectMetadataAttribute.
            /// </summary>
            [ImportMany(RequiredCreationPolicy = CreationPolicy.NonShared, AllowRecomposition = false)]
            private IEnumerable<Lazy<IOperationAspect, IOperationAspectMetadata>> aspects;

            private bool hasFailedChildOperations = false;

            public string ContextToken
            {
                get;
                set;
            }

            public event EventHandler CommitStarted;

            public event EventHandler CommitSucceeded;

            public event EventHandler CommitFailed;

            public event EventHandler Disposed;

            /// <summary>
            /// If any child was disposed uncommitted the whole body is skipped and no event is
            /// raised. Otherwise aspects commit in descending Priority, e.g. 10 before 5, which
            /// creates every imported aspect; an exception from CommitStarted, an aspect or
            /// CommitSucceeded raises CommitFailed and is rethrown, leaving later aspects
            /// uncommitted.
            /// </summary>
            public void OnCommit(Operation currentOperation)
            {
                try
                {
                    if (!hasFailedChildOperations)
                    {
                        if (CommitStarted != null)
                        {
                            CommitStarted(currentOperation, EventArgs.Empty);
                        }

                        foreach (var aspect in this.prioritizedAspects)
                        {
                            aspect.Value.Commit();
                        }

                        if (CommitSucceeded != null)
                        {
                            CommitSucceeded(currentOperation, EventArgs.Empty);
                        }
                    }
                }
                catch (Exception)
                {
                    if (CommitFailed != null)
                    {
                        CommitFailed(currentOperation, EventArgs.Empty);
                    }
                    throw;
                }
            }

            /// <summary>
            /// Children are disposed first, then only aspects actually created are released back to
            /// AppFactory; exceptions from Disposed handlers are swallowed so the data store entry
            /// is still removed and Current still cleared.
            /// </summary>
            public void OnDispose(Operation currentOperation)
            {
                // Each child's Dispose calls back into OnChildDispose and edits these collections,
                // which is why DisposeDanglingOperations walks a copy.
                DisposeDanglingOperations(committedChildOperations);
                DisposeDanglingOperations(childOperations);

                var appFactory = AppFactory.Instance;
                foreach (var aspect in prioritizedAspects.Where(a => a.IsValueCreated))
                {
                    appFactory.ReleaseExport<IOperationAspect>(aspect);
                }

                if (Disposed != null)
                {
                    try
                    {
                        Disposed(currentOperation, EventArgs.Empty);
                    }
                    catch (Exception)
                    {

                    }

                }
                ((IDictionary<Operation, Dictionary<OperationDataStoreKey, IDictionary>>)OperationDataStore.DataStores).Remove(currentOperation);

                // Done last so Disposed handlers still see this operation as current; the data
                // store removal just before goes through the IDictionary interface because
                // ConcurrentDictionary exposes Remove only there.
                Current = null;
            }

            /// <summary>
            /// Returns the first imported aspect, in import order, whose instance implements
            /// TAspect; reading a.Value creates every aspect inspected up to the match.
            /// </summary>
            public TAspect GetAspect<TAspect>()
                where TAspect : IOperationAspect
            {
                var lazyAspect = aspects.FirstOrDefault(a => a.Value is TAspect);
                if (lazyAspect != null)
                    return (TAspect)lazyAspect.Value;
                return default(TAspect);
            }

            /// <summary>
            /// Iterates over a ToList copy because each Dispose removes the operation from the
            /// collection being walked.
            /// </summary>
            private void DisposeDanglingOperations(Lazy<ICollection<Operation>> operations)
            {
                if (operations.IsValueCreated)
                {
                    var danglingChildOperations = operations.Value.ToList();
                    foreach (var operation in danglingChildOperations)
                    {
                        operation.Dispose();
                    }
                }
            }

            /// <summary>
            /// Recomputed on each enumeration; OrderByDescending is stable, so aspects with equal
            /// Priority keep their import order.
            /// </summary>
            IEnumerable<Lazy<IOperationAspect, IOperationAspectMetadata>> prioritizedAspects
            {
                get
                {
                    return aspects.OrderByDescending(a => a.Metadata.Priority);
                }
            }
        }

    }

    /// <summary>
    /// Data carrier captured by the wrapping helpers; neither value is validated.
    /// </summary>
    public class OperationContext
    {

        public string UserName { get; set; }
        public string ContextToken { get; set; }
    }

    /// <summary>
    /// Per-operation storage: one dictionary per current Operation, split by the TKey/TValue type
    /// pair.
    /// </summary>
    public class OperationDataStore
    {
        /// <summary>
        /// Keyed by Operation reference; RootOperationNestingBehavior.OnDispose removes the entry
        /// of the root being disposed.
        /// </summary>
        internal static ConcurrentDictionary<Operation, Dictionary<OperationDataStoreKey, IDictionary>> DataStores =
            new ConcurrentDictionary<Operation, Dictionary<OperationDataStoreKey, IDictionary>>();

        /// <summary>
        /// Example: GetOrAdd&lt;string, int&gt; and GetOrAdd&lt;string, long&gt; with the same key
        /// land in different dictionaries because their type pairs differ.
        /// </summary>
        public static TValue GetOrAdd<TKey, TValue>(TKey key, Func<TKey, TValue> factory)
        {
            var store = GetStore<TKey, TValue>();
            return store.GetOrAdd(key, factory);
        }

        /// <summary>
        /// Uses Operation.Current, so it throws when no operation is current; the cast holds
        /// because the inner store was created with exactly this type pair.
        /// </summary>
        public static IDictionary<TKey, TValue> GetStore<TKey, TValue>()
        {
            return (IDictionary<TKey, TValue>)DataStores
                .GetOrAdd(Operation.Current, current => new Dictionary<OperationDataStoreKey, IDictionary>(OperationDataStoreKeyEqualityComparer.Default))
                .GetOrAdd(new OperationDataStoreKey
                {
                    KeyType = typeof(TKey),
                    ValueType = typeof(TValue)
                }, dataStoreKey => new Dictionary<TKey, TValue>());
        }
    }

    /// <summary>
    /// Identifies a store by its key and value types; compared through
    /// OperationDataStoreKeyEqualityComparer rather than by reference.
    /// </summary>
    class OperationDataStoreKey
    {
        public Type KeyType { get; set; }
        public Type ValueType { get; set; }
    }

    class OperationDataStoreKeyEqualityComparer : IEqualityComparer<OperationDataStoreKey>
    {
        public static IEqualityComparer<OperationDataStoreKey> Default = new OperationDataStoreKeyEqualityComparer();

        /// <summary>
        /// Two null keys are equal; non-null keys are equal when both types match exactly.
        /// </summary>
        public bool Equals(OperationDataStoreKey x, OperationDataStoreKey y)
        {
            if (x == null == (y == null) && x == null)
            {
                return true;
            }
            return x.KeyType == y.KeyType && x.ValueType == y.ValueType;
        }

        /// <summary>
        /// Hashes the same two types that Equals compares, so equal keys hash alike.
        /// </summary>
        public int GetHashCode(OperationDataStoreKey obj)
        {
            return HashAccumulator.AccumulateHash(obj.KeyType.GetHashCode(), obj.ValueType);
        }
    }
}
