using System.Linq;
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
				Assert.Equal(spyWindow, launcher.AddObject(text.Handle.ToInt32()));
				Assert.Equal(spyWindow, launcher.AddObject(button.Handle.ToInt32()));
				DotNetSpy.DotNetSpy spy = RemoteSpyLauncher.spy;
				Assert.Equal(spyWindow, spy.Handle.ToInt32());
				ListBox objects = Ui.Find<ListBox>(spy, "Objects");
				Assert.Equal(new object[]{button.ToString(), text.ToString()}, objects.Items.Cast<object>());
				Assert.Equal(0, objects.SelectedIndex);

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
				Ui.Find<Button>(spy, "FireEvents").PerformClick();
				Assert.Equal(2, clicks);
				Ui.Find<Button>(spy, "RemoveEvents").PerformClick();
				Assert.Empty(recorded.Items);
			});
		}
	}
}
