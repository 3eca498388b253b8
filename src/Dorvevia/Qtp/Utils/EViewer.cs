/*
 * Shows the events of a source object and records each one as it is raised. The source can be set
 * directly or through a window handle. Start_Click builds a ViewerEventBridge whose target is this
 * form, and the bridge calls OnEvent. OnEvent adds a row to RaisedList and a StoredEventInfo to
 * EventsInfo in the same order, so a row index is also an index into EventsInfo. Picking a row
 * shows its argument in ArgsGrid, and Fire replays the stored argument against the sending control
 * through the bridge. Source must be set before Start is pressed, since the bridge connects to
 * _Source.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;
using System.ComponentModel.Design;
using MngSpy;
using Dorvevia.QTP.Agent;


namespace Dorvevia.Qtp.Utils
{
	internal class ViewerEventBridge : EventBridge
	{
		internal IEventViewer target;

		internal ViewerEventBridge()
		{

		}

		/// <summary>
		/// Passes every bridged event to target, so target must be assigned before listening
		/// starts, as Start_Click does.
		/// </summary>
		public override void InvokeTarget(string EventName, object sender , object e)
		{
			target.OnEvent(EventName, sender, e);
		}

		/// <summary>
		/// When CreateArgs is false, no new arguments are built: args[0] is handed to each delegate
		/// on the source event as it is.
		/// </summary>
		protected override void RaiseEvent(Object EventSrc, 
			 string EventName, 
			 object[] args,
			 bool CreateArgs) 
		{
			if(CreateArgs)
				base.RaiseEvent(EventSrc , EventName , args , CreateArgs);
			else 
			{
				// retrieve the EventInfo coresponding to the passed EventName
				EventInfo evInfo= EventSrc.GetType().GetEvent(EventName);
						
				if (evInfo==null) return;

				Delegate RqDeleg = null;
			
				// find the delegate that calls the passed EventName
				Type TS = m_Bridge.GetType();
				// Reads the field named EventHandlers from m_Bridge by reflection; its entries are
				// taken to line up index by index with m_EventInfos.
				ArrayList ALst=(ArrayList)TS.InvokeMember("EventHandlers" , 
					BindingFlags.GetField , null , m_Bridge , null);

				int iIdx;

				for (iIdx = 0 ; iIdx < m_EventInfos.Count;iIdx++) 
				{
					if (m_EventInfos[iIdx].Equals(evInfo)) 
					{
						RqDeleg=(Delegate)ALst[iIdx];
						break;
					}
				}
			
				// The event was never subscribed through the bridge, so there is nothing to raise.
				if (RqDeleg == null) return;

				// adjust the order of the delegate chain
				// so the delegate that wraps the passed EventName will be the last one
				ChangeDelegateOrder(evInfo , EventSrc , RqDeleg);

				// Read only after the delegate chain has been reordered; nothing is raised if the
				// list is missing, empty or starts with a null entry.
				Delegate[] allDelegates = LastEventInvocationList;

				if (allDelegates == null) return;
				if (allDelegates.Length == 0) return;

				if (allDelegates[0] == null) return;

				// Handlers take the usual (sender, argument) pair, so only the first element of
				// args is used.
				object [] inputs = { EventSrc, args[0]};
				
				for (iIdx = 0; iIdx<allDelegates.Length; iIdx++) 
				{
					Delegate Dlgt = allDelegates[iIdx];
		
					if (Dlgt != null) 
					{
						// Exceptions are swallowed per handler, so one failing handler does not
						// stop the rest of the loop.
						try 
						{
							// raise the original event
							Dlgt.DynamicInvoke(inputs);			
						}
						catch (Exception) {}						
					}
				}
			}
		}
	
	}

	public class EViewer : System.Windows.Forms.Form , IEventViewer
	{
		/// <summary>
		/// True between Start_Click and Stop_Click; OnClosing checks it before calling StopListen.
		/// </summary>
		private bool _listening = false;

		/// <summary>
		/// TickCount and SearchEventName drive the type-to-search in the Events list.
		/// </summary>
		private int TickCount;
		private string SearchEventName;

		private System.Windows.Forms.CheckedListBox Events;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button SelectAll;
		private System.Windows.Forms.Button ClearAll;
		private System.Windows.Forms.Button Stop;
		private System.Windows.Forms.Button Start;
		private System.Windows.Forms.PropertyGrid PropGrid;
		private ViewerEventBridge bridge;
		private System.Windows.Forms.ListView RaisedList;
		private System.Windows.Forms.ColumnHeader EventName;
		private System.Windows.Forms.ColumnHeader ArgType;
		private System.Windows.Forms.Button EraseList;
		/// <summary>
		/// Holds one StoredEventInfo per RaisedList row, in the same order.
		/// </summary>
		private System.Collections.ArrayList EventsInfo;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabPage1;
		private System.Windows.Forms.TabPage tabPage2;
		private System.Windows.Forms.PropertyGrid ArgsGrid;
		private System.Windows.Forms.Button Fire;
		protected object _Source;

		private System.ComponentModel.Container components = null;

		public EViewer()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			EventsInfo = new ArrayList();
			// The key handlers mark the key handled, which replaces the list's own key handling.
			Events.KeyPress +=new KeyPressEventHandler( Events_KeyPress  );
			Events.KeyDown  +=new KeyEventHandler( Events_KeyDown  );
			Events.KeyUp  +=new KeyEventHandler( Events_KeyUp  );
			SearchEventName = "";
			TickCount = Environment.TickCount;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.Events = new System.Windows.Forms.CheckedListBox();
			this.label1 = new System.Windows.Forms.Label();
			this.SelectAll = new System.Windows.Forms.Button();
			this.ClearAll = new System.Windows.Forms.Button();
			this.PropGrid = new System.Windows.Forms.PropertyGrid();
			this.Stop = new System.Windows.Forms.Button();
			this.Start = new System.Windows.Forms.Button();
			this.RaisedList = new System.Windows.Forms.ListView();
			this.EventName = new System.Windows.Forms.ColumnHeader();
			this.ArgType = new System.Windows.Forms.ColumnHeader();
			this.EraseList = new System.Windows.Forms.Button();
			this.label3 = new System.Windows.Forms.Label();
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.ArgsGrid = new System.Windows.Forms.PropertyGrid();
			this.Fire = new System.Windows.Forms.Button();
			this.tabControl1.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.tabPage2.SuspendLayout();
			this.SuspendLayout();
			// 
			// Events
			// 
			this.Events.CheckOnClick = true;
			this.Events.HorizontalScrollbar = true;
			this.Events.Location = new System.Drawing.Point(16, 40);
			this.Events.Name = "Events";
			this.Events.Size = new System.Drawing.Size(144, 274);
			this.Events.Sorted = true;
			this.Events.TabIndex = 1;
			// 
			// label1
			// 
			this.label1.BackColor = System.Drawing.SystemColors.Info;
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label1.Location = new System.Drawing.Point(16, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(144, 23);
			this.label1.TabIndex = 2;
			this.label1.Text = "Supported Events";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// SelectAll
			// 
			this.SelectAll.Location = new System.Drawing.Point(16, 320);
			this.SelectAll.Name = "SelectAll";
			this.SelectAll.Size = new System.Drawing.Size(64, 24);
			this.SelectAll.TabIndex = 3;
			this.SelectAll.Text = "Select All";
			this.SelectAll.Click += new System.EventHandler(this.SelectAll_Click);
			// 
			// ClearAll
			// 
			this.ClearAll.Location = new System.Drawing.Point(96, 320);
			this.ClearAll.Name = "ClearAll";
			this.ClearAll.Size = new System.Drawing.Size(64, 24);
			this.ClearAll.TabIndex = 4;
			this.ClearAll.Text = "Clear  All";
			this.ClearAll.Click += new System.EventHandler(this.ClearAll_Click);
			// 
			// PropGrid
			// 
			this.PropGrid.CommandsBackColor = System.Drawing.SystemColors.InactiveCaptionText;
			this.PropGrid.CommandsVisibleIfAvailable = true;
			this.PropGrid.Cursor = System.Windows.Forms.Cursors.HSplit;
			this.PropGrid.HelpVisible = false;
			this.PropGrid.LargeButtons = false;
			this.PropGrid.LineColor = System.Drawing.SystemColors.ScrollBar;
			this.PropGrid.Location = new System.Drawing.Point(0, 8);
			this.PropGrid.Name = "PropGrid";
			this.PropGrid.Size = new System.Drawing.Size(192, 296);
			this.PropGrid.TabIndex = 5;
			this.PropGrid.Text = "ArgsGrid";
			this.PropGrid.ToolbarVisible = false;
			this.PropGrid.ViewBackColor = System.Drawing.SystemColors.Window;
			this.PropGrid.ViewForeColor = System.Drawing.SystemColors.WindowText;
			// 
			// Stop
			// 
			this.Stop.Enabled = false;
			this.Stop.Location = new System.Drawing.Point(624, 88);
			this.Stop.Name = "Stop";
			this.Stop.Size = new System.Drawing.Size(88, 32);
			this.Stop.TabIndex = 9;
			this.Stop.Text = "Stop Listen";
			this.Stop.Click += new System.EventHandler(this.Stop_Click);
			// 
			// Start
			// 
			this.Start.Location = new System.Drawing.Point(624, 48);
			this.Start.Name = "Start";
			this.Start.Size = new System.Drawing.Size(88, 32);
			this.Start.TabIndex = 10;
			this.Start.Text = "Start Listen";
			this.Start.Click += new System.EventHandler(this.Start_Click);
			// 
			// RaisedList
			// 
			this.RaisedList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						 this.EventName,
																						 this.ArgType});
			this.RaisedList.FullRowSelect = true;
			this.RaisedList.Location = new System.Drawing.Point(168, 40);
			this.RaisedList.Name = "RaisedList";
			this.RaisedList.Size = new System.Drawing.Size(232, 304);
			this.RaisedList.TabIndex = 11;
			this.RaisedList.View = System.Windows.Forms.View.Details;
			this.RaisedList.SelectedIndexChanged += new System.EventHandler(this.RaisedList_SelectedIndexChanged);
			this.RaisedList.MouseUp += new System.Windows.Forms.MouseEventHandler(this.RaisedList_MouseUp);
			// 
			// EventName
			// 
			this.EventName.Text = "Event Name";
			this.EventName.Width = 98;
			// 
			// ArgType
			// 
			this.ArgType.Text = "Argument Type";
			this.ArgType.Width = 273;
			// 
			// EraseList
			// 
			this.EraseList.Location = new System.Drawing.Point(624, 128);
			this.EraseList.Name = "EraseList";
			this.EraseList.Size = new System.Drawing.Size(88, 32);
			this.EraseList.TabIndex = 12;
			this.EraseList.Text = "Clear Fired Events List";
			this.EraseList.Click += new System.EventHandler(this.EraseList_Click);
			// 
			// label3
			// 
			this.label3.BackColor = System.Drawing.SystemColors.Info;
			this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label3.Location = new System.Drawing.Point(168, 8);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(232, 23);
			this.label3.TabIndex = 13;
			this.label3.Text = "Fired Events";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.Add(this.tabPage1);
			this.tabControl1.Controls.Add(this.tabPage2);
			this.tabControl1.Location = new System.Drawing.Point(416, 8);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(200, 336);
			this.tabControl1.TabIndex = 15;
			this.tabControl1.SelectedIndexChanged += new System.EventHandler(this.tabControl1_SelectedIndexChanged);
			// 
			// tabPage1
			// 
			this.tabPage1.BackColor = System.Drawing.SystemColors.Control;
			this.tabPage1.Controls.Add(this.PropGrid);
			this.tabPage1.Location = new System.Drawing.Point(4, 22);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Size = new System.Drawing.Size(192, 310);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "Event Source";
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.Add(this.ArgsGrid);
			this.tabPage2.Location = new System.Drawing.Point(4, 22);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Size = new System.Drawing.Size(192, 310);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "Event Arg";
			// 
			// ArgsGrid
			// 
			this.ArgsGrid.CommandsVisibleIfAvailable = true;
			this.ArgsGrid.HelpVisible = false;
			this.ArgsGrid.LargeButtons = false;
			this.ArgsGrid.LineColor = System.Drawing.SystemColors.ScrollBar;
			this.ArgsGrid.Location = new System.Drawing.Point(0, 8);
			this.ArgsGrid.Name = "ArgsGrid";
			this.ArgsGrid.PropertySort = System.Windows.Forms.PropertySort.Alphabetical;
			this.ArgsGrid.Size = new System.Drawing.Size(192, 304);
			this.ArgsGrid.TabIndex = 0;
			this.ArgsGrid.Text = "ArgsGrid";
			this.ArgsGrid.ToolbarVisible = false;
			this.ArgsGrid.ViewBackColor = System.Drawing.SystemColors.Window;
			this.ArgsGrid.ViewForeColor = System.Drawing.SystemColors.WindowText;
			// 
			// Fire
			// 
			this.Fire.Location = new System.Drawing.Point(624, 168);
			this.Fire.Name = "Fire";
			this.Fire.Size = new System.Drawing.Size(88, 32);
			this.Fire.TabIndex = 16;
			this.Fire.Text = "Fire Selected Event";
			this.Fire.Click += new System.EventHandler(this.Fire_Click);
			// 
			// EViewer
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.SystemColors.InactiveCaptionText;
			this.ClientSize = new System.Drawing.Size(712, 351);
			this.Controls.Add(this.Fire);
			this.Controls.Add(this.tabControl1);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.EraseList);
			this.Controls.Add(this.RaisedList);
			this.Controls.Add(this.Start);
			this.Controls.Add(this.Stop);
			this.Controls.Add(this.ClearAll);
			this.Controls.Add(this.SelectAll);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.Events);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Name = "EViewer";
			this.Text = "Dorvevia Events Viewer";
			this.tabControl1.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.tabPage2.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		public int SourceHandle
		{
			set
			{
				IntPtr sourceHwnd= new IntPtr(value);
				// Turns the handle into the managed Control that owns it and sets it through
				// Source.
				Source = Control.FromHandle(sourceHwnd);
			}
		}

		private void SelectAll_Click(object sender, System.EventArgs e)
		{
			int itemsCount = Events.Items.Count;

			for(int i = 0 ; i < itemsCount ; i++)
				Events.SetItemChecked(i , true);
		}

		private void ClearAll_Click(object sender, System.EventArgs e)
		{
			int itemsCount = Events.Items.Count;

			for(int i = 0 ; i < itemsCount ; i++)
				Events.SetItemChecked(i , false);
		}

		/// <summary>
		/// A new bridge is created on each start, and it subscribes to every listed event whether
		/// checked or not; unchecked events are filtered out later in OnEvent.
		/// </summary>
		private void Start_Click(object sender, System.EventArgs e)
		{
			 bridge= new ViewerEventBridge();
			 bridge.target = this;
			 bridge.SetConnection(_Source , this);

			foreach(object ev in Events.Items)
			{
				string EventName = ev.ToString();
				bridge.AddEventHandlerByName(EventName , "OnEvent");
			}

			Stop.Enabled = true;
			Start.Enabled = false;

			bridge.StartListen();
			_listening = true;
		}

		public object Source
		{
			set
			{
				_Source = value;
				// Each assignment lists the new source's events in place of the old ones.
				Events.Items.Clear();
				// Adds the public events of the runtime type, each one checked by default.
				EventInfo[] evts = _Source.GetType().GetEvents();
				
				
				foreach(EventInfo eV in evts)
				{
					int indx = Events.Items.Add(eV.Name);
					Events.SetItemChecked(indx , true);
				}

				// set the source for the props grid
				PropGrid.SelectedObject = new Wrapper(_Source);
			}
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			if(_listening)
				bridge.StopListen();
			_listening = false;

			base.OnClosing (e);
		}

		public void OnEvent(string name, object Sender , object args)
		{
			// The first two characters of name are dropped before the match, so a name such as
			// "xxClick" matches the list entry "Click".
			int indx = Events.FindStringExact(name.Substring(2));

			if(indx == -1)
				return;

			// Unchecked events are received but not recorded.
			if(!Events.GetItemChecked(indx))
				return;

			string[] subItems = new string[2];
			subItems[0] = name.Substring(2);
			subItems[1] = args.GetType().FullName;

			ListViewItem newItem = new ListViewItem(subItems);
			RaisedList.Items.Add(newItem);

			// Added right after the row, which keeps the row index and the EventsInfo index equal.
			StoredEventInfo sInf = new StoredEventInfo();
			sInf.Sender = Sender;
			sInf.args = args;
			EventsInfo.Add(sInf);

			RaisedList.EnsureVisible(RaisedList.Items.Count - 1);
		}

		private void Stop_Click(object sender, System.EventArgs e)
		{
		
			Stop.Enabled = false;
			Start.Enabled = true;
			bridge.StopListen();
			_listening = false;
		}

		private void EraseList_Click(object sender, System.EventArgs e)
		{
			RaisedList.Items.Clear();
			EventsInfo.Clear();
			
			//reset the grids
			PropGrid.SelectedObject = new Wrapper(_Source);
		}

		private void RaisedList_SelectedIndexChanged(
			object sender, 
			System.EventArgs e)
		{
		}

		private void RaisedList_MouseUp(
			object sender, 
			System.Windows.Forms.MouseEventArgs e)
		{
			// selected a new ListViewItem, update grid item property
			ListView list = (ListView)sender;

			int Indx;

			// With no selection, index 0 is used, so the first recorded event is shown.
			if(list.SelectedItems.Count == 0)
				Indx = 0;
			else
				Indx = list.SelectedItems[0].Index;

			if(list.Items.Count == 0)
				return;

			
			StoredEventInfo evInfo = (StoredEventInfo)EventsInfo[Indx];

			ArgsGrid.SelectedObject = new Wrapper(evInfo.args);
		}

		

		private void Events_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			int aftick = Environment.TickCount;

			// Keys typed within 800 ms of each other build up a prefix; a longer gap starts a new
			// one. For example, "C" then "l" 300 ms apart searches "Cl".
			if((aftick - TickCount) > 800)
			{
				SearchEventName = e.KeyChar.ToString();
			}
			else
				SearchEventName += e.KeyChar;

			TickCount = aftick;

			int indx = Events.FindString(SearchEventName);

			if(indx >= 0)
				Events.SelectedIndex = indx;
			
			// Marking the key handled blocks the list's own one-letter jump, so it does not
			// override the prefix search.
			e.Handled = true;
		}

		private void Events_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			e.Handled = true;
		}

		private void Events_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			e.Handled = true;
		}

		private void ViewArgs_CheckedChanged(object sender, System.EventArgs e)
		{
			RaisedList_MouseUp(RaisedList , null);
		}

		private void tabControl1_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Changing tabs refreshes ArgsGrid from the current selection.
			RaisedList_MouseUp(RaisedList , null);
			
		}

		private void Fire_Click(object sender, System.EventArgs e)
		{
			bool started = false;

			// check whether any event has been selected
			if(RaisedList.SelectedItems.Count == 0)
				return;

			// start the bridge
			if(!_listening)
			{
				this.Start_Click(null , null);
				started = true;
			}

			// get the event info
			int i = RaisedList.SelectedItems[0].Index;
			StoredEventInfo evInfo = (StoredEventInfo)EventsInfo[i];
			
			// Fire the event
			if(evInfo.Sender is Control)// if the event is raised from a Control
			{
				Control SenderControl = (Control)evInfo.Sender;

				string EventName = RaisedList.SelectedItems[0].Text;

				bridge.FireEventWithArg(SenderControl.Handle.ToInt32() , EventName , evInfo.args);
			}

			// stop the bridge
			if(started)
				this.Stop_Click(null,null);
		}
	}

	/// <summary>
	/// Holds the sender and argument of one recorded event, for display and replay.
	/// </summary>
	internal class StoredEventInfo
	{
		internal object Sender;
		internal object args;

		internal StoredEventInfo()
		{

		}
	}

}
