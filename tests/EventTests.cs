/*
 * Two tests run a button with a click counter, one through EViewer's Start, Stop, ClearAll,
 * SelectAll and Fire buttons and its RaisedList log, the other directly on SpyObjectData. Both
 * check that a click is logged only while listening and while its event is chosen, and that firing
 * a logged click raises it on the button again.
 */
using System.Windows.Forms;
using Dorvevia.Qtp.Utils;
using Dorvevia.QTP.Helpers;
using Xunit;

namespace MngSpy.Tests
{
	public class EventTests
	{
		[Fact]
		public void EViewer_logs_ticked_events_while_listening_and_fires_them_again()
		{
			Ui.Run(() =>
			{
				int clicks = 0;
				Button button = new Button();
				button.Click += (s, e) => clicks++;
				Ui.Show(button);
				EViewer viewer = new EViewer();
				viewer.SourceHandle = button.Handle.ToInt32();
				viewer.Show();
				ListView log = Ui.Find<ListView>(viewer, "RaisedList");

				Ui.Find<Button>(viewer, "Start").PerformClick();
				button.PerformClick();
				Assert.Single(log.Items);
				Assert.Equal("Click", log.Items[0].Text);
				Assert.Equal("System.EventArgs", log.Items[0].SubItems[1].Text);

				Ui.Find<Button>(viewer, "ClearAll").PerformClick();
				button.PerformClick();
				Ui.Find<Button>(viewer, "SelectAll").PerformClick();
				Ui.Find<Button>(viewer, "Stop").PerformClick();
				button.PerformClick();
				// The click after ClearAll had no event ticked, and the one after Stop came when
				// nothing was listening.
				Assert.Single(log.Items);

				log.Items[0].Selected = true;
				Ui.Find<Button>(viewer, "Fire").PerformClick();
				// Three PerformClick calls plus the fired click.
				Assert.Equal(4, clicks);
			});
		}

		[Fact]
		public void SpyObjectData_records_selected_events_while_listening_and_fires_them_again()
		{
			Ui.Run(() =>
			{
				int clicks = 0;
				Button button = new Button();
				button.Click += (s, e) => clicks++;
				Ui.Show(button);
				SpyObjectData data = new SpyObjectData(button, null);
				// Paint is not selected at first.
				Assert.False(data.EventIsSelected("Paint"));

				data.StartListening();
				button.PerformClick();
				data.ChangeEventSelection("Click", false);
				button.PerformClick();
				data.ChangeEventSelection("Click", true);
				data.StopListening();
				button.PerformClick();
				// Of three clicks only the first is kept: the second came with Click unselected,
				// the third after StopListening.
				Assert.Single(data.Events);
				Assert.Equal("Click", ((EventData)data.Events[0]).Name);

				data.FireEvents(data.Events);
				Assert.Equal(4, clicks);
				// The fired click is not recorded because listening has stopped.
				Assert.Single(data.Events);
			});
		}
	}
}
