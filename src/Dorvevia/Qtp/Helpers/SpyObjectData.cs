using System;
using System.Reflection;
using System.Collections;
using System.Windows.Forms;
using Dorvevia.QTP.ReflectionHelper;
using Dorvevia.Qtp.Utils;

namespace Dorvevia.QTP.Helpers
{
	/// <summary>
	///MCMInstVarName
	///processed events in the occured order
	///cyclic buffer - only N events in buffer, older events get replaced
	///when an event is selected - shows attributes
	///
	///when property selected in the apropertygrid - sets the inner object representing it.
	///call
	///To work on getting arguments, you should use iEventViewer...
	/// </summary>
	internal class SpyObjectData : IEventViewer
	{

		internal SpyObjectData(object o , IEventReceiver viewer)
		{
			obj = o;
			outerViewer = viewer;

			//-----------Events will be stored in this cyclic 
			//assumption - now there is no minimizethread operation, 
			//meaning no asynchronicity, which means we could avoid thread
			//synchronization block
			events = new ArrayList();

			//-----------Events available to listen......
			EventInfo[] eInfos = o.GetType().GetEvents();
			// Only events whose handler type name passes IsValidTypeName start out selected.
			listenedToEvents = new Hashtable(eInfos.Length);
			foreach(EventInfo ei in eInfos)
			{
				//filter !(System.x.Form)./Paint.Event.handler
				if (Utils.IsValidTypeName(ei.EventHandlerType.FullName))
					listenedToEvents.Add(ei.Name, null);
			}
		}

		internal GridItem SelectedPoperty
		{
			get {return selectedProperty;}
			set {selectedProperty = value;}
		}
		
		internal bool EqualsObj(object o)
		{
			// Objects of a different exact type are never equal, even when Equals would say so.
			if (o == null || o.GetType()!= Object.GetType())
				return false;

			return Object.Equals(Object,o);
		}

		#region data access
		internal object Object
		{
			get {return obj;}			
		}

		internal ArrayList Events
		{
			get {return events;}			
		}
		#endregion

		#region data deneudation
		internal void RemoveEvent(object item)
		{
			events.Remove(item);
		}
		#endregion


		#region events listening 
		internal bool EventIsSelected(string name)
		{
			return listenedToEvents.ContainsKey(name);
		}

		/// <summary>
		/// Ignores events outside listen mode or not selected; an "On" prefix is removed, so
		/// "OnClick" matches "Click".
		/// </summary>
		public void OnEvent(string name,object sender,object arg)
		{
			//temporarily like this...
			if (!InListenMode)
				return;

			if (name.StartsWith("On"))
				name = name.Substring(2);

			if (!EventIsSelected(name))
				return;
			
			EventData d = new EventData(name, arg);

			events.Add(d);

			// The viewer only hears events while this is the selected object; arg must not be null
			// here.
			if (isSelectedObject && outerViewer != null)
				outerViewer.OnEvent(name, arg.GetType().Name, d);
		}

		internal bool InListenMode
		{
			get{return inListeningMode;}
		}

		internal bool IsSelectedObject
		{
			set{isSelectedObject=value;}
		}

		internal void StartListening()
		{
			ConnectToEvents(listenedToEvents.Keys);

			inListeningMode = true;
		}

		/// <summary>
		/// Adding or removing an event already in that state is skipped, so the table never throws
		/// on a duplicate key.
		/// </summary>
		internal void ChangeEventSelection(string name,bool selected)
		{
			if (selected == listenedToEvents.ContainsKey(name))
				return;
			
			if(selected)
				listenedToEvents.Add(name, null);
			else
				listenedToEvents.Remove(name);

		}

		internal void StopListening()
		{
			DisconnectFromEvents();
			inListeningMode = false;
		}

		/// <summary>
		/// Replays recorded events on the control's window; only controls are replayed, and the
		/// bridge that fires is always stopped afterwards, even when firing throws, and listening
		/// goes on if it was on.
		/// </summary>
		internal void FireEvents(System.Collections.ICollection events)
		{
			Control ctrl = this.Object as Control;
			if (ctrl==null || events == null || events.Count==0)
				return;

			int hWnd = ctrl.Handle.ToInt32();

			System.Collections.ArrayList names = new System.Collections.ArrayList(events.Count);
			foreach(EventData d in events)
				names.Add(d.Name);

			ConnectToEvents(names);

			try 
			{
				foreach(EventData d in events)
					bridge.FireEventWithArg(hWnd, d.Name, d.Arg);
			}
			finally
			{
				DisconnectFromEvents();
				if (inListeningMode)
					StartListening();
			}

		}
		

		internal void ClearEvents()
		{
			events.Clear();
		}

		#endregion

		#region Privates

		/// <summary>
		/// Each connect builds a new bridge, stopping and replacing the one from before.
		/// </summary>
		private void ConnectToEvents(System.Collections.ICollection eventNames)
		{
			if (bridge != null)
				bridge.StopListen();
			bridge = new ViewerEventBridge();
			bridge.target = this;
			bridge.SetConnection(Object, this);

			foreach(string name in eventNames)
				bridge.AddEventHandlerByName(name, "OnEvent");

			bridge.StartListen();
		}

		private void DisconnectFromEvents()
		{
			bridge.StopListen();
		}
		
		#endregion
		#region Privates

		private object obj;
		
		private ArrayList events;
		private Hashtable listenedToEvents;
		private bool inListeningMode;
		
		private IEventReceiver outerViewer;
		private bool isSelectedObject;

		private ViewerEventBridge bridge;

		private GridItem selectedProperty;

		#endregion
	}

	///<summary>information on occured event: event name and argument
	///const  
	///</summary>
	internal class EventData
	{
		internal readonly string Name;
		internal readonly object Arg;
		internal EventData(string name,object argument)
		{
			Name = name;
			Arg = argument;
		}
	}

	internal interface IEventReceiver
	{
		void OnEvent(string name , string argType , object tag);
	}
}
