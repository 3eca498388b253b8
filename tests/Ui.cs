using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MngSpy.Tests
{
	/// <summary>
	/// Runs every test body on one thread, which owns all the windows the tests make, as the host's
	/// thread does; the windows a body leaves open are closed after it.
	/// </summary>
	static class Ui
	{
		static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

		static Ui()
		{
			Thread thread = new Thread(() => { foreach (Action body in work.GetConsumingEnumerable()) body(); });
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
		}

		public static void Run(Action body)
		{
			ExceptionDispatchInfo error = null;
			using (ManualResetEventSlim done = new ManualResetEventSlim())
			{
				work.Add(() =>
				{
					try { body(); }
					catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
					finally
					{
						foreach (Form form in new ArrayList(Application.OpenForms))
							form.Close();
						done.Set();
					}
				});
				done.Wait();
			}
			if (error != null)
				error.Throw();
		}

		/// <summary>
		/// Calls on another thread, processing this thread's window messages until the call returns.
		/// </summary>
		public static T Pump<T>(Func<T> call)
		{
			IAsyncResult pending = call.BeginInvoke(null, null);
			DateTime end = DateTime.Now.AddSeconds(20);
			while (!pending.IsCompleted && DateTime.Now < end)
				Application.DoEvents();
			return call.EndInvoke(pending);
		}

		public static Form Show(params Control[] controls)
		{
			Form form = new Form();
			form.Controls.AddRange(controls);
			form.Show();
			Application.DoEvents();
			return form;
		}

		public static T Find<T>(Control parent, string name) where T : Control
		{
			return (T)parent.Controls.Find(name, true)[0];
		}
	}
}
