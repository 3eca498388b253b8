using System;
using System.Collections;
using System.Reflection;
using System.Windows.Forms;

namespace Dorvevia.QTP.ReflectionHelper
{
	/// <summary>
	/// Late-bound calls on objects whose types may come from another Windows Forms assembly.
	/// </summary>
	public class Utils
	{
		private const BindingFlags PublicMember = BindingFlags.Public | BindingFlags.Instance;

		public static object Invoke0(object o, string method)
		{
			return Invoke(o, method, BindingFlags.InvokeMethod, new object[0]);
		}

		public static object Invoke1(object o, string method, object a)
		{
			return Invoke(o, method, BindingFlags.InvokeMethod, new object[]{a});
		}

		public static object Invoke2(object o, string method, object a, object b)
		{
			return Invoke(o, method, BindingFlags.InvokeMethod, new object[]{a, b});
		}

		public static object GetProperty(object o, string name)
		{
			return Invoke(o, name, BindingFlags.GetProperty, new object[0]);
		}

		/// <summary>
		/// The indexed property at index, or the element at index of a property holding a list.
		/// </summary>
		public static object GetProperty(object o, string name, int index)
		{
			PropertyInfo property = o.GetType().GetProperty(name, PublicMember);
			if (property.GetIndexParameters().Length == 1)
				return property.GetValue(o, new object[]{index});

			return ((IList)property.GetValue(o, null))[index];
		}

		/// <summary>
		/// On a boxed value type, such as a Size or a Point, the box itself is changed.
		/// </summary>
		public static void SetProperty(object o, string name, object value)
		{
			Invoke(o, name, BindingFlags.SetProperty, new object[]{value});
		}

		public static object GetCursorPosition()
		{
			return Cursor.Position;
		}

		public static Control ControlFromHandle(IntPtr handle)
		{
			return Control.FromHandle(handle);
		}

		/// <summary>
		/// Paint handlers are left out of the events listened to at first.
		/// </summary>
		public static bool IsValidTypeName(string typeName)
		{
			return typeName != null && typeName.Length != 0 &&
				typeName != "System.Windows.Forms.PaintEventHandler";
		}

		private static object Invoke(object o, string name, BindingFlags kind, object[] args)
		{
			return o.GetType().InvokeMember(name, kind | PublicMember, null, o, args);
		}
	}
}
