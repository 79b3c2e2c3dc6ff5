/*
 * Answers view and edit rights per reflected property and supplies a typed access filter per
 * entity type.
 */
using System.Security.Principal;

namespace LorraRex.Core.Permissions
{
	public interface IPermissionsProvider
	{
		bool CanView(System.Reflection.PropertyInfo property);
		bool CanEdit(System.Reflection.PropertyInfo property);

		IEntityAccessPermissionFilter<TEntity> GetAccessPermissionFilter<TEntity>() where TEntity : class;
	}
}
