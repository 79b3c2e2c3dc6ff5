/*
 * Returns an ICustomTypeDescriptor for a type, the System.ComponentModel hook for customized
 * properties.
 */
using System;
using System.ComponentModel;

namespace LorraRex.Core.TypeDescription
{
	public interface ITypeDescriptorFactory
	{
		ICustomTypeDescriptor GetTypeDescriptor(Type type);
	}
}
