/*
 * Presents an existing PropertyDescriptor under the same name but with a given attribute set.
 * Every value and type member forwards to the wrapped descriptor, so only the reported attributes
 * differ. DefaultTypeDescriptor creates one when it adds display attributes, and it tests for this
 * type to skip a second resource lookup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Resources;
using LorraRex.Core.Factory;
using LorraRex.Core.Support.Extensions;

namespace LorraRex.Core.TypeDescription
{
	internal class CustomAttributesPropertyDescriptor : PropertyDescriptor
	{
	    private PropertyDescriptor target;

		public override bool CanResetValue(object component)
		{
			return target.CanResetValue(component);
		}

		public override Type ComponentType
		{
			get { return target.ComponentType; }
		}

		public override object GetValue(object component)
		{
			return target.GetValue(component);
		}

		public override bool IsReadOnly
		{
			get { return target.IsReadOnly; }
		}

		public override Type PropertyType
		{
			get { return target.PropertyType; }
		}

		public override void ResetValue(object component)
		{
			target.ResetValue(component);
		}

		public override void SetValue(object component, object value)
		{
			target.SetValue(component, value);
		}

		public override bool ShouldSerializeValue(object component)
		{
			return target.ShouldSerializeValue(component);
		}

		/// <summary>
		/// The attributes passed in replace the target's own, so a caller that wants to keep them
		/// must include them in the list.
		/// </summary>
		internal CustomAttributesPropertyDescriptor(PropertyDescriptor target, 
			IEnumerable<Attribute> attributes) :
			base(target.Name, attributes.ToArray())
		{
			this.target = target;
		}	    
	}
}
