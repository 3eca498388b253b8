using System;
using System.Runtime.InteropServices;
using ObjectSelectionLib;
using System.Windows.Forms;
using Dorvevia.QTP.ReflectionHelper;
using DotNetSpy;
using System.Reflection;
using System.Runtime.Remoting;

namespace MngSpy
{
	#region COM declarations
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("04A34BCD-3219-42FB-B0F5-258B993E4CCA")]
	public interface IDotNetSpy
	{
		void ShowSpy();
	}

	/// <summary>
	/// IF THERE IS A CHANGE IN THIS INTERFACE - CHANGE QTAgentTracker::TrackingPropertyOnElement IN QTAgentTracker.cpp !!!!!
	/// </summary>
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("73DE16EF-121B-4563-9A6A-4FEBD45D466C")]
	public interface IWpfInternal
	{
		void SetToName ([In,MarshalAs (UnmanagedType.BStr)]String name);
		void WpfCreateInnerObject ([In,MarshalAs (UnmanagedType.BStr)]String ProgId);
		void ReleaseAllLinks ();
		[return:MarshalAs(UnmanagedType.Struct)]
		Object GetUIProperty ([MarshalAs (UnmanagedType.BStr)]String name);
		void SetUIProperty ([MarshalAs (UnmanagedType.BStr)]String name, [MarshalAs (UnmanagedType.Struct)]ref Object val);
		[return:MarshalAs(UnmanagedType.BStr)]
		String Encript ([MarshalAs(UnmanagedType.BStr)]String str);
		[return:MarshalAs(UnmanagedType.BStr)]
		String Decript ([MarshalAs(UnmanagedType.BStr)]String str);
		[return:MarshalAs(UnmanagedType.IDispatch)]
		Object InternalGetDotObject();
		void CheckAlive();
		void SetDocGuid (Guid DocGuid); 
		void GetDocGuid ([Out]out Guid pDocGuid);
		[return:MarshalAs(UnmanagedType.BStr)]
		String GetDoc([MarshalAs(UnmanagedType.BStr)]String bsMethod);
	}
	#endregion
	[ComVisible(true)]
	[Guid("9B470645-0EE6-43cc-BAD8-0C7E2023D480"),ProgId("Dorvevia.QTP.DotNetSpy")]
	public class SpyShower:IDotNetSpy,ObjectSelectionLib.IObjectRackClient,ObjectSelectionLib.IObjectRackProvider
	{
		#region static
		static SpyShower()
		{
			// Creating the manager also publishes its URL file once per domain.
			manager=new SpyManager();
		}
		#endregion

		#region Property Grid launcher
		///<summary>COM interface for the property grid</summary>
		public void ShowSpy()
		{
			// The dialog is disposed when it closes.
			using(DotNetSpy.DotNetSpy dotNetSpy = new DotNetSpy.DotNetSpy())
			{
				dotNetSpy.ShowDialog();
			}
		}
		#endregion
		#region ObjectSelectionLib.IObjectRackClient 
		public void SetRack(ObjectSelectionLib.IObjectRack rack)
		{
			manager.Rack = rack;
		}
		#endregion
		//client provider implementation
		public void GetRack(out ObjectSelectionLib.IObjectRack rack)
		{
			rack = manager.Rack;
		}

		#region Privates
		static SpyManager manager;
		#endregion
	}

	///<summary> mostly, the launcher behind the spy</summary>
	/// in the future, should be the proxy behind the a spy
	/// because spy will replace this thing and will contain windows.forms.control
	[ComVisible(true)]
	public class RemoteSpyLauncher
	{
		public RemoteSpyLauncher()
		{
			
		}

		/// <summary>
		/// Returns 0 when the WPF agent assembly is not loaded in this domain.
		/// </summary>
		public int AddWpfObject(int wnd , String RtId)
		{
			Assembly[] domainAssemblies = AppDomain.CurrentDomain.GetAssemblies();
			Assembly WpfAssembly = null;
			foreach (Assembly asm in domainAssemblies){
				if(asm.GetName().Name.CompareTo("Dorvevia.QTP.WpfAgent") == 0)
				{
					WpfAssembly = asm;
					break;
				}
			}
			if(WpfAssembly == null)
				return 0;

			Type type = WpfAssembly.GetType("Dorvevia.WpfAgent.WpfUtils");
			MethodInfo MyMethod = type.GetMethod("GetUIelement",BindingFlags.Static | BindingFlags.Public);
			object UIelement = MyMethod.Invoke(null,new object[]{wnd , RtId});

			return AddObjectInternal(UIelement);
		
		}

		public int AddObject(int wnd)
		{
			return AddObjectInternal(Control.FromHandle(new IntPtr(wnd)));
		}

		/// <summary>
		/// Controls are added on their own UI thread through Invoke; other objects are added on the
		/// calling thread. The shared window itself is then used only on the thread that made it.
		/// </summary>
		private int AddObjectInternal(object obj)
		{
			if (obj is Control)
			{
				Control ctrl = (Control)obj;
				return (int)ctrl.Invoke(new AddHelperDelegate(AddObjectInternalHelper),new object[]{obj});
			}

			return AddObjectInternalHelper(obj);
		    

		}

		#region this is neccesary stuff to ask to switch thread and then for the control to invoke the spy manager object
		/// <summary>
		/// One spy window is shared by every added object; the first add creates and shows it.
		/// </summary>
		private int AddObjectInternalHelper(object obj)
		{
			lock(typeof(RemoteSpyLauncher))
			{
				if(spy == null)
				{
					spy = new DotNetSpy.DotNetSpy();
					spy.Show();
				}
			}
			if (spy.InvokeRequired)
				return (int)spy.Invoke(new AddHelperDelegate(AddObjectInternalHelper),new object[]{obj});
			spy.AddControl(obj);
			spy.Activate();

			// The window handle is returned as an int so native callers can bring it to the front.
			return spy.Handle.ToInt32();
		}
		private delegate int AddHelperDelegate(object obj);
		#endregion
		//consider whether this should be a remoting object too...
		internal static DotNetSpy.DotNetSpy spy;
	}
}
