using System;

namespace LorraRex.Core.Permissions
{
	/// <summary>
	/// Singleton.
	/// </summary>
	public class EntityAccessPermissionFilterAllAccess : IEntityAccessPermissionFilter
	{
		/// <summary>
		/// Lazy needs a parameterless constructor, which this class has implicitly; creation is
		/// thread-safe by Lazy's default mode.
		/// </summary>
		private static Lazy<EntityAccessPermissionFilterAllAccess> instance = new Lazy<EntityAccessPermissionFilterAllAccess>();
		public static IEntityAccessPermissionFilter Instance
		{
			get { return instance.Value; }
		}
		
		/// <summary>
		/// Returns <c>true</c>.
		/// </summary>
		public bool AllAccess
		{
			get { return true; }
		}

		/// <summary>
		/// Invalid operation, throws an exception.
		/// </summary>
		/// <exception cref="InvalidOperationException">All time.</exception>
		public IEntityAccessPermissionFilter AlsoFilter(IEntityAccessPermissionFilter other)
		{
			// All-access filters are removed before any combining, so this is never meant to be
			// reached.
			throw new InvalidOperationException();
		}
	}
}
