// Stand-in for the host's ObjectSelectionLib COM type library: the host itself is not rebuilt here.
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ObjectSelectionLib
{
	public interface IObjectRack
	{
	}

	public interface IObjectRackClient
	{
		void SetRack(IObjectRack rack);
	}

	public interface IObjectRackProvider
	{
		void GetRack(out IObjectRack rack);
	}

	/// <summary>
	/// The host's pointing selection: takes the control under the mouse pointer at the time of the
	/// call, and throws when there is none, as the host does when pointing is cancelled.
	/// </summary>
	public class StepObjectSelection : IObjectRackClient
	{
		private IObjectRack rack;

		public void SetRack(IObjectRack rack)
		{
			this.rack = rack;
		}

		/// <summary>
		/// The host shows the title and the help on its pointing window; the stand-in has none.
		/// </summary>
		public void SetTitle(string title)
		{
		}

		public void SetHelp(string help)
		{
		}

		public void SimpleGetPointedObject(int hwnd, ref object obj)
		{
			Point pos = Cursor.Position;
			Control pointed = null;
			foreach (Form form in Application.OpenForms)
				if (form.Visible && form.Bounds.Contains(pos))
					pointed = form;

			if (pointed == null)
				throw new InvalidOperationException("No object was pointed at.");

			Control child;
			while ((child = pointed.GetChildAtPoint(pointed.PointToClient(pos))) != null)
				pointed = child;

			obj = new TestObject(pointed);
		}
	}

	/// <summary>
	/// The host's test object for a pointed control.
	/// </summary>
	public class TestObject
	{
		private Control control;

		internal TestObject(Control control)
		{
			this.control = control;
		}

		public object GetROProperty(string name)
		{
			if (name == "Handle")
				return control.Handle.ToInt32().ToString();
			return null;
		}

		/// <summary>
		/// Creates the type inside the application under test, as the host's agent does.
		/// </summary>
		public object CreateManagedObject(string typeName, string codeBase)
		{
			return Assembly.LoadFrom(new Uri(codeBase).LocalPath).CreateInstance(typeName);
		}
	}
}
