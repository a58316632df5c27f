using System;
using System.Collections.Generic;
using System.Threading;

namespace Pridavex.SB.VSAInterop.EventReceiver
{
	/// <summary>
	/// This class is the middleman component that is called by the web service.  
	/// It records the event and delegates the event to the registered handlers to be handled.  
	/// This object will only ever have one instance in the program.  This instance must be 
	/// thread safe.  The only public method of this class is ReceiveEvent which returns 
	/// immediately since processing the event may take a while.  
	/// </summary>
	public class EventReceiver
	{
		private readonly EventRecorder m_eventRecorder;
		private readonly EventHandlerTable m_eventHandlerTable;

		/// <summary>
		/// A static callback shared by all queued items, so the receiver instance has to travel in
		/// the state object.
		/// </summary>
		private static readonly WaitCallback m_threadFunction = new WaitCallback(ProcessEventThread);
		private static EventReceiver m_global;
		/// <summary>
		/// Guards both setting and reading m_global.
		/// </summary>
		private static object m_criticalSection = new object();

		// hide the default constructor
		private EventReceiver(
			EventRecorder eventRecorder, 
			EventHandlerTable eventHandlerTable)
		{
			m_eventRecorder = eventRecorder;
			m_eventHandlerTable = eventHandlerTable;
		}

		/// <summary>
		/// This method returns immediately and starts a background thread to do the work.  
		/// </summary>
		/// <param name="receivedEvent"></param>
		public void ReceiveEvent(Event receivedEvent)
		{
			// Create a pair of instances to pass into the thread function
			KeyValuePair<EventReceiver, Event> eventPair =
				new KeyValuePair<EventReceiver, Event>(this, receivedEvent);

			// Call the worker thread function in the thread pool
			ThreadPool.QueueUserWorkItem(m_threadFunction, eventPair);
		}

		/// <summary>
		/// This method creates a static instance of the class so methods outside the web service class 
		/// can access the instance.
		/// </summary>
		/// <param name="eventRecorder"></param>
		/// <param name="eventHandlerTable"></param>
		public static void CreateGlobal(EventRecorder eventRecorder, EventHandlerTable eventHandlerTable)
		{
			lock (m_criticalSection)
			{
				// Only the first call creates the instance, and later calls are ignored along with
				// their arguments.
				if (m_global == null)
				{
					m_global = new EventReceiver(eventRecorder, eventHandlerTable);
				}
			}
		}

		/// <summary>
		/// This method gets the only valid instance of the EventReceiver class.  It should only 
		/// be accessed after the constructor of the EventReceiverWebService has completed.
		/// </summary>
		/// <returns></returns>
		public static EventReceiver GetGlobal()
		{
			lock (m_criticalSection)
			{
				// Null until CreateGlobal has run.
				return m_global;
			}
		}

		/// <summary>
		/// This method is a helper function to allow us to catch an exception and pass it to a trace. Throwing exceptions 
		/// from the thread would cause an unhandled exception that would cause the process to halt.  
		/// </summary>
		/// <param name="state"></param>
		private static void ProcessEventThread(object state)
		{
			// An exception escaping a thread-pool callback ends the process, so everything,
			// including the ProcessEventException thrown by ProcessEvent, is only traced here.
			try
			{
				// The state is always the pair queued by ReceiveEvent.
				KeyValuePair<EventReceiver, Event> eventPair = (KeyValuePair<EventReceiver, Event>)state;
				EventReceiver eventReceiver = eventPair.Key;
				Event eventInfo = eventPair.Value;

				eventReceiver.ProcessEvent(eventInfo);
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.Write(ex);
			}
		}
		
		/// <summary>
		/// This is the private method that is called from the background worker thread.  This method 
		/// records the event and notifies all registered handlers.  
		/// </summary>
		/// <param name="receivedEvent"></param>
		internal void ProcessEvent(Event receivedEvent)
		{
			// Order matters here: if recording throws, no handler is looked up or run. Any
			// failure, including one from a handler, is wrapped with the event's fields.
			try
			{
				// First record the event
				m_eventRecorder.RecordEvent(receivedEvent);

				// for performance we didn't want to load the handlers from db more than once, however 
				// each failure is not that predictable.
				List<IEventHandler> eventHandlerList = m_eventHandlerTable.GetEventHandlerList(receivedEvent.EventType);
				// Handlers run one after another on this pool thread, and one that throws stops
				// those after it.
				foreach (IEventHandler eventHandler in eventHandlerList)
				{
					// The handlers are in charge of their own failures
					eventHandler.HandleEvent(receivedEvent);
				}
			}
			catch (Exception ex)
			{
				throw new ProcessEventException(receivedEvent, ex);
			}
		}
	}

	/// <summary>
	/// This exception is thrown from the worker thread function.  This object is 
	/// passed along with it, but the Trace should be the primary source of determining 
	/// what went wrong.
	/// </summary>
	public class ProcessEventException : ApplicationException
	{
		public ProcessEventException(Event receivedEvent, Exception innerException)
			: base(GetEventAsString(receivedEvent), innerException)
		{
		}

		/// <summary>
		/// This is a simple ToString representation of the event so it can be put in an exception message 
		/// or possibly in a Trace.  
		/// </summary>
		/// <param name="receivedEvent"></param>
		/// <returns></returns>
		private static string GetEventAsString(Event receivedEvent)
		{
			// Null string fields appear as empty text, and the date uses the current culture's
			// format.
			return "Event Type = '" + receivedEvent.EventType.ToString() +
				"'. Event Date = " + receivedEvent.EventDate.ToString() +
				". Event Summary = '" + receivedEvent.EventSummary +
				"'. Agent GUID = '" + receivedEvent.AgentGuid +
				"'. Source Version = '" + receivedEvent.SourceVersion + "'.";
		}
	}
}
