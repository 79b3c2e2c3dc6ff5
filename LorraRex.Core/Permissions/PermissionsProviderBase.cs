using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using LorraRex.Core.Operations;
using System.Security.Principal;

namespace LorraRex.Core.Permissions
{
	/// <summary>
	/// Defines the permission mapping of view and edit access to top-level classes, for all authenticated users.
	/// </summary>
	public class PermissionsProviderBase : IPermissionsProvider
	{
		#region ctor

		protected RolePermisionsCollection rolesPermissions;

		/// <summary>
		/// Default ctor
		/// </summary>
		public PermissionsProviderBase()
		{
			rolesPermissions = new RolePermisionsCollection();
			// The cache shares this collection by reference, so roles added after construction are
			// seen by permission sets built later, but not by ones already cached.
			userPermissionsCache = new UserPermissions(rolesPermissions, IsUserInRole);
		}

		/// <summary>
		/// Default implementation is to return <c>true</c>. You could also return the value of the <c>Page.User.IsInRole</c> method.
		/// </summary>
		protected virtual Boolean IsUserInRole(System.Security.Principal.IPrincipal user, Role role)
		{
			// With this default every role matches every user, so each user gets the union of all
			// roles.
			return true;
		}

		#endregion

		UserPermissions userPermissionsCache;

		/// <summary>
		/// Permission enumeration mask to turn on and off presentation of information that a user can view.
		/// </summary>
		[Flags]
		public enum PermissionValues
		{
			View = 0x1,
			Edit = 0x2,
			Add = 0x4,
			Remove = 0x8
		}

		private Boolean CanView(PermissionValues value)
		{
			return (value & PermissionValues.View) != 0;
		}
		private Boolean CanEdit(PermissionValues value)
		{
			// Edit, Add and Remove each also require View; Edit alone, value 2, grants nothing.
			return CanView(value) && (value & PermissionValues.Edit) != 0;
		}

		private Boolean CanAdd(PermissionValues value)
		{
			return CanView(value) && (value & PermissionValues.Add) != 0;
		}

		private Boolean CanRemove(PermissionValues value)
		{
			return CanView(value) && (value & PermissionValues.Remove) != 0;
		}

		/// <summary>
		/// Defines if the current user can view a member.
		/// </summary>
		/// <param name="propertyInfo"></param>
		/// <returns></returns>
		public Boolean CanView(PropertyInfo propertyInfo)
		{
			return TestPropertyPermission(GetDeclaringPropertyInfo(propertyInfo), CanView);
		}

		/// <summary>
		/// Determines if the current user can edit (Modify) the member of a container.
		/// </summary>
		public Boolean CanEdit(PropertyInfo propertyInfo)
		{
			return TestPropertyPermission(GetDeclaringPropertyInfo(propertyInfo), CanEdit);
		}

		/// <summary>
		/// Defines what entities can be retrieved by the current user.  If null (the default), no filter is to be applied.
		/// </summary>
		/// <returns></returns>
		public IEntityAccessPermissionFilter<TEntity> GetAccessPermissionFilter<TEntity>() where TEntity : class
		{
			return (IEntityAccessPermissionFilter<TEntity>)GetAccessPermissionFilter(typeof(TEntity));
		}

		/// <summary>
		/// Permissions are keyed by the declaring type's PropertyInfo, so a property reached
		/// through a derived type is looked up again on its declaring type; two PropertyInfo
		/// objects for one property obtained through different types are not equal.
		/// </summary>
		private static PropertyInfo GetDeclaringPropertyInfo(PropertyInfo propertyInfo)
		{
			// convert PropertyInfo to reflected property
			if (propertyInfo != null && propertyInfo.DeclaringType != propertyInfo.ReflectedType)
				propertyInfo = propertyInfo.DeclaringType.GetProperty(propertyInfo.Name);

			return propertyInfo;
		}

		Boolean TestPropertyPermission(PropertyInfo propertyInfo, Func<PermissionValues, Boolean> permissionTest)
		{
			// A null property, for example a name not found, is allowed rather than denied.
			if (propertyInfo == null)
				return true;

			// Lookup permission property definition
			PropertyPermissionCollection permissionCollection = userPermissionsCache.GetUserPermissions<PropertyPermissionCollection>(Operation.Current.User);
			// A property with no entry in any of the user's roles is denied.
			return permissionCollection.Contains(propertyInfo) && permissionTest.Invoke(permissionCollection[propertyInfo].Permissions);
		}
		IEntityAccessPermissionFilter GetAccessPermissionFilter(Type entityType)
		{
			if (entityType == null)
				return null;

			IEntityAccessPermissionFilter entityFilter = null;
			// Filters are looked up by exact type, so a filter registered for a base type does not
			// apply to derived entity types.
			var entitiesAccess = userPermissionsCache.GetUserPermissions<IDictionary<Type, IEntityAccessPermissionFilter>>(Operation.Current.User);
			if (entitiesAccess != null)
				entitiesAccess.TryGetValue(entityType, out entityFilter);
			return entityFilter;
		}

		#region Caching - not for clients, internal only

		/// <summary>
		/// Builds the set of filters that are assigned to the current user, based on their current roles.
		/// </summary>
		class UserPermissions
		{
			/// <summary>
			/// Entries are weak references, so a user's set can be collected when no caller holds
			/// it and is then rebuilt on the next request.
			/// </summary>
			Dictionary<Type, Dictionary<IPrincipal, WeakReference>> permissionCache = new Dictionary<Type, Dictionary<IPrincipal, WeakReference>>();

			RolePermisionsCollection rolesPermissions;
			Func<IPrincipal, Role, Boolean> userRoleChecker;
			Dictionary<Type, Func<IPrincipal, Object>> userPermissionsBuilders = new Dictionary<Type, Func<IPrincipal, object>>();


			public UserPermissions(RolePermisionsCollection rolesPermissions, Func<IPrincipal, Role, Boolean> userRoleChecker)
			{
				// Set the permissions in and builders in place
				this.rolesPermissions = rolesPermissions;
				this.userRoleChecker = userRoleChecker;
				userPermissionsBuilders[typeof(PropertyPermissionCollection)] = BuildUserPropertyPermission;
				userPermissionsBuilders[typeof(IDictionary<Type, IEntityAccessPermissionFilter>)] = BuildUserEntityAccessPermission;
			}

			/// <summary>
			/// Get cached user permissions
			/// </summary>
			/// <typeparam name="TPermissions">Type of permissions to return from cache</typeparam>
			public TPermissions GetUserPermissions<TPermissions>(IPrincipal user) where TPermissions : class
			{
				TPermissions result = null;
				// Locking on the instance serialises all users' lookups and builds, including the
				// first build for each.
				lock (this)
				{
					// Get the cache for the permission type...
					Dictionary<IPrincipal, WeakReference> cachedPermissions;
					if (!permissionCache.TryGetValue(typeof(TPermissions), out cachedPermissions))
					{
						cachedPermissions = new Dictionary<IPrincipal, WeakReference>(new PrincipalNameComparer());
						permissionCache.Add(typeof(TPermissions), cachedPermissions);
					}
					// And then the user permissions from the cache of this type
					WeakReference reference;
					if (cachedPermissions.TryGetValue(user, out reference))
					{
						result = reference.Target as TPermissions;
					}

					// check...
					if (result == null)
					{
						// Lookup property permissions
						result = (TPermissions)userPermissionsBuilders[typeof(TPermissions)](user);

						// Remove first because a collected weak entry for this user may still be
						// present and Add would throw on the duplicate key.
						cachedPermissions.Remove(user);
						cachedPermissions.Add(user, new WeakReference(result));
					}
					return result;
				}
			}

			private PropertyPermissionCollection BuildUserPropertyPermission(IPrincipal user)
			{
				var userPropertyPermissions = new PropertyPermissionCollection();

				// Collect the user's permissions from all of their roles
				foreach (RolePermissions rolePermissions in rolesPermissions)
				{
					if (userRoleChecker(user, rolePermissions.Role))
					{
						foreach (PropertyPermission permission in rolePermissions.Permissions)
						{
							// Masks from several roles are OR-ed: View from one role plus Edit
							// from another gives 3, so Edit becomes usable.
							if (!userPropertyPermissions.Contains(permission.Property))
							{
								// A copy is stored so the OR never changes the role's own
								// PropertyPermission.
								PropertyPermission newPermission = new PropertyPermission(permission.Property) { Permissions = permission.Permissions };
								userPropertyPermissions.Add(newPermission);
							}
							else
							{
								// Add additional permissions
								userPropertyPermissions[permission.Property].Permissions |= permission.Permissions;
							}
						}
					}
				}

				return userPropertyPermissions;
			}


			private IDictionary<Type, IEntityAccessPermissionFilter> BuildUserEntityAccessPermission(IPrincipal user)
			{
				// Build the linq express tree

				// Collect the user's permissions from all of their roles
				var allUserPermissionFilters = new Dictionary<Type, IEntityAccessPermissionFilter>();
				
				// Keep track of the entity types with full access
				var fullAccessFilters = new List<Type>();
				foreach (var rolePermissions in rolesPermissions)
				{
					if (userRoleChecker(user, rolePermissions.Role))
					{
						foreach (var rolePermssionFilters in rolePermissions.EntityAccessPermissionFilters)
						{
							// All access in any role overrides restrictions from every other role
							// for that type, regardless of role order.
							if (rolePermssionFilters.Value.AllAccess)
							{
								// Remove from dictionary...
								fullAccessFilters.Add(rolePermssionFilters.Key);
							}
							else if (!allUserPermissionFilters.ContainsKey(rolePermssionFilters.Key))
							{
								// Add the first such preference
								allUserPermissionFilters.Add(rolePermssionFilters.Key, rolePermssionFilters.Value);
							}
							else
							{
								// Add the existing role's preferences to the currently collected set
								allUserPermissionFilters[rolePermssionFilters.Key] = allUserPermissionFilters[rolePermssionFilters.Key].AlsoFilter(rolePermssionFilters.Value);
							}
						}
					}
				}

				// Remove full-access filters
				foreach (var fullAccessFilter in fullAccessFilters)
				{
					// Removed after the loop so a later restricting role cannot bring the type
					// back.
					allUserPermissionFilters.Remove(fullAccessFilter);
				}

				return allUserPermissionFilters;
			}

			/// <summary>
			/// Comparison of principal names
			/// </summary>
			class PrincipalNameComparer : IEqualityComparer<IPrincipal>
			{
				#region IEqualityComparer<IPrincipal> Members

				/// <summary>
				/// Users are matched by identity name only; two principals with the same name share
				/// one cache entry even if their roles differ. Both null counts as equal.
				/// </summary>
				public bool Equals(IPrincipal x, IPrincipal y)
				{
					x = x ?? y;
					if (x == null)
						return true;
					return y != null && x.Identity.Name.Equals(y.Identity.Name);
				}

				public int GetHashCode(IPrincipal obj)
				{
					// Throws if the principal or its identity name is null; anonymous users need a
					// non-null name.
					return obj.Identity.Name.GetHashCode();
				}

				#endregion
			}
		}
		#endregion
	}
}
