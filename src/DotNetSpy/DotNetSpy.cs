/*
 * Keeps one SpyObjectData per listed object in objectsData, parallel to the Objects list, and
 * every handler reaches the current entry through Selected, which reads the list's selected index.
 * Choosing an object rebuilds the property grid, the events checklist, the Listen box and the
 * recorded rows from that entry's stored state, so switching between objects keeps each one's
 * choices and record. Recorded rows carry their EventData as the tag, so Remove, Fire and the
 * argument grid all act on the entry's own objects. Picking an object calls
 * SpyManager.SelectObject on a pool thread, and the select button follows the manager's existence
 * through a notifier that OnClosed disposes.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Dorvevia.QTP.Helpers;
using MngSpy;

namespace DotNetSpy
{
	/// <summary>
	/// The spy window: the objects spied on, each with its properties and its events, which can be
	/// chosen, listened to, recorded, removed, cleared and fired again.
	/// </summary>
	public class DotNetSpy : System.Windows.Forms.Form, IEventReceiver
	{
		private System.Windows.Forms.Button SelectButton;
		private System.Windows.Forms.ListBox Objects;
		private System.Windows.Forms.CheckedListBox EventsList;
		private System.Windows.Forms.CheckBox Listen;
		private System.Windows.Forms.PropertyGrid Properties;
		private System.Windows.Forms.ListView RecordedEvents;
		private System.Windows.Forms.ColumnHeader EventName;
		private System.Windows.Forms.ColumnHeader ArgType;
		private System.Windows.Forms.Button RemoveEvents;
		private System.Windows.Forms.Button ClearEvents;
		private System.Windows.Forms.Button FireEvents;
		private System.Windows.Forms.PropertyGrid ArgGrid;

		/// <summary>
		/// One SpyObjectData for each entry of Objects, at the same index.
		/// </summary>
		private ArrayList objectsData = new ArrayList();
		/// <summary>
		/// Kept only so OnClosed can dispose it and end the existence callbacks to this window.
		/// </summary>
		private IDisposable notifier;

		public DotNetSpy()
		{
			InitializeComponent();

			// Objects can be selected only while the manager's URL file exists.
			SelectButton.Enabled = SpyManager.Exists;
			notifier = SpyManager.GetNotifier(new SpyManager.QtpExistenceStateDelegate(ManagerExistenceChanged));
		}

		#region Layout
		private void InitializeComponent()
		{
			this.SelectButton = new System.Windows.Forms.Button();
			this.Objects = new System.Windows.Forms.ListBox();
			this.EventsList = new System.Windows.Forms.CheckedListBox();
			this.Listen = new System.Windows.Forms.CheckBox();
			this.Properties = new System.Windows.Forms.PropertyGrid();
			this.RecordedEvents = new System.Windows.Forms.ListView();
			this.EventName = new System.Windows.Forms.ColumnHeader();
			this.ArgType = new System.Windows.Forms.ColumnHeader();
			this.RemoveEvents = new System.Windows.Forms.Button();
			this.ClearEvents = new System.Windows.Forms.Button();
			this.FireEvents = new System.Windows.Forms.Button();
			this.ArgGrid = new System.Windows.Forms.PropertyGrid();
			this.SuspendLayout();
			// 
			// SelectButton
			// 
			this.SelectButton.Location = new System.Drawing.Point(8, 8);
			this.SelectButton.Name = "SelectButton";
			this.SelectButton.Size = new System.Drawing.Size(120, 28);
			this.SelectButton.Text = "Select object";
			this.SelectButton.Click += new System.EventHandler(this.SelectButton_Click);
			// 
			// Objects
			// 
			this.Objects.HorizontalScrollbar = true;
			this.Objects.Location = new System.Drawing.Point(8, 44);
			this.Objects.Name = "Objects";
			this.Objects.Size = new System.Drawing.Size(220, 180);
			this.Objects.SelectedIndexChanged += new System.EventHandler(this.Objects_SelectedIndexChanged);
			// 
			// EventsList
			// 
			this.EventsList.CheckOnClick = true;
			this.EventsList.Location = new System.Drawing.Point(8, 232);
			this.EventsList.Name = "EventsList";
			this.EventsList.Size = new System.Drawing.Size(220, 244);
			this.EventsList.Sorted = true;
			this.EventsList.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.EventsList_ItemCheck);
			// 
			// Listen
			// 
			this.Listen.Enabled = false;
			this.Listen.Location = new System.Drawing.Point(8, 484);
			this.Listen.Name = "Listen";
			this.Listen.Size = new System.Drawing.Size(220, 24);
			this.Listen.Text = "Listen";
			this.Listen.CheckedChanged += new System.EventHandler(this.Listen_CheckedChanged);
			// 
			// Properties
			// 
			this.Properties.Location = new System.Drawing.Point(236, 8);
			this.Properties.Name = "Properties";
			this.Properties.Size = new System.Drawing.Size(320, 500);
			this.Properties.SelectedGridItemChanged += new System.Windows.Forms.SelectedGridItemChangedEventHandler(this.Properties_SelectedGridItemChanged);
			// 
			// RecordedEvents
			// 
			this.RecordedEvents.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																							 this.EventName,
																							 this.ArgType});
			this.RecordedEvents.FullRowSelect = true;
			this.RecordedEvents.Location = new System.Drawing.Point(564, 8);
			this.RecordedEvents.Name = "RecordedEvents";
			this.RecordedEvents.Size = new System.Drawing.Size(328, 240);
			this.RecordedEvents.View = System.Windows.Forms.View.Details;
			this.RecordedEvents.SelectedIndexChanged += new System.EventHandler(this.RecordedEvents_SelectedIndexChanged);
			// 
			// EventName
			// 
			this.EventName.Text = "Event Name";
			this.EventName.Width = 120;
			// 
			// ArgType
			// 
			this.ArgType.Text = "Argument Type";
			this.ArgType.Width = 200;
			// 
			// RemoveEvents
			// 
			this.RemoveEvents.Enabled = false;
			this.RemoveEvents.Location = new System.Drawing.Point(564, 256);
			this.RemoveEvents.Name = "RemoveEvents";
			this.RemoveEvents.Size = new System.Drawing.Size(100, 28);
			this.RemoveEvents.Text = "Remove";
			this.RemoveEvents.Click += new System.EventHandler(this.RemoveEvents_Click);
			// 
			// ClearEvents
			// 
			this.ClearEvents.Enabled = false;
			this.ClearEvents.Location = new System.Drawing.Point(678, 256);
			this.ClearEvents.Name = "ClearEvents";
			this.ClearEvents.Size = new System.Drawing.Size(100, 28);
			this.ClearEvents.Text = "Clear";
			this.ClearEvents.Click += new System.EventHandler(this.ClearEvents_Click);
			// 
			// FireEvents
			// 
			this.FireEvents.Enabled = false;
			this.FireEvents.Location = new System.Drawing.Point(792, 256);
			this.FireEvents.Name = "FireEvents";
			this.FireEvents.Size = new System.Drawing.Size(100, 28);
			this.FireEvents.Text = "Fire";
			this.FireEvents.Click += new System.EventHandler(this.FireEvents_Click);
			// 
			// ArgGrid
			// 
			this.ArgGrid.HelpVisible = false;
			this.ArgGrid.Location = new System.Drawing.Point(564, 292);
			this.ArgGrid.Name = "ArgGrid";
			this.ArgGrid.PropertySort = System.Windows.Forms.PropertySort.Alphabetical;
			this.ArgGrid.Size = new System.Drawing.Size(328, 216);
			this.ArgGrid.ToolbarVisible = false;
			// 
			// DotNetSpy
			// 
			this.ClientSize = new System.Drawing.Size(900, 516);
			this.Controls.Add(this.SelectButton);
			this.Controls.Add(this.Objects);
			this.Controls.Add(this.EventsList);
			this.Controls.Add(this.Listen);
			this.Controls.Add(this.Properties);
			this.Controls.Add(this.RecordedEvents);
			this.Controls.Add(this.RemoveEvents);
			this.Controls.Add(this.ClearEvents);
			this.Controls.Add(this.FireEvents);
			this.Controls.Add(this.ArgGrid);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Name = "DotNetSpy";
			this.Text = ".NET Spy";
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// Adds the object unless it is held already, and selects it.
		/// </summary>
		public void AddControl(object obj)
		{
			// Matches by EqualsObj rather than by reference; when nothing matches, index stops at
			// Count, which is where the new entry is appended. With two objects held and a new
			// third one, index ends at 2, the entry goes in at 2, and index 2 is selected.
			int index = 0;
			while (index < objectsData.Count && !((SpyObjectData)objectsData[index]).EqualsObj(obj))
				index++;

			if (index == objectsData.Count)
			{
				objectsData.Add(new SpyObjectData(obj, this));
				Objects.Items.Add(obj.ToString());
			}
			// When the index changes, this raises Objects_SelectedIndexChanged, which fills every
			// view from the entry.
			Objects.SelectedIndex = index;
		}

		/// <summary>
		/// Records an event of the selected object; the tag is its EventData.
		/// </summary>
		public void OnEvent(string name, string argType, object tag)
		{
			// The tag keeps the EventData so that Remove, Fire and the argument grid can reach it
			// from the row.
			ListViewItem item = new ListViewItem(new string[]{name, argType});
			item.Tag = tag;
			RecordedEvents.Items.Add(item);
		}

		protected override void OnClosed(EventArgs e)
		{
			notifier.Dispose();
			// Each entry still listening is stopped before the window goes away.
			foreach (SpyObjectData data in objectsData)
			{
				if (data.InListenMode)
					data.StopListening();
			}

			// The next object added through RemoteSpyLauncher opens a new window.
			if (RemoteSpyLauncher.spy == this)
				RemoteSpyLauncher.spy = null;

			base.OnClosed(e);
		}

		private SpyObjectData Selected
		{
			// Throws while nothing is selected, which is why Listen and the three event buttons
			// start disabled.
			get {return (SpyObjectData)objectsData[Objects.SelectedIndex];}
		}

		private void Objects_SelectedIndexChanged(object sender, EventArgs e)
		{
			SpyObjectData data = Selected;
			// Exactly one entry ends up marked as selected: the one at the list's index.
			foreach (SpyObjectData d in objectsData)
				d.IsSelectedObject = d == data;

			// Showing the object selects a grid item of its own, so the stored one is read first.
			GridItem property = data.SelectedPoperty;
			Properties.SelectedObject = new Wrapper(data.Object);
			if (property != null)
				SelectGridItem(property.Label);

			// EventsList is Sorted, so events appear in alphabetical order, each checked as the
			// entry remembers it.
			EventsList.Items.Clear();
			foreach (EventInfo ev in data.Object.GetType().GetEvents())
				EventsList.Items.Add(ev.Name, data.EventIsSelected(ev.Name));

			Listen.Checked = data.InListenMode;

			RecordedEvents.Items.Clear();
			// Rows are rebuilt from the entry's stored Events; the second column shows only the
			// argument's short type name, such as "EventArgs" for a click.
			foreach (EventData d in data.Events)
				OnEvent(d.Name, d.Arg.GetType().Name, d);
			// Cleared because the argument shown belonged to the previous object's rows.
			ArgGrid.SelectedObject = null;

			// The first selection enables these, and from then on Selected always has an index to
			// read.
			Listen.Enabled = RemoveEvents.Enabled = ClearEvents.Enabled = FireEvents.Enabled = true;
		}

		/// <summary>
		/// Selects the item of that label in the grid's new items.
		/// </summary>
		private void SelectGridItem(string label)
		{
			// Climbs from the grid's current item to the root; with no current item nothing is
			// searched and the grid keeps its own choice.
			GridItem root = Properties.SelectedGridItem;
			while (root != null && root.Parent != null)
				root = root.Parent;

			GridItem found = root == null ? null : FindGridItem(root, label);
			if (found != null)
				Properties.SelectedGridItem = found;
		}

		private static GridItem FindGridItem(GridItem item, string label)
		{
			// Depth-first, so when a label occurs under several categories, the first one met in
			// that order is chosen.
			if (item.Label == label)
				return item;

			foreach (GridItem child in item.GridItems)
			{
				GridItem found = FindGridItem(child, label);
				if (found != null)
					return found;
			}
			return null;
		}

		private void Properties_SelectedGridItemChanged(object sender, SelectedGridItemChangedEventArgs e)
		{
			// Stored per object so that showing the object again can restore the same row by its
			// label.
			Selected.SelectedPoperty = e.NewSelection;
		}

		private void EventsList_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			// ItemCheck fires before the box changes, so NewValue, not the box's state, holds the
			// new choice.
			Selected.ChangeEventSelection(EventsList.Items[e.Index].ToString(), e.NewValue == CheckState.Checked);
		}

		private void Listen_CheckedChanged(object sender, EventArgs e)
		{
			// Showing an object sets the box to its mode, which must not start or stop it again.
			if (Listen.Checked == Selected.InListenMode)
				return;

			if (Listen.Checked)
				Selected.StartListening();
			else
				Selected.StopListening();
		}

		private void RecordedEvents_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Only the first selected row's argument is shown.
			if (RecordedEvents.SelectedItems.Count > 0)
				ArgGrid.SelectedObject = new Wrapper(((EventData)RecordedEvents.SelectedItems[0].Tag).Arg);
		}

		private void RemoveEvents_Click(object sender, EventArgs e)
		{
			// Always takes item 0, because removing a row drops it from SelectedItems; a foreach
			// would change the collection while walking it.
			while (RecordedEvents.SelectedItems.Count > 0)
			{
				ListViewItem item = RecordedEvents.SelectedItems[0];
				Selected.RemoveEvent(item.Tag);
				item.Remove();
			}
		}

		private void ClearEvents_Click(object sender, EventArgs e)
		{
			Selected.ClearEvents();
			RecordedEvents.Items.Clear();
			ArgGrid.SelectedObject = null;
		}

		private void FireEvents_Click(object sender, EventArgs e)
		{
			ArrayList events = new ArrayList();
			foreach (ListViewItem item in RecordedEvents.SelectedItems)
				events.Add(item.Tag);
			Selected.FireEvents(events);
		}

		private void SelectButton_Click(object sender, EventArgs e)
		{
			SpyManager manager = SpyManager.Instance();
			if (manager == null)
				return;

			// SelectObject runs the selection on the manager's thread, which may be this window's
			// own: called from here it would wait for ever.
			int caller = Handle.ToInt32();
			// The handle is read here, on the window's thread, before the work is queued.
			ThreadPool.QueueUserWorkItem(delegate { manager.SelectObject(caller); });
		}

		private void ManagerExistenceChanged(bool exists)
		{
			// The callback may come on another thread, so the change is posted to the window's
			// thread; before the handle exists it is dropped.
			if (IsHandleCreated)
				BeginInvoke(new MethodInvoker(delegate { SelectButton.Enabled = exists; }));
		}
	}
}
