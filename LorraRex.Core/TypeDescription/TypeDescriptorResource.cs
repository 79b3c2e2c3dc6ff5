/*
 * Wraps one resource class, found by reflection through its static ResourceManager and Culture
 * properties, and reports whether a key exists for an entity property or an entity collection.
 * Keys are joined with underscores: type Order, property Total and metadata Name give
 * Entity_Order_Total_Name, and collection keys start with EntityCollection instead. A hit returns
 * the key itself, not the text, so callers read the text through the class's static property of
 * that name.
 */
using System;
using System.Resources;
using LorraRex.Core.Support.Extensions;

namespace LorraRex.Core.TypeDescription
{
    internal class TypeDescriptorResource
    {
        private ResourceManager resourceManager;
        private Func<System.Globalization.CultureInfo> cultureAccessor;
        const string EntityKeyPrefix = "Entity";
        const string CollectionKeyPrefix = "EntityCollection";

        public Type ResourceType { get; private set; }

        public TypeDescriptorResource(Type resourceType)
        {
            ResourceType = resourceType;
            // Both properties are found whatever their visibility, since generated resource
            // classes may be internal.
            resourceManager = (ResourceManager)resourceType.GetProperty("ResourceManager", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public).GetValue(null, null);
            var cultureGetMethod = resourceType.GetProperty("Culture", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public).GetGetMethod(true);
            // Culture is read through the delegate on every lookup, so later changes to it take
            // effect. A null Culture makes ResourceManager use the current UI culture.
            cultureAccessor = cultureGetMethod.CreateDelegate<Func<System.Globalization.CultureInfo>>();
        }

        public string GetEntityResourceName(string typeName, string propertyName, string displayMetadataName)
        {
            string resourceKey = MakeEntityKey(typeName, propertyName, displayMetadataName);

            return LookupResource(resourceKey);
        }

        public string GetCollectionResourceName(string typeName, string displayMetadataName)
        {
            string resourceKey = MakeCollectionKey(typeName, displayMetadataName);

            return LookupResource(resourceKey);
        }

        private string LookupResource(string key)
        {
            // Need to get the current culture
            if (!String.IsNullOrWhiteSpace(resourceManager.GetString(key, cultureAccessor())))
            {
                // A key counts only if its string is non-blank in that culture; a missing or blank
                // string gives null.
                return key;
            }
            return null;
        }

        static string MakeEntityKey(string typeName, string propertyName, string displayMetadataName)
        {
            return String.Join("_", EntityKeyPrefix, typeName, propertyName, displayMetadataName);
        }

        static string MakeCollectionKey(string typeName, string displayMetadataName)
        {
            return String.Join("_", CollectionKeyPrefix, typeName, displayMetadataName);
        }
    }
}
