/*
 * These tests drive the spy window with real controls. The first checks that RemoteSpyLauncher
 * shares one window that lists each object once, takes a control owned by another UI thread onto
 * the window's own thread, and clears RemoteSpyLauncher.spy on close. The second works the Listen
 * box and the Fire and Remove buttons against a button and counts its clicks.
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MngSpy.Tests
{
	public class DotNetSpyTests
	{
		[Fact]
		public void AddObject_shares_one_spy_window_that_holds_each_object_once()
		{
			Ui.Run(() =>
			{
				Button button = new Button();
				TextBox text = new TextBox();
				Ui.Show(button, text);
				RemoteSpyLauncher launcher = new RemoteSpyLauncher();

				int spyWindow = launcher.AddObject(button.Handle.ToInt32());
				// Every call returns the same window handle; adding the button again adds no row
				// and moves the selection back to index 0.
				Assert.Equal(spyWindow, launcher.AddObject(text.Handle.ToInt32()));
				Assert.Equal(spyWindow, launcher.AddObject(button.Handle.ToInt32()));
				DotNetSpy.DotNetSpy spy = RemoteSpyLauncher.spy;
				Assert.Equal(spyWindow, spy.Handle.ToInt32());
				ListBox objects = Ui.Find<ListBox>(spy, "Objects");
				Assert.Equal(new object[]{button.ToString(), text.ToString()}, objects.Items.Cast<object>());
				Assert.Equal(0, objects.SelectedIndex);

				// A control of another UI thread goes into the same window, on the window's own thread.
				Form other = null;
				int window = 0;
				using (ManualResetEventSlim shown = new ManualResetEventSlim())
				{
					Thread thread = new Thread(() =>
					{
						other = new Form();
						other.Shown += (s, e) => { window = other.Handle.ToInt32(); shown.Set(); };
						Application.Run(other);
					});
					thread.Start();
					shown.Wait();
				}
				Thread used = null;
				// Records the thread that refreshes the list, to prove the add from the other
				// thread ran on this one.
				objects.SelectedIndexChanged += (s, e) => used = Thread.CurrentThread;
				Assert.Equal(spyWindow, Ui.Pump(() => launcher.AddObject(window)));
				// Closing through Invoke on the form's own thread ends that thread's
				// Application.Run.
				other.Invoke(new MethodInvoker(other.Close));
				Assert.Same(Thread.CurrentThread, used);
				Assert.Equal(3, objects.Items.Count);

				spy.Close();
				Assert.Null(RemoteSpyLauncher.spy);
			});
		}

		[Fact]
		public void Listening_records_a_click_in_the_window_and_Fire_raises_it_again()
		{
			Ui.Run(() =>
			{
				int clicks = 0;
				Button button = new Button();
				button.Click += (s, e) => clicks++;
				Ui.Show(button);
				DotNetSpy.DotNetSpy spy = new DotNetSpy.DotNetSpy();
				spy.Show();
				spy.AddControl(button);
				CheckedListBox events = Ui.Find<CheckedListBox>(spy, "EventsList");
				Assert.False(events.GetItemChecked(events.Items.IndexOf("Paint")));

				CheckBox listen = Ui.Find<CheckBox>(spy, "Listen");
				listen.Checked = true;
				button.PerformClick();
				listen.Checked = false;
				ListView recorded = Ui.Find<ListView>(spy, "RecordedEvents");
				Assert.Equal("Click", recorded.Items[0].Text);
				Assert.Equal("EventArgs", recorded.Items[0].SubItems[1].Text);

				recorded.Items[0].Selected = true;
				Button fire = Ui.Find<Button>(spy, "FireEvents");
				fire.PerformClick();
				// One click from PerformClick and one from firing the recorded row.
				Assert.Equal(2, clicks);

				// Firing while listening records the click once, and listening goes on until stopped.
				listen.Checked = true;
				fire.PerformClick();
				button.PerformClick();
				listen.Checked = false;
				button.PerformClick();
				// Clicks: 2, then firing makes 3, a click while listening makes 4, and a click
				// after stopping makes 5. Rows: the first, the fired click and the listened click
				// make 3; the last click is not recorded.
				Assert.Equal(5, clicks);
				Assert.Equal(3, recorded.Items.Count);

				Ui.Find<Button>(spy, "RemoveEvents").PerformClick();
				// Row 0 is still selected from before, so exactly one row goes.
				Assert.Equal(2, recorded.Items.Count);
			});
		}
	}
}
