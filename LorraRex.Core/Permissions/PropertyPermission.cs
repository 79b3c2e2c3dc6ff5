namespace LorraRex.Core.Permissions
{
	using System.Reflection;

	/// <summary>
	/// Represents the permissions of a member of a class.
	/// </summary>
	public class PropertyPermission
	{
		/// <summary>
		/// The property is the collection key and cannot change after construction.
		/// </summary>
		public PropertyPermission(PropertyInfo property)
		{ Property = property; }

		/// <summary>
		/// Meta-data information about the belogging property on a class.
		/// </summary>
		/// <remarks>
		/// This property must be distinctly set for this type.
		/// </remarks>
		public PropertyInfo Property { get; private set; }

		/// <summary>
		/// Mask of <see cref="PermissionsProviderBase.PermissionValues"/>.
		/// </summary>
		public PermissionsProviderBase.PermissionValues Permissions { get; set; }
	}
}
