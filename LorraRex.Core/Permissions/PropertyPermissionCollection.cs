namespace LorraRex.Core.Permissions
{
	using System.Linq;
	using System.Reflection;
	using System.Collections.ObjectModel;

	/// <summary>
	/// Represents the permission mapping of a class.
	/// </summary>
	public class PropertyPermissionCollection : KeyedCollection<PropertyInfo, PropertyPermission>
	{
		/// <summary>
		/// Lookup the <see cref="PropertyInfo"/> of the bound <paramref name="item"/>.
		/// </summary>
		protected override PropertyInfo GetKeyForItem(PropertyPermission item)
		{
			// The key is the PropertyInfo instance, so lookups must use the same declaring-type
			// PropertyInfo that the provider normalises to.
			return item.Property;
		}
	}
}
