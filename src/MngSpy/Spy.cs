/*
 * Shows a target object in a small window: a categorized property grid fills most of it, View
 * Events opens an event viewer on the target, and Spy on this object follows the text-box
 * expression to a child object. SetControl turns a window handle into the target and calls
 * SetObject, which creates the form, lays it out through InitializeComponent and shows it.
 * Selecting a grid row copies its label into the text box, so that property can be opened in a new
 * Spy with one click.
 */
using DotNetSpy;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
namespace MngSpy
{
	/// <summary>
	/// Summary description for Spy.
	/// </summary>
	[System.Runtime.InteropServices.ComVisibleAttribute(true)] 
	public class Spy
	{
		protected Object m_grid;
		protected Object ctl;
		protected Object m_ViewEvents;
		protected Button m_AttachTo;
		protected TextBox m_NewText;
		protected ErrorProvider err;
		protected Object form;
		protected Dorvevia.Qtp.Utils.EViewer viewer = null;

		public Spy()
		{
		
		}

		/// <summary>
		/// Titles the form and sizes it to 380 by 340. Along the top it places the events button at
		/// (5,0), 20 wider and 7 taller than its default size, the attach button at (107,0) at 90
		/// by 30, and the text box at (200,2), 170 wide.
		/// </summary>
		private void InitializeComponent(Object form)
		{
			Dorvevia.QTP.ReflectionHelper.Utils.Invoke0(form, "SuspendLayout");
			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(	form, 
															"Text", 
															"Dorvevia Spy");
			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(	form,
															"Name", 
															"Spy");
			Object size = Dorvevia.QTP.ReflectionHelper.Utils.GetProperty(	form,
																			"Size");
			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(	size,
															"Width", 
															380);
			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(	size,
															"Height", 
															340);
			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(	form,
															"Size", 
															size);

			//
			// ViewEvents
			//
			System.Reflection.Assembly asm = form.GetType().Assembly;
			m_ViewEvents = asm.CreateInstance("System.Windows.Forms.Button");
			/*Location*/
			Object loc = Dorvevia.QTP.ReflectionHelper.Utils.GetCursorPosition();
			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(loc, 
															"X", 
															5);
			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(loc, "Y", 0);
			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(	m_ViewEvents, 
															"Location", 
															loc);
			/*Size*/
			size = Dorvevia.QTP.ReflectionHelper.Utils.GetProperty(	m_ViewEvents,
																	"Size");
			int height = (int)Dorvevia.QTP.ReflectionHelper.Utils.GetProperty(	size, 
																				"Height") + 7;
			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(	size,
															"Height",
															height);
			int width = (int)Dorvevia.QTP.ReflectionHelper.Utils.GetProperty(	size,
																				"Width") + 20;
			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(	size,
															"Width",
															width);

			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(	m_ViewEvents,
															"Size", 
															size);
			/*Text*/
			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(	m_ViewEvents,
															"Text",
															"View Events");
			Object ctls = Dorvevia.QTP.ReflectionHelper.Utils.GetProperty(form, "Controls");
			Dorvevia.QTP.ReflectionHelper.Utils.Invoke1(	ctls, 
														"Add",
														m_ViewEvents);
			
			((Button)m_ViewEvents).Click += new EventHandler(ViewEvents_Click);
			/*Attach To Button*/
			m_AttachTo = new Button();
		
			/*Location*/
			Point loc1 = new Point(107, 0);
			Size size1 = new Size(90, 30);
			m_AttachTo.Location = loc1;
			m_AttachTo.Size = size1;
			m_AttachTo.Text = "Spy on this object";
			m_AttachTo.Parent = (Control)form;
			Dorvevia.QTP.ReflectionHelper.Utils.Invoke1(	ctls, 
														"Add",
														m_AttachTo);

			m_AttachTo.Click += new EventHandler(AttachTo_Click);

			/*Textbox*/
			m_NewText = new TextBox();
			loc1.X = 200;
			loc1.Y = loc1.Y + 2; 
			m_NewText.Location = loc1;
			size1.Width = 170;
			m_NewText.Size= size1;
			m_NewText.Text = "";	
			m_NewText.Parent = (Control)form;
			Dorvevia.QTP.ReflectionHelper.Utils.Invoke1(	ctls, 
														"Add",
														m_NewText);
			/*Resume Layout*/
			Dorvevia.QTP.ReflectionHelper.Utils.Invoke1(form, "ResumeLayout", false);
		}

		/// <summary>
		/// Get's a type and return if it's part of the .NET infrastructure. 
		/// In such case - no need to search for system.windows.forms assembly.
		/// In other case, we should spy agaist this assembly.
		/// </summary>
		/// <param name="t"></param>
		/// <returns></returns>
		protected Assembly GetSysWinForms(Type t)
		{
			// Walks the base chain, starting above t itself, until the first type named Control,
			// and returns that type's assembly.
			Type baseType = t.BaseType;
			while(baseType.Name.CompareTo("Control") != 0)
			{
				baseType = baseType.BaseType;
			}

			return baseType.Assembly;
		}

		internal void SetObject(Object o)
		{
			//Object referenes from either 
			//system.windows.forms or from the framework
			ctl = o;
			form = new Form();
			InitializeComponent(form);

			PropertyGrid gr= new PropertyGrid();
			gr.CommandsVisibleIfAvailable = true;
			Object loc = Dorvevia.QTP.ReflectionHelper.Utils.GetCursorPosition();
			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(loc, "X", 6);
			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(loc, "Y", 30);
			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(gr, "Location", loc);

			// The grid's size comes from the form: 380 by 340 less 20 and 60 gives 360 by 280,
			// below the 30-pixel button row.
			Object size = Dorvevia.QTP.ReflectionHelper.Utils.GetProperty(	form, "Size");
			int height = (int)Dorvevia.QTP.ReflectionHelper.Utils.GetProperty(	size,
																				"Height");
			int width = (int)Dorvevia.QTP.ReflectionHelper.Utils.GetProperty(	size, 
																				"Width");

			height = height - 60;
			width = width - 20;
			
			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(size, "Height", height);
			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(size,	"Width", width);
			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(gr, "Size", size);

			m_grid = gr;

			// Anchored on all four sides, the grid grows and shrinks with the form.
			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(gr, "Anchor", 
															AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			
			/*Set PropertyGrid Property - to sort the properties by categories*/
			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(gr, "PropertySort", 
															PropertySort.Categorized);

			Object ctls = Dorvevia.QTP.ReflectionHelper.Utils.GetProperty(form, "Controls");
			Dorvevia.QTP.ReflectionHelper.Utils.Invoke1(	ctls,
														"Add", gr);
			
			// Without a target the grid stays empty, no selection handler is hooked and the form
			// is never shown.
			if (ctl == null)
				return;

			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(gr,
															"CommandsVisibleIfAvailable",
															true);
			Dorvevia.QTP.ReflectionHelper.Utils.SetProperty(gr,
															"SelectedObject",
															new Wrapper(ctl));

			gr.SelectedGridItemChanged += new SelectedGridItemChangedEventHandler(gr_SelectedGridItemChanged);
			Dorvevia.QTP.ReflectionHelper.Utils.Invoke0(form, "Show");
			return;
		}

		public void SetControl(int hControlWnd)
		{
			IntPtr hControlWndPtr = new IntPtr (hControlWnd);
			Object obj;
			obj = Dorvevia.QTP.ReflectionHelper.Utils.ControlFromHandle(hControlWndPtr);
			SetObject(obj);
		}

		private void ViewEvents_Click(object sender, EventArgs e)
		{
			// Keeps at most one viewer: Closing clears the field so a later click opens a fresh
			// one, and a throw from Source or Show unhooks the handler and drops the viewer.
			if (viewer == null)
			{
				viewer = new Dorvevia.Qtp.Utils.EViewer();
				viewer.Closing += new System.ComponentModel.CancelEventHandler(viewer_Closing);
				try
				{
					viewer.Source = ctl;
					viewer.Show();
				}
				catch (Exception)
				{
					viewer.Closing -= new System.ComponentModel.CancelEventHandler(viewer_Closing);
					viewer = null;
				}
			}
		}

		private void viewer_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			viewer = null;
		}

		private void gr_SelectedGridItemChanged(object sender, SelectedGridItemChangedEventArgs e)
		{
			m_NewText.Text = e.NewSelection.Label;
		}

		private void AttachTo_Click(object sender, EventArgs e)
		{
			Object c = null;

			string str= m_NewText.Text;
			// The error provider is made on first use and disposed after a successful lookup, so a
			// failed attempt after that builds it again.
			if (err == null)
			{
				err = new ErrorProvider((ContainerControl)form);
				err.BlinkStyle= ErrorBlinkStyle.BlinkIfDifferentError; 
				err.SetIconPadding(m_NewText, 0);
				err.SetIconAlignment(m_NewText, System.Windows.Forms.ErrorIconAlignment.MiddleLeft);
			}

			try
			{
				if (str.Length == 0)
				{
					err.SetError(m_NewText, "Invalid expression");
					return;
				}

				str = str.Trim();
				// Splitting on parentheses decides the form of the expression: "Text" yields one
				// part, read as a plain property; "Items(2)" yields Items, 2 and an empty part, an
				// indexed read with 2; any other count is rejected.
				string[] splitStr = str.Split(new Char[]{'(', ')'});
                int i;
				if (splitStr.Length == 1)
					c = Dorvevia.QTP.ReflectionHelper.Utils.GetProperty(ctl, splitStr[0]);
				else if (splitStr.Length == 3)
				{
					i = Convert.ToInt32(splitStr[1]);
					c = Dorvevia.QTP.ReflectionHelper.Utils.GetProperty(ctl, splitStr[0], i);
				}
				else
				{
					err.SetError(m_NewText, "Invalid expression");
					return;
				}


				if (c == null)
				{
					err.SetError(m_NewText, "Invalid expression");
					return;				
				}
				
				err.Dispose();
				err = null;
			}
			catch (Exception)
			{
				err.SetError(m_NewText, "Invalid expression");
				return;
			}

			// The resolved object opens in its own new Spy window.
			Spy s = new Spy();
			s.SetObject(c);
		}
	}
}
