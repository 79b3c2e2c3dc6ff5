namespace LorraRex.Core.Permissions
{
	using System;

	/// <summary>
	/// Classifies a group of members of a container.
	/// </summary>
	/// <remarks>
	/// Can by extended with additional properties as required by project to identify a group.
	/// </remarks>
	public class Role : IEquatable<Role>
	{
		/// <summary>
		/// Read-only accessor to unique role name.
		/// </summary>
		public String RoleName { get; private set; }

		/// <summary>
		/// Create immutable Role identifier
		/// </summary>
		public Role(String name)
		{
			// The name is not checked for null; a null name makes GetHashCode throw and == throw
			// when the role is on the left.
			RoleName = name;
		}

		#region IEquatable<Role> Members

		/// <summary>
		/// Direct invocation of <see cref="Equals(Object)"/>.
		/// </summary>
		public bool Equals(Role other)
		{
			return this.Equals((Object)other);
		}

		/// <summary>
		/// Overriden version of <see cref="Equals(Object)"/>.
		/// </summary>
		public override int GetHashCode()
		{
			return RoleName.GetHashCode();
		}
		#endregion

		#region Object Overrides

		/// <summary>
		/// Compares against another <see cref="Role"/> instance.
		/// </summary>
		public override bool Equals(object obj)
		{
			// Roles are equal by name alone, compared case-sensitively and culture-invariantly.
			return this == obj as Role;
		}
		#endregion

		#region Object Overloads
		public static Boolean operator ==(Role x, Role y)
		{
			if ((object)x == null)
				return (object)y == null;
			// The object casts keep this operator from calling itself recursively.
			return (object)y != null && x.RoleName.Equals(y.RoleName, StringComparison.InvariantCulture);
		}

		public static Boolean operator !=(Role x, Role y)
		{
			return !(x == y);
		}
		#endregion
	}
}
