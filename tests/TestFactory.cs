/*
 * Builds the MEF setup the tests run under: the factory sets the default operation user name, then
 * adds a type catalog holding a logger that stores entries in memory, a tracking service that does
 * nothing, and a permissions provider. The provider's grants all point at Customer properties, and
 * role membership is decided by the principal.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Reflection;
using System.Security.Principal;
using LorraRex.Core.Factory;
using LorraRex.Core.Logging;
using LorraRex.Core.Operations;
using LorraRex.Core.Permissions;

namespace IQRetail.Tests
{
    /// <summary>
    /// The tests' "Factory" setting: the first commit's own loggers and tracking service, with
    /// the parts below behind them.
    /// </summary>
    public class TestFactory : MefFactory
    {
        public TestFactory()
        {
            // This is a static default, so it holds for every Operation in the test run, not only
            // those this factory makes.
            Operation.DefaultUserName = "service";
            Add(new TypeCatalog(typeof(ScopelessLogger), typeof(RecordingLogger), typeof(TrackingService), typeof(TestPermissions)));
        }
    }

    [Export("ScopelessLogger", typeof(ILogger))]
    public class RecordingLogger : LoggerBase
    {
        /// <summary>
        /// Static, so entries from all instances and earlier tests build up; nothing here clears
        /// it.
        /// </summary>
        public static readonly List<LogEntry> Entries = new List<LogEntry>();

        public override void Log(LogEntry logEntry)
        {
            // The lock is on the list itself because List is not thread-safe and logging may come
            // from several threads.
            lock (Entries)
            {
                Entries.Add(logEntry);
            }
        }
    }

    [Export(typeof(IOperationTrackingService))]
    public class TrackingService : OperationTrackingServiceBase
    {
        /// <summary>
        /// Reports no ambient context, and the two hooks below do nothing on operation start or
        /// dispose.
        /// </summary>
        protected override bool IsInContext { get { return false; } }
        protected override void OnCreateCurrentOperation(OperationContext operationContext) { }
        protected override void OnDisposedCurrentOperation() { }
    }

    /// <summary>
    /// Role "clerk" may view Customer.Name and edit Customer.Balance; "manager" may edit Name.
    /// Users are in the roles their principal names.
    /// </summary>
    [Export(typeof(IPermissionsProvider))]
    public class TestPermissions : PermissionsProviderBase
    {
        public TestPermissions()
        {
            Grant("clerk", typeof(Customer).GetProperty("Name"), PermissionValues.View);
            Grant("clerk", typeof(Customer).GetProperty("Balance"), PermissionValues.View | PermissionValues.Edit);
            Grant("manager", typeof(Customer).GetProperty("Name"), PermissionValues.View | PermissionValues.Edit);
        }

        /// <summary>
        /// Adds the role's entry on its first grant, so the indexer on the last line has an entry
        /// to return.
        /// </summary>
        private void Grant(string roleName, PropertyInfo property, PermissionValues values)
        {
            var role = new Role(roleName);
            if (!rolesPermissions.Contains(role))
            {
                rolesPermissions.Add(new RolePermissions(role));
            }
            rolesPermissions[role].Permissions.Add(new PropertyPermission(property) { Permissions = values });
        }

        protected override bool IsUserInRole(IPrincipal user, Role role)
        {
            // A principal whose roles include "clerk" gets the clerk grants.
            return user.IsInRole(role.RoleName);
        }
    }

    /// <summary>
    /// Notes has no grant, so no role gets any permission on it.
    /// </summary>
    public class Customer
    {
        public string Name { get; set; }
        public decimal Balance { get; set; }
        public string Notes { get; set; }
    }
}
