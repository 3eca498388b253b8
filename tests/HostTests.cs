/*
 * Tests the host side. SpyShower hands its rack back unchanged, ShowSpy returns only after the spy
 * window it shows is closed, and SpyManager.SelectObject, reached through a remoting proxy, adds
 * the control under the pointer to the shared window or returns 0 when the pointer is over no
 * window.
 */
using System;
using System.Drawing;
using System.Runtime.Remoting;
using System.Windows.Forms;
using ObjectSelectionLib;
using Xunit;

namespace MngSpy.Tests
{
	public class HostTests
	{
		class Rack : IObjectRack
		{
		}

		[Fact]
		public void ShowSpy_opens_the_spy_window_and_the_rack_is_handed_on()
		{
			Ui.Run(() =>
			{
				SpyShower shower = new SpyShower();
				IObjectRack rack = new Rack(), back;
				shower.SetRack(rack);
				shower.GetRack(out back);
				Assert.Same(rack, back);

				Form shown = null;
				EventHandler close = (s, e) =>
				{
					foreach (Form form in Application.OpenForms)
						if (form is DotNetSpy.DotNetSpy && form.Visible)
							shown = form;
					if (shown != null)
						shown.Close();
				};
				// ShowSpy returns only once its window is closed, so an Idle handler finds the
				// visible spy window and closes it.
				Application.Idle += close;
				((IDotNetSpy)shower).ShowSpy();
				Application.Idle -= close;
				Assert.True(shown.IsDisposed);
			});
		}

		[Fact]
		public void SelectObject_adds_the_pointed_button_to_the_shared_spy_window()
		{
			Ui.Run(() =>
			{
				new SpyShower();
				Button button = new Button();
				Form form = Ui.Show(button);
				// Five pixels inside the button, so the pointing selection walks down to the
				// button as the deepest child under the pointer.
				Cursor.Position = button.PointToScreen(new Point(5, 5));

				SpyManager manager = SpyManager.Instance();
				Assert.True(RemotingServices.IsTransparentProxy(manager));
				int spyWindow = Ui.Pump(() => manager.SelectObject(form.Handle.ToInt32()));

				Assert.Equal(RemoteSpyLauncher.spy.Handle.ToInt32(), spyWindow);
				Assert.Equal(button.ToString(), Ui.Find<ListBox>(RemoteSpyLauncher.spy, "Objects").SelectedItem);
			});
		}

		[Fact]
		public void SelectObject_with_the_pointer_over_no_window_returns_0()
		{
			Ui.Run(() =>
			{
				new SpyShower();
				Rectangle screen = Screen.PrimaryScreen.Bounds;
				// The bottom-right pixel of the primary screen is taken to have no open form on
				// it, so the pointing selection throws and SelectObject gives 0 without opening a
				// window.
				Cursor.Position = new Point(screen.Right - 1, screen.Bottom - 1);

				SpyManager manager = SpyManager.Instance();
				Assert.Equal(0, Ui.Pump(() => manager.SelectObject(0)));
				Assert.Null(RemoteSpyLauncher.spy);
			});
		}
	}
}
