/*
 * Builds the property list for an entity type. It starts from the type's descriptor with its
 * MetadataType class attributes merged in, and adds localized DisplayAttribute and
 * DisplayFormatAttribute values where a property lacks them. A property may first be redirected,
 * through a delegation in TypeDescriptorDelegations, to another type's property fetched from the
 * shared ITypeDescriptorFactory, and attributes then come from there. Resource lookups go to
 * TypeDescriptorResources.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using LorraRex.Core.Factory;
using LorraRex.Core.Support.Extensions;

namespace LorraRex.Core.TypeDescription
{
	public class DefaultTypeDescriptor : CustomTypeDescriptor
	{
	    /// <summary>
	    /// Static, so it is resolved once when the class is first used; it supplies the descriptors
	    /// of delegation target types.
	    /// </summary>
	    private static ITypeDescriptorFactory typeDescriptorFactory = AppFactory.Instance.GetExportedValue<ITypeDescriptorFactory>();

		private PropertyDescriptorCollection propertyDescriptors;

        public override PropertyDescriptorCollection GetProperties()
        {
            // Built on the first call and kept. Delegations or resources registered later are not
            // reflected in this instance.
            if (propertyDescriptors == null)
            {
                propertyDescriptors = new PropertyDescriptorCollection(GetUpdatedPropertyDescriptors().ToArray());
            }
            return propertyDescriptors;
        }

		internal DefaultTypeDescriptor(Type entityType)
			: base(new AssociatedMetadataTypeTypeDescriptionProvider(entityType).GetTypeDescriptor(entityType))
		{}

        IEnumerable<PropertyDescriptor> GetUpdatedPropertyDescriptors()
        {
            foreach (PropertyDescriptor propertyDescriptor in base.GetProperties().Cast<PropertyDescriptor>().ToList())
            {
                PropertyDescriptor sourcePropertyDescriptor;
                // With no delegation, a property is its own source.
                if(!TryDelegation(propertyDescriptor, out sourcePropertyDescriptor))
                {
                    sourcePropertyDescriptor = propertyDescriptor;
                }

                DisplayAttribute currentDisplayAttribute, newDisplayAttribute;
                GetDisplayAttributes(propertyDescriptor, sourcePropertyDescriptor, out currentDisplayAttribute, out newDisplayAttribute);

                DisplayFormatAttribute currentDisplayFormatAttribute, newDisplayFormatAttribute;
                GetDisplayFormatAttributes(propertyDescriptor, sourcePropertyDescriptor, out currentDisplayFormatAttribute, out newDisplayFormatAttribute);

                PropertyDescriptor propertyDescriptorWithAttributes;

                // A new descriptor is made only when a property had no DisplayAttribute or no
                // DisplayFormatAttribute and gains one. Otherwise the original descriptor is
                // yielded unchanged.
                if ((currentDisplayAttribute == null && newDisplayAttribute != null) ||
                    (currentDisplayFormatAttribute == null && newDisplayFormatAttribute != null))
                {
                    // Copies the existing attributes before adding the new ones, because the
                    // wrapper's list replaces the target's attributes rather than merging with
                    // them.
                    List<Attribute> attributes = propertyDescriptor.Attributes.Cast<Attribute>().ToList();

                    if (newDisplayAttribute != null)
                    {
                        attributes.Add(newDisplayAttribute);
                    }

                    if (newDisplayFormatAttribute != null)
                    {
                        attributes.Add(newDisplayFormatAttribute);
                    }

                    propertyDescriptorWithAttributes = new CustomAttributesPropertyDescriptor(propertyDescriptor, attributes);
                }
                else
                {
                    propertyDescriptorWithAttributes = propertyDescriptor;
                }
                yield return propertyDescriptorWithAttributes;
            }
        }

        private bool TryDelegation(PropertyDescriptor propertyDescriptor, out PropertyDescriptor delegatedPropertyDescriptor)
        {
            // The lookup key is the property's component type plus its name.
            var delegatedPropertyDescription = TypeDescriptorDelegations.Instance.GetDelegatedPropertyDescription(new PropertyDescription(propertyDescriptor));

            if(delegatedPropertyDescription != null)
            {
                var delegatedTypeDescriptor = typeDescriptorFactory.GetTypeDescriptor(delegatedPropertyDescription.MemberType);
                // A delegation counts as taken even when the target type has no property of that
                // name. In that case the property itself is the source, so the resource lookup
                // still runs.
                delegatedPropertyDescriptor = delegatedTypeDescriptor.GetProperties().Cast<PropertyDescriptor>()
                    .FirstOrDefault(p => p.Name == delegatedPropertyDescription.PropertyName)
                    ?? propertyDescriptor;
                return true;
            }
            delegatedPropertyDescriptor = null;
            return false;
        }

        private static void GetDisplayAttributes(PropertyDescriptor currentPropertyDescriptor, PropertyDescriptor sourcePropertyDescriptor,
            out DisplayAttribute currentDisplayAttribute, out DisplayAttribute newDisplayAttribute)
        {
            // The property's own attribute wins; the source's attribute is used only when the
            // property has none.
            currentDisplayAttribute = currentPropertyDescriptor.Attributes.OfType<DisplayAttribute>().FirstOrDefault();
            var updatableDisplayAttribute =  currentDisplayAttribute ??
                sourcePropertyDescriptor.Attributes.OfType<DisplayAttribute>().FirstOrDefault();

            // A source that is already a CustomAttributesPropertyDescriptor is taken as is.
            // Otherwise resources are looked up under the source's component type and name, which
            // may create an attribute or set ResourceType and Name on the existing one.
            newDisplayAttribute = sourcePropertyDescriptor is CustomAttributesPropertyDescriptor ? updatableDisplayAttribute :
                TypeDescriptorResources.Instance.UpdateEntity(updatableDisplayAttribute, sourcePropertyDescriptor.ComponentType, sourcePropertyDescriptor.Name);
        }

        private void GetDisplayFormatAttributes(PropertyDescriptor currentPropertyDescriptor, PropertyDescriptor sourcePropertyDescriptor,
            out DisplayFormatAttribute currentDisplayFormatAttribute, out DisplayFormatAttribute newDisplayFormatAttribute)
        {
            // Uses the same precedence as GetDisplayAttributes. Here UpdateEntity may return a new
            // LocalizedDisplayFormatAttribute in place of the one passed in.
            currentDisplayFormatAttribute = currentPropertyDescriptor.Attributes.OfType<DisplayFormatAttribute>().FirstOrDefault();
            var updatableDisplayFormatAttribute = currentDisplayFormatAttribute ??
                sourcePropertyDescriptor.Attributes.OfType<DisplayFormatAttribute>().FirstOrDefault();

            newDisplayFormatAttribute = sourcePropertyDescriptor is CustomAttributesPropertyDescriptor ? updatableDisplayFormatAttribute :
                TypeDescriptorResources.Instance.UpdateEntity(updatableDisplayFormatAttribute, sourcePropertyDescriptor.ComponentType, sourcePropertyDescriptor.Name);
        }
	}
}
