using System;
using System.Collections;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Forms;

namespace Dorvevia.QTP.Agent
{
	/// <summary>
	/// Hooks a source object's events by name and passes each raised event to a target, and raises
	/// events on a control again.
	/// </summary>
	public class EventBridge
	{
		/// <summary>
		/// The handlers made by AddEventHandlerByName, at the same index as their EventInfo in
		/// m_EventInfos.
		/// </summary>
		public ArrayList EventHandlers = new ArrayList();

		protected object m_Bridge;
		protected ArrayList m_EventInfos = new ArrayList();
		protected Delegate[] LastEventInvocationList;

		private object source;
		private object target;
		private Hashtable handlerNames = new Hashtable();

		public EventBridge()
		{
			m_Bridge = this;
		}

		public void SetConnection(object source, object target)
		{
			this.source = source;
			this.target = target;
		}

		/// <summary>
		/// Makes a handler of the event's own delegate type that calls InvokeTarget with "On" and the
		/// event name; an event the source lacks is skipped.
		/// </summary>
		public void AddEventHandlerByName(string eventName, string handlerName)
		{
			EventInfo evInfo = source.GetType().GetEvent(eventName);
			if (evInfo == null)
				return;

			string targetName = "On" + eventName;
			MethodInfo invoke = evInfo.EventHandlerType.GetMethod("Invoke");
			ParameterExpression[] parameters = Array.ConvertAll(invoke.GetParameters(),
				p => Expression.Parameter(p.ParameterType, p.Name));
			Expression body = Expression.Call(Expression.Constant(this),
				typeof(EventBridge).GetMethod("InvokeTarget"),
				Expression.Constant(targetName),
				Argument(parameters, 0),
				Argument(parameters, 1));
			if (invoke.ReturnType != typeof(void))
				body = Expression.Block(body, Expression.Default(invoke.ReturnType));

			handlerNames[targetName] = handlerName;
			m_EventInfos.Add(evInfo);
			EventHandlers.Add(Expression.Lambda(evInfo.EventHandlerType, body, parameters).Compile());
		}

		/// <summary>
		/// The handler's parameter at index as an object, or null where the handler has none.
		/// </summary>
		private static Expression Argument(ParameterExpression[] parameters, int index)
		{
			if (index < parameters.Length)
				return Expression.Convert(parameters[index], typeof(object));
			return Expression.Constant(null);
		}

		public void StartListen()
		{
			for (int i = 0; i < m_EventInfos.Count; i++)
				((EventInfo)m_EventInfos[i]).AddEventHandler(source, (Delegate)EventHandlers[i]);
		}

		public void StopListen()
		{
			for (int i = 0; i < m_EventInfos.Count; i++)
				((EventInfo)m_EventInfos[i]).RemoveEventHandler(source, (Delegate)EventHandlers[i]);
		}

		/// <summary>
		/// Calls the target's method named in AddEventHandlerByName.
		/// </summary>
		public virtual void InvokeTarget(string EventName, object sender, object e)
		{
			target.GetType().InvokeMember((string)handlerNames[EventName],
				BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
				null, target, new object[]{EventName, sender, e});
		}

		public void FireEventWithArg(int hWnd, string eventName, object arg)
		{
			RaiseEvent(Control.FromHandle(new IntPtr(hWnd)), eventName, new object[]{arg}, false);
		}

		/// <summary>
		/// Raises the event through the source's own On&lt;EventName&gt; method, with args or, when
		/// CreateArgs is set, with a new argument.
		/// </summary>
		protected virtual void RaiseEvent(object EventSrc, string EventName, object[] args, bool CreateArgs)
		{
			MethodInfo raise = EventSrc.GetType().GetMethod("On" + EventName,
				BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			if (CreateArgs)
				args = new object[]{Activator.CreateInstance(raise.GetParameters()[0].ParameterType)};
			raise.Invoke(EventSrc, args);
		}

		/// <summary>
		/// Moves deleg to the end of the event's invocation list and leaves that list in
		/// LastEventInvocationList.
		/// </summary>
		protected void ChangeDelegateOrder(EventInfo evInfo, object EventSrc, Delegate deleg)
		{
			evInfo.RemoveEventHandler(EventSrc, deleg);
			evInfo.AddEventHandler(EventSrc, deleg);

			Delegate all = FieldDelegate(evInfo, EventSrc);
			if (all == null)
				all = ComponentDelegate(EventSrc, deleg);
			LastEventInvocationList = all == null ? null : all.GetInvocationList();
		}

		/// <summary>
		/// The delegate in the field behind a field-backed event.
		/// </summary>
		private static Delegate FieldDelegate(EventInfo evInfo, object EventSrc)
		{
			for (Type t = EventSrc.GetType(); t != null; t = t.BaseType)
			{
				FieldInfo field = t.GetField(evInfo.Name,
					BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
				if (field != null && typeof(Delegate).IsAssignableFrom(field.FieldType))
					return (Delegate)field.GetValue(EventSrc);
			}
			return null;
		}

		/// <summary>
		/// The delegate holding deleg in a component's Events list, under a key that is one of the
		/// static fields of the component's type chain.
		/// </summary>
		private static Delegate ComponentDelegate(object EventSrc, Delegate deleg)
		{
			if (!(EventSrc is Component))
				return null;

			EventHandlerList events = (EventHandlerList)typeof(Component).GetProperty("Events",
				BindingFlags.NonPublic | BindingFlags.Instance).GetValue(EventSrc, null);
			for (Type t = EventSrc.GetType(); t != null; t = t.BaseType)
			{
				foreach (FieldInfo field in t.GetFields(
					BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
				{
					object key = field.GetValue(null);
					Delegate d = key == null ? null : events[key];
					if (d != null && Array.IndexOf(d.GetInvocationList(), deleg) >= 0)
						return d;
				}
			}
			return null;
		}
	}
}
