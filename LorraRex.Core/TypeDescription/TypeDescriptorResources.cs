/*
 * Keeps the registered resource classes and resolves localized display text for entity properties
 * and collections. Each class is asked for a key in registration order, and the first class with a
 * non-blank string wins. AddTypeDescriptorResource marks the index stale, the index of
 * TypeDescriptorResource wrappers is rebuilt lazily on the next lookup, and both steps run under a
 * lock on the builder. The UpdateEntity overloads point display attributes at found resources for
 * DefaultTypeDescriptor, while the Get methods return the text itself, or null when no class has
 * the key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.Design;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Resources;
using LorraRex.Core.Support.Extensions;

namespace LorraRex.Core.TypeDescription
{
    public class TypeDescriptorResources
    {
        private static TypeDescriptorResources instance;
        private static readonly object instanceLock = new object();

        const BindingFlags resourcePropertyBindingFlags = BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic;
        IList<TypeDescriptorResource> typeDescriptorResources;
        Builder builder;

        public static TypeDescriptorResources Instance
        {
            // The lock makes two threads that read it first share one instance.
            get { lock (instanceLock) { return instance = instance ?? new TypeDescriptorResources(); } }
        }

        public TypeDescriptorResources()
        {
            builder = new Builder(this);
        }

        /// <summary>
        /// On a hit, sets ResourceType and Name on the given attribute, or on a new one if null was
        /// given, so DisplayAttribute.GetName then yields the localized text. On a miss the
        /// argument comes back unchanged, possibly null. Keys use the short type name, so
        /// same-named types in different namespaces share keys.
        /// </summary>
        internal DisplayAttribute UpdateEntity(DisplayAttribute displayAttribute, Type entityType, string propertyName)
        {
            Type resourceType = null;
            string resourceName = null;

            var resourceIndexer = GetEntityResourceIndexer(entityType.Name, propertyName, DisplayMetadataNames.Name);

            if (FindResource(resourceIndexer, ref resourceType, ref resourceName))
            {
                displayAttribute = displayAttribute ?? new DisplayAttribute();
                displayAttribute.ResourceType = resourceType;
                displayAttribute.Name = resourceName;
            }

            return displayAttribute;
        }

        internal DisplayFormatAttribute UpdateEntity(DisplayFormatAttribute displayFormatAttribute, Type entityType, string propertyName)
        {
            Type resourceType = null;
            string resourceName = null;

            // The NotSpecified key supplies the text shown for a null value.
            var resourceIndexer = GetEntityResourceIndexer(entityType.Name, propertyName, DisplayMetadataNames.NotSpecified);

            if (FindResource(resourceIndexer, ref resourceType, ref resourceName))
            {
               var localizedDisplayFormatAttribute = displayFormatAttribute as LocalizedDisplayFormatAttribute;

               // An existing localized attribute for the same resource class is reused and updated
               // in place. Any other is replaced by a new one that copies the four format settings
               // from the attribute passed in.
               if(localizedDisplayFormatAttribute == null || localizedDisplayFormatAttribute.ResourceType != resourceType)
               {
                   localizedDisplayFormatAttribute = new LocalizedDisplayFormatAttribute(resourceType);
                   if(displayFormatAttribute != null)
                   {
                       localizedDisplayFormatAttribute.ApplyFormatInEditMode = displayFormatAttribute.ApplyFormatInEditMode;
                       localizedDisplayFormatAttribute.ConvertEmptyStringToNull = displayFormatAttribute.ConvertEmptyStringToNull;
                       localizedDisplayFormatAttribute.DataFormatString = displayFormatAttribute.DataFormatString;
                       localizedDisplayFormatAttribute.HtmlEncode = displayFormatAttribute.HtmlEncode;
                   }
               }
               // The setter turns the key into text by reading the resource class's static
               // property of that name.
               localizedDisplayFormatAttribute.NullDisplayText = resourceName;
               displayFormatAttribute = localizedDisplayFormatAttribute;
            }

            return displayFormatAttribute;
        }

        public string GetEntityDisplayName(string typeName, string propertyName)
        {
            Func<TypeDescriptorResource, string> resourceIndexer = GetEntityResourceIndexer(typeName, propertyName, DisplayMetadataNames.Name);

            return GetResourceString(resourceIndexer);
        }

        public string GetPropertyNotSpecified(string typeName, string propertyName)
        {
            Func<TypeDescriptorResource, string> resourceIndexer = GetEntityResourceIndexer(typeName, propertyName, DisplayMetadataNames.NotSpecified);

            return GetResourceString(resourceIndexer);
        }

        public string GetCollectionDisplayName(string typeName)
        {
            Func<TypeDescriptorResource, string> resourceIndexer = GetCollectionResourceIndexer(typeName,DisplayMetadataNames.Name);

            return GetResourceString(resourceIndexer);
        }

        public string GetCollectionItemName(string typeName)
        {
            Func<TypeDescriptorResource, string> resourceIndexer = GetCollectionResourceIndexer(typeName, DisplayMetadataNames.ItemName);

            return GetResourceString(resourceIndexer);
        }

        /// <summary>
        /// Registering a type a second time is ignored. Returning this lets calls be chained.
        /// </summary>
        public TypeDescriptorResources AddTypeDescriptorResource<TResource>()
        {
            lock(builder)
            {
                builder.AddTypeDescriptorResource(typeof(TResource));

                return this;
            }
        }

        private bool FindResource(Func<TypeDescriptorResource, string> resourceIndexer, ref Type resourceType, ref string resourceName)
        {
            lock (builder)
            {
                // Rebuilds the wrappers only if a registration happened since the last build,
                // which is how registrations made after first use take effect.
                builder.Build();

                // Returns on the first class that has the key, so earlier registrations take
                // precedence.
                foreach (TypeDescriptorResource resource in typeDescriptorResources)
                {
                    resourceName = resourceIndexer(resource);

                    if(!String.IsNullOrWhiteSpace(resourceName))
                    {
                        resourceType = resource.ResourceType;
                        return true;
                    }
                }

                return false;
            }
        }

        private string GetResourceString(Func<TypeDescriptorResource, string> resourceIndexer)
        {
            Type resourceType = null;
            string resourceName = null;

            if (FindResource(resourceIndexer, ref resourceType, ref resourceName))
            {
                // resourceName is the key, which the resource class exposes as a static string
                // property; reading it yields the localized text.
                return (string)resourceType.GetProperty(resourceName, resourcePropertyBindingFlags).GetValue(null, resourcePropertyBindingFlags, null, null, null);
            }

            return null;
        }

        static Func<TypeDescriptorResource, string> GetEntityResourceIndexer(string typeName, string propertyName, string displayMetadataName)
        {
            return t => t.GetEntityResourceName(typeName, propertyName, displayMetadataName);
        }

        static Func<TypeDescriptorResource, string> GetCollectionResourceIndexer(string typeName, string displayMetadataName)
        {
            return t => t.GetCollectionResourceName(typeName, displayMetadataName);
        }

        class Builder
        {
            TypeDescriptorResources product;
            /// <summary>
            /// Starts false, so the first lookup builds the index even before any registration,
            /// which gives an empty list rather than null. It is reset by every new registration.
            /// </summary>
            bool built = false;
            IList<Type> resourceTypes = new List<Type>();

            public Builder(TypeDescriptorResources typeDescriptorResources)
            {
                product = typeDescriptorResources;
            }

            public void Build()
            {
                if (!built)
                {
                    BuildResourceMetadataIndex();
                    built = true;
                }
            }

            public void AddTypeDescriptorResource(Type resourceType)
            {
                if (!resourceTypes.Any(r => r == resourceType))
                {
                    resourceTypes.Add(resourceType);
                    built = false;
                }
            }

            public void BuildResourceMetadataIndex()
            {
                // Replaces the whole list, creating a fresh wrapper, with its reflection lookups,
                // for each registered type in registration order.
                product.typeDescriptorResources = resourceTypes.Select(t => new TypeDescriptorResource(t)).ToList();
            }
        }

        /// <summary>
        /// The last segment of a resource key: Name for display names, NotSpecified for null
        /// display text, and ItemName for a collection's item label.
        /// </summary>
        class DisplayMetadataNames
        {
            public const string Name = "Name";
            public const string NotSpecified = "NotSpecified";
            public const string ItemName = "ItemName";
        }
    }
}
