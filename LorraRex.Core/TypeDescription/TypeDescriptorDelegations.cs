/*
 * Maps a property to another property whose display metadata it shares. The map is built from
 * MEF-exported lambdas of the form entity => new ViewModel { Member = entity.Member, ... }. It is
 * built once, on the first lookup, and afterwards the builder and its imports are released and
 * lookups only read the dictionary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq.Expressions;
using LorraRex.Core.Factory;

namespace LorraRex.Core.TypeDescription
{
    internal class TypeDescriptorDelegations
    {
        private static TypeDescriptorDelegations instance;

        public static TypeDescriptorDelegations Instance 
        {
            get { return instance = instance ?? new TypeDescriptorDelegations();}
        }

        IDictionary<PropertyDescription, PropertyDescription> delegations = new Dictionary<PropertyDescription, PropertyDescription>();
        Builder builder;

        public TypeDescriptorDelegations()
        {
            builder = new Builder(this);
        }

        public PropertyDescription GetDelegatedPropertyDescription(PropertyDescription propertyDescription)
        {
            // Double-checked: the outer test skips the lock once building is done, and the inner
            // one stops a thread that waited on the lock from building a second time.
            if(builder != null)
            {
                lock(delegations)
                {
                    if(builder != null)
                    {
                        builder.Build();
                        builder.Dispose();
                        builder = null;
                    }
                }
            }
            PropertyDescription delegatedPropertyDescription;
            delegations.TryGetValue(propertyDescription, out delegatedPropertyDescription);
            return delegatedPropertyDescription;
        }

        class Builder : IDisposable
        {
            [ImportMany(TypeDescriptorDelegationExpressionAttribute.ResourceContractName,
                AllowRecomposition = false, RequiredCreationPolicy = CreationPolicy.NonShared)]
            IEnumerable<Lazy<Func<LambdaExpression>>> delegateInitializers;

            TypeDescriptorDelegations product;

            public Builder(TypeDescriptorDelegations product)
            {
                this.product = product;
                // Imports are filled at construction, so the exports must be in the container when
                // Instance is first read.
                AppFactory.Instance.SatisfyImportsOnce(this);
            }

            public void Build()
            {
                foreach (var initializer in delegateInitializers)
                {
                    // Each export is called to produce its lambda. Only a body that is an object
                    // initializer is accepted; anything else throws ArgumentException.
                    var memberInitExpression = initializer.Value().Body as MemberInitExpression;

                    if (memberInitExpression == null)
                    {
                        ThrowDelegateArgumentException();
                    }

                    foreach (MemberBinding memberBinding in memberInitExpression.Bindings)
                    {
                        // The key is the member being assigned, keyed by its declaring type, which
                        // is the view-model side.
                        PropertyDescription sourceInitializerPropertyDescription = new PropertyDescription(memberBinding.Member);             

                        PropertyDescription expressionEntityPropertyDescription = null;

                        if (memberBinding.BindingType == MemberBindingType.Assignment)
                        {
                            // Only a right-hand side that is itself a member access, such as
                            // entity.Name, makes a mapping. Calls, conversions, and nested or list
                            // bindings add nothing.
                            var entityPropertyMemberAssignment = (memberBinding as MemberAssignment).Expression as MemberExpression;

                            if (entityPropertyMemberAssignment != null)
                            {
                                expressionEntityPropertyDescription = new PropertyDescription(entityPropertyMemberAssignment.Member);
                            }
                        }

                        if (expressionEntityPropertyDescription != null)
                        {
                            // The indexer assignment lets a later mapping for the same key
                            // overwrite an earlier one instead of throwing.
                            product.delegations[sourceInitializerPropertyDescription] = expressionEntityPropertyDescription;
                        }
                    }
                }
            }

            public void Dispose()
            {
                AppFactory.Instance.ReleaseExports(delegateInitializers);
            }

            void ThrowDelegateArgumentException()
            {
                throw new ArgumentException("Expression must be 'enity => new ViewModel() { Member1 = entity.Member1, ... }");
            }
        }
    }
}
