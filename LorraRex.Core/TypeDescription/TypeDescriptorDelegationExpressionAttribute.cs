/*
 * Marks a method as a MEF export of a Func<LambdaExpression> under the contract that
 * TypeDescriptorDelegations imports. The lambda declares which view-model members share
 * descriptions with entity members.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq.Expressions;

namespace LorraRex.Core.TypeDescription
{
    [MetadataAttribute, AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class TypeDescriptorDelegationExpressionAttribute : ExportAttribute
    {
        internal const string ResourceContractName = "TypeDescriptorResourceDelegate";

        public TypeDescriptorDelegationExpressionAttribute()
            : base(ResourceContractName, typeof(Func<LambdaExpression>))
        { }
    }
}
