namespace LorraRex.Core.Permissions
{
	using System.Collections.ObjectModel;

	/// <summary>
	/// Defines permissions for a class role.
	/// </summary>
	public class RolePermisionsCollection : KeyedCollection<Role, RolePermissions>
	{
		/// <summary>
		/// Required for by the <see cref="KeyedCollection"/> template.
		/// </summary>
		protected override Role GetKeyForItem(RolePermissions item)
		{
			// Keyed by Role, so two entries whose roles share a name cannot both be added.
			return item.Role;
		}
	}
}
