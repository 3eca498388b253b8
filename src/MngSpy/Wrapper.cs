/*
 * Answers each ICustomTypeDescriptor query by passing the wrapped instance to TypeDescriptor, so a
 * PropertyGrid given a Wrapper lists the wrapped object's properties, events and attributes.
 * Queries are made on the instance, not its type, so descriptors the instance itself supplies are
 * used too.
 */
using System;
using System.ComponentModel;

namespace MngSpy
{
	/// <summary>
	/// Describes the wrapped object to a property grid: its own properties, under their own names,
	/// read from and written to the wrapped object.
	/// </summary>
	public class Wrapper : ICustomTypeDescriptor
	{
		private object obj;

		public Wrapper(object obj)
		{
			this.obj = obj;
		}

		public AttributeCollection GetAttributes()
		{
			return TypeDescriptor.GetAttributes(obj);
		}

		public string GetClassName()
		{
			return TypeDescriptor.GetClassName(obj);
		}

		public string GetComponentName()
		{
			return TypeDescriptor.GetComponentName(obj);
		}

		public TypeConverter GetConverter()
		{
			return TypeDescriptor.GetConverter(obj);
		}

		public EventDescriptor GetDefaultEvent()
		{
			return TypeDescriptor.GetDefaultEvent(obj);
		}

		public PropertyDescriptor GetDefaultProperty()
		{
			return TypeDescriptor.GetDefaultProperty(obj);
		}

		public object GetEditor(Type editorBaseType)
		{
			return TypeDescriptor.GetEditor(obj, editorBaseType);
		}

		public EventDescriptorCollection GetEvents()
		{
			return TypeDescriptor.GetEvents(obj);
		}

		public EventDescriptorCollection GetEvents(Attribute[] attributes)
		{
			return TypeDescriptor.GetEvents(obj, attributes);
		}

		public PropertyDescriptorCollection GetProperties()
		{
			return TypeDescriptor.GetProperties(obj);
		}

		public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{
			return TypeDescriptor.GetProperties(obj, attributes);
		}

		public object GetPropertyOwner(PropertyDescriptor pd)
		{
			// The descriptors belong to obj's type, so the grid must read and write values on obj
			// rather than on this wrapper.
			return obj;
		}
	}
}
