namespace LorraRex.Core.Permissions
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Defines all the permissions for a collection, or subset of collection, of members of a container class.
	/// </summary>
	public class RolePermissions
	{
		/// <summary>
		/// Instance constructor, ensuring initialization of permissions mapping collection.
		/// </summary>
		public RolePermissions(Role role)
		{
			// Both collections start empty so builders can enumerate them without null checks.
			Role = role; Permissions = new PropertyPermissionCollection(); EntityAccessPermissionFilters = new Dictionary<Type, IEntityAccessPermissionFilter>();
		}

		/// <summary>
		/// Read only unique identifier of the <see cref="Role"/> class.
		/// </summary>
		public Role Role { get; private set; }

		/// <summary>
		/// Member relationship to class permissions map for the allocatable class, immutable.
		/// </summary>
		public PropertyPermissionCollection Permissions { get; private set; }

		/// <summary>
		/// Member access permissions by entity type.
		/// </summary>
		public IDictionary<Type, IEntityAccessPermissionFilter> EntityAccessPermissionFilters { get; private set; }
	}
}
