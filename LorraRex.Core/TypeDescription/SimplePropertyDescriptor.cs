/*
 * A PropertyDescriptor backed by delegates instead of reflection: reads and writes go through the
 * getter and setter passed in. It is created with no attributes, can never reset, and is read-only
 * exactly when no setter is given.
 */
using System;
using System.ComponentModel;

namespace LorraRex.Core.TypeDescription
{
	public class SimplePropertyDescriptor : PropertyDescriptor
	{
	    private Type componentType;
	    private Type propertyType;
	    private Func<object, object> getter; 
	    private Action<object, object> setter;

		/// <summary>
		/// Wraps the typed delegates with casts from object, so a component or value of the wrong
		/// type throws InvalidCastException when called. A null delegate stays null, so leaving out
		/// the setter makes the descriptor read-only.
		/// </summary>
		public static SimplePropertyDescriptor For<T, V>(string name,  Func<T,V> getter, Action<T,V> setter)
			where T : class where V : class
		{
			return new SimplePropertyDescriptor(name, typeof(T), typeof(V),
				getter == null ? (Func<object, object>)null : component => getter((T)component),
				setter == null ? (Action<object, object>)null : (component, value) => setter((T)component, (V)value));
		}

		public SimplePropertyDescriptor(string name, Type componentType, Type propertyType,
			Func<object, object> getter, Action<object, object> setter) : base(name, null)
		{
			this.componentType = componentType;
			this.propertyType = propertyType;
			this.getter = getter;
			this.setter = setter;
		}

		public override bool CanResetValue(object component)
		{
			return false;
		}

		public override Type ComponentType
		{
			get { return componentType; }
		}

		public override object GetValue(object component)
		{
			return getter(component);
		}

		public override bool IsReadOnly
		{
			get { return setter == null; }
		}

		public override Type PropertyType
		{
			get { return propertyType; }
		}

		public override void ResetValue(object component)
		{}

		public override void SetValue(object component, object value)
		{
			setter(component, value);
		}

		public override bool ShouldSerializeValue(object component)
		{
			return true;
		}
	}
}
