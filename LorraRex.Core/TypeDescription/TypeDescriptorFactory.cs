/*
 * Exported as one shared ITypeDescriptorFactory that hands out a DefaultTypeDescriptor per type.
 * The descriptors are cached through weak references, so an unused one can be collected and is
 * rebuilt on the next request. All cache access runs under a lock on the factory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;

namespace LorraRex.Core.TypeDescription
{
	[Export(typeof(ITypeDescriptorFactory)), PartCreationPolicy(CreationPolicy.Shared)]
	public class TypeDescriptorFactory : ITypeDescriptorFactory
	{
		public ICustomTypeDescriptor GetTypeDescriptor(Type type)
		{
		    ICustomTypeDescriptor descriptor = null;

            lock(this)
            {
    		    WeakReference reference;

    		    if (cache.TryGetValue(type, out reference))
    		    {
    		        descriptor = reference.Target as ICustomTypeDescriptor;
    		    }

    		    if (descriptor == null)
    		    {
    		        descriptor = CreateTypeDescriptor(type);
    		        // A dead weak reference may still sit under the key, and Add alone would throw
    		        // on the duplicate.
    		        cache.Remove(type);
    		        cache.Add(type, new WeakReference(descriptor));
    		    }

    		    return descriptor;
            }
		}

		private IDictionary<Type, WeakReference> cache = new Dictionary<Type, WeakReference>();

		private ICustomTypeDescriptor CreateTypeDescriptor(Type type)
		{
            return new DefaultTypeDescriptor(type);
		}
	}
}
