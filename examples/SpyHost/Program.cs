using System;
using System.Windows.Forms;
using Dorvevia.Qtp.Utils;
using MngSpy;

namespace SpyHost
{
	/// <summary>
	/// Does the host's part: shows a sample application under test and opens the add-in on it.
	/// With no argument the spy window, with "spy" the Spy window on the sample window, with
	/// "events" the events viewer on the sample's button.
	/// </summary>
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			Form sample = new Form();
			sample.Text = "Sample application";
			sample.StartPosition = FormStartPosition.Manual;
			sample.SetBounds(40, 600, 300, 260);
			Button button = new Button();
			button.SetBounds(10, 10, 120, 30);
			button.Text = "Press me";
			TextBox text = new TextBox();
			text.SetBounds(10, 50, 260, 24);
			text.Text = "Some text";
			ListBox list = new ListBox();
			list.SetBounds(10, 84, 260, 120);
			list.Items.AddRange(new object[]{"First", "Second", "Third"});
			sample.Controls.AddRange(new Control[]{button, text, list});
			sample.Show();

			string mode = args.Length > 0 ? args[0] : "";
			if (mode == "spy")
				new Spy().SetControl(sample.Handle.ToInt32());
			else if (mode == "events")
			{
				EViewer viewer = new EViewer();
				viewer.SourceHandle = button.Handle.ToInt32();
				viewer.Show();
			}
			else
				((IDotNetSpy)new SpyShower()).ShowSpy();

			Application.Run(sample);
		}
	}
}
