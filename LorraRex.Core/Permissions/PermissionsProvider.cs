namespace LorraRex.Core.Permissions
{
	using System;
	using System.Linq;
	using LorraRex.Core;
	using System.ComponentModel.Composition;
	using System.Reflection;
	using System.Linq.Expressions;
	using System.ComponentModel.Composition.Hosting;
	using LorraRex.Core.Support.Extensions;
	using LorraRex.Core.Factory;

	/// <summary>
	/// Provides access to permissions services from client code.
	/// </summary>
	public static class PermissionsProvider
	{
		/// <summary>
		/// Instance of dependent permissions object.
		/// </summary>
		static IPermissionsProvider provider = AppFactory.Instance.GetExportedValue<IPermissionsProvider>();
		/// <summary>
		/// A null name gives a null PropertyInfo, which the provider treats as allowed; an unknown
		/// name also gives null from GetProperty.
		/// </summary>
		static PropertyInfo ToPropertyInfo(Type containerType, String propertyName)
		{
			if (propertyName != null)
			{
				return containerType.GetProperty(propertyName);
			}
			return null;
		}

		#region IPermissionsProvider Members
	
		/// <summary>
		/// Determines if the current user can view the container's member.
		/// </summary>
		/// <param name="containerType">The type expected to hold the <paramref name="propertyName"/>.</param>
		/// <param name="propertyName">The name of the property in the <paramref name="containerType"/> to check.</param>
		/// <returns></returns>
		public static Boolean CanView(Type containerType, String propertyName)
		{
			return provider.CanView(ToPropertyInfo(containerType, propertyName));
		}


		/// <summary>
		/// Determines if the current user can view the <paramref name="member"/> of the <paramref name="container"/>.
		/// </summary>
		public static Boolean CanView<TContainer, TMember>(Expression<Func<TContainer, TMember>> expression)
		{
			// The expression must resolve to a property; how ToPropertyInfo handles other member
			// kinds depends on that extension.
			return provider.CanView(expression.ToPropertyInfo());
		}

		/// <summary>
		/// Determines if the current user can edit the container's member.
		/// </summary>
		/// <param name="containerType">The type expected to hold the <paramref name="propertyName"/>.</param>
		/// <param name="propertyName">The name of the property in the <paramref name="containerType"/> to check.</param>
		/// <returns></returns>
		public static Boolean CanEdit(Type containerType, String propertyName)
		{
			return provider.CanEdit(ToPropertyInfo(containerType, propertyName));
		}

		/// <summary>
		/// Determines if the current user can edit the <paramref name="member"/> of the <paramref name="container"/>.
		/// </summary>
		public static Boolean CanEdit<TContainer, TMember>(Expression<Func<TContainer, TMember>> expression)
		{
			return provider.CanEdit(expression.ToPropertyInfo());
		}

		/// <summary>
		/// Defines which entities can be searched by the current user.
		/// </summary>
		public static IEntityAccessPermissionFilter<TEntity> GetAccessPermissionFilter<TEntity>() where TEntity : class
		{
			// Null means no filter applies for this type and user, so repositories return every
			// entity.
			return provider.GetAccessPermissionFilter<TEntity>();
		}

		#endregion
	}
}
