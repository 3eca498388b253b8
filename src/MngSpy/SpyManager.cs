using System;
using System.Runtime.InteropServices;
using ObjectSelectionLib;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.Remoting;
using DotNetSpy;
using System.IO;

namespace MngSpy
{
	/// <summary>
	/// Summary description for SpyManager.
	/// </summary>
	internal class SpyManager : MarshalByRefObject
	{
		/// <summary>
		/// Writes this object's remoting URL to a shared file, so other application domains can
		/// reach this instance through Instance().
		/// </summary>
		internal SpyManager()
		{
			string uri = Dorvevia.QTP.CustomBridge.RemoteService.GetUrlForObject(this, "SpyMangerObj");

			using (StreamWriter sw = new StreamWriter(path))
			{
				sw.WriteLine(uri);
			}
			
			// The control's handle is created here so that Invoke later runs selection on the
			// thread that built this object.
			control = new Control();
			control.CreateControl();
		}

		private class WinFormsAddin
		{
			[DllImport("WinFormsAddin")]
			internal static extern int GetAppHWND();

			[DllImport("WinFormsAddin")]
			internal static extern void SetTopLevelWindow(int wnd);
		}

		private class WinFormsAddinD
		{
			[DllImport("WinFormsAddinD")]
			internal static extern int GetAppHWND();

			[DllImport("WinFormsAddinD")]
			internal static extern void SetTopLevelWindow(int wnd);
		}
		private class QtpExistenceStateNotifer : IDisposable
		{
			private System.IO.FileSystemWatcher watcher;
			private QtpExistenceStateDelegate notify;

			internal QtpExistenceStateNotifer(string dir,string name,QtpExistenceStateDelegate deleg)
			{ 
				notify= deleg;
				watcher = new System.IO.FileSystemWatcher(dir, name);
				watcher.Deleted += new FileSystemEventHandler(watcher_Deleted);
				watcher.Created += new FileSystemEventHandler(watcher_Created);
				watcher.EnableRaisingEvents = true;
			}
			#region IDisposable Members

			public void Dispose()
			{
				watcher.EnableRaisingEvents= false;
			}
			#endregion

			private void watcher_Deleted(object sender, FileSystemEventArgs e)
			{
				notify(false);
			}

			private void watcher_Created(object sender, FileSystemEventArgs e)
			{
				notify(true);
			}
		}
		#region statics
		/// <summary>
		/// Tries the WinFormsAddin library first and falls back to WinFormsAddinD only when the
		/// first cannot be found.
		/// </summary>
		internal static int GetAppHWND()
		{
			try
			{
				return WinFormsAddin.GetAppHWND();
			}
			catch (DllNotFoundException)
			{
				return WinFormsAddinD.GetAppHWND();
			}
		}

		internal static void SetTopLevelWindow(int wnd)
		{
			try
			{
				WinFormsAddin.SetTopLevelWindow(wnd);
			}
			catch (DllNotFoundException)
			{
				WinFormsAddinD.SetTopLevelWindow(wnd);
			}
		}

		/// <summary>
		/// The URL file is SpyUrl.txt under the TEMP folder in QuickTest\SwfSpy; the folder is
		/// created if it does not exist.
		/// </summary>
		static SpyManager()
		{
			name = "SpyUrl.txt";
			dir = System.Environment.GetEnvironmentVariable("TEMP") + 
				"\\QuickTest\\SwfSpy"; 

			System.IO.Directory.CreateDirectory(dir);
			path = dir + "\\" + name;
		}

		/// <summary>
		/// Returns null after showing an error box when the file is missing or the connection
		/// fails.
		/// </summary>
		internal static SpyManager Instance()
		{
			try
			{
				string url = string.Empty;
				using (StreamReader reader = new StreamReader(path))
				{
					url = reader.ReadLine();
				}
			
				//returns an instance of the Spy manager interface
				return (SpyManager)RemotingServices.Connect(typeof(SpyManager),url);
			}
			catch (Exception)
			{
				MessageBox.Show(	StringResource.GetString("NoQTP"),
									StringResource.GetString("NotDotNetTitle"),
									MessageBoxButtons.OK, 
									MessageBoxIcon.Error);
				return null;
			}
		}

		/// <summary>
		/// Removing the file on finalization makes the notifier report that the manager no longer
		/// exists.
		/// </summary>
		~SpyManager()
		{
			System.IO.File.Delete(path);
		}

		/// <summary>
		/// Returning null gives the remoted object an unlimited lease, so it is not collected while
		/// clients still hold the URL.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// Whether the URL file, and so a manager to select objects, exists.
		/// </summary>
		internal static bool Exists
		{
			get {return File.Exists(path);}
		}

		internal static IDisposable GetNotifier(QtpExistenceStateDelegate deleg)
		{
			return new QtpExistenceStateNotifer(dir,name,deleg);
		}

		#endregion
		#region properties
		internal IObjectRack Rack
		{
			get {return rack;}
			set {rack = value;}
		}
		#endregion
		
		#region Marshaled functions
		
		/// <summary>
		/// A return value of 0 means nothing was spied on; then the caller's window is brought back
		/// to the top.
		/// </summary>
		public int SelectObject(int caller)
		{
			int retVal = (int)control.Invoke(new SelectObjDelegate(SelectObjectHelper),new object[]{caller});
			if (retVal == 0)
				SetTopLevelWindow(caller);
			return retVal;
		}
		
		public int QTPWnd
		{
			get	{return GetAppHWND();}
		}

		#endregion
		#region Privates
		///<summary>	Ask from the QTP COM wrapper to spy on the pointed object,
		///			use it to spy on managed objects and add it to the spy wrapper
		///			</summary> 
		///<returns>	a window that contains the spy (well, we will see about it) </returns>
		private int SelectObjectHelper(int callerHwnd)
		{
			string str = null;
			object o = SpyOnObject(callerHwnd);
			if(o == null)
				return 0;

			//check on handle type
			object handle = Dorvevia.QTP.ReflectionHelper.Utils.Invoke1(	o,
																		"GetROProperty", 
																		"Handle");

			// A handle that is missing or not a string means the object is not a managed element.
			if (handle == null ||(!(handle is string)))//no detection
			{
				MessageBox.Show(StringResource.GetString("NotDotNet"), 
								StringResource.GetString("NotDotNetTitle"), 
								MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return 0;
			}
			// For WPF elements the runtime id is also needed, because the window handle alone does
			// not identify the element.
			if (o is IWpfInternal)
				str = Dorvevia.QTP.ReflectionHelper.Utils.Invoke1(	o, 
																	"GetROProperty", 
																	"RuntimeId") as String;

			// The handle string must parse as an int, or this throws.
			int hWnd = int.Parse((string)handle);

			object Agent = 
				Dorvevia.QTP.ReflectionHelper.Utils.Invoke2(	o, 
															"CreateManagedObject",
															"MngSpy.RemoteSpyLauncher", 
															Assembly.GetExecutingAssembly().CodeBase);

			try
			{
				int retVal = 0;
				if(str == null)
					retVal = 
						(int)Dorvevia.QTP.ReflectionHelper.Utils.Invoke1(	Agent, 
																			"AddObject", 
																			hWnd);
				else
					retVal = 
						(int)Dorvevia.QTP.ReflectionHelper.Utils.Invoke2(	Agent,
																			"AddWpfObject",
																			hWnd,
																			str);

				// A non-zero result is the spy window handle, which is brought to the top.
				if (retVal != 0)
					SetTopLevelWindow(retVal);
				return retVal;
			}
			catch (TargetInvocationException)
			{
				MessageBox.Show(StringResource.GetString("NetWorkApp"), StringResource.GetString("NotDotNetTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return 0;
			}
		}

		///<summary>	helper function - ask QTP to spy on the QTP's caller
		///			currently we ask it to make a ps.</summary>
		private object SpyOnObject(int callerHwnd)
		{
			StepObjectSelection selection = new StepObjectSelection();
			
			selection.SetTitle(StringResource.GetString("SelectorTitle"));
			selection.SetHelp("NETUsersGuide.chm::\\OS_NET_Spy.htm");

			if (selection is IObjectRackClient)
				((IObjectRackClient)selection).SetRack(rack);

			int callerWnd;
			//a hack to make it come out as always-on-top
			if (Control.FromHandle(new IntPtr(callerHwnd))==null)
				callerWnd = QTPWnd;
			else callerWnd = callerHwnd;

			object retVal = null;
			try
			{
				selection.SimpleGetPointedObject(callerWnd, ref retVal);
				return retVal;
			}
			catch 
			{
				return null;
			}
		}

		internal delegate void QtpExistenceStateDelegate(bool exists);
		/// <summary>
		/// Invoke delegate - just to be compliant with windows forms rules on crosss threading.
		/// </summary>
		/// <param name="callerHwnd"></param>
		/// <returns></returns>
		private delegate int SelectObjDelegate(int callerHwnd);
		
		/// <summary>
		/// rack for stepobjectselection, to possibly return to qtp an object browser for reuse.
		/// </summary>
		private static ObjectSelectionLib.IObjectRack rack;

		//static part to permit crosss-domain knowledge. Any change to this should take into acount 
		//that this is a threading issue - the static part is shared between all domains.
		private static string path,dir;
		private static readonly string name;
		
		private Control control;
		#endregion
	}
}
