/*
 * Marks a class as an MEF export of IOperationAspect and carries an integer Priority as export
 * metadata, read back through IOperationAspectMetadata.
 */
using System;
using System.ComponentModel.Composition;

namespace LorraRex.Core.Operations.Aspects
{
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, 
        AllowMultiple = false)]
    public class AspectMetadataAttribute : ExportAttribute, IOperationAspectMetadata
    {
        public int Priority
        { get; set; }

        public AspectMetadataAttribute()
            : base(typeof(IOperationAspect))
        {
        }
    }
}
