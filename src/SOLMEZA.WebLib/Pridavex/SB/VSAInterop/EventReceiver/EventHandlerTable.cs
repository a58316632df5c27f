using System;
using System.Reflection;
using System.Collections.Generic;
using System.Diagnostics;

namespace Pridavex.SB.VSAInterop.EventReceiver
{
	/// <summary>
	/// This class is used by the EventReceiver to load and instantiate the event 
	/// handlers to handle events.  The EventReceiver should not be creating instances 
	/// of classes handlers.
	/// </summary>
	public class EventHandlerTable
	{
		private readonly EventHandlerReader m_eventHandlerReader;

		/// <summary>
		/// For flexibility, this table has to be constructed with all the other components 
		/// that the receiver may want to use.
		/// </summary>
		/// <param name="eventHandlerReader">The object used to obtain raw info from the database</param>
		public EventHandlerTable
			(
			EventHandlerReader eventHandlerReader
			)
		{
			m_eventHandlerReader = eventHandlerReader;
		}

		/// <summary>
		/// This is the only external interface of this class.  
		/// </summary>
		/// <param name="eventType"></param>
		/// <returns>Returns the list of event handlers that handle the event of the given event type</returns>
		public List<IEventHandler> GetEventHandlerList(Guid eventType)
		{
			List<IEventHandler> eventHandlerList = new List<IEventHandler>();
			// A failure reading the rows is wrapped in GetEventHandlersException. Per-row load
			// failures are caught inside and only traced, so a bad row leaves the others in the
			// result, which keeps row order.
			try
			{
				List<EventHandlerRow> eventHandlerRowList = 
					m_eventHandlerReader.ReadEventHandlerRows(eventType);

				foreach (EventHandlerRow eventHandlerRow in eventHandlerRowList)
				{
					try
					{
						IEventHandler eventHandler = LoadEventHandler(eventHandlerRow.ClassName, eventHandlerRow.AssemblyPathName);
						eventHandlerList.Add(eventHandler);
					}
					catch (Exception ex)
					{
						// don't let a single load failure stop all
						Trace.Write(ex);
					}
				}
			}
			catch (Exception ex)
			{
				throw new GetEventHandlersException(eventType, ex);
			}

			return eventHandlerList;
		}

		/// <summary>
		/// This internal method loads the event handler and instantiates it.
		/// </summary>
		/// <param name="className"></param>
		/// <param name="assemblyPathName"></param>
		/// <returns></returns>
		private IEventHandler LoadEventHandler(string className, string assemblyPathName)
		{
			// The stored value goes to Assembly.Load, so it is resolved as an assembly name.
			try
			{
				// Load the assembly
				Assembly assemblyInstance = Assembly.Load(assemblyPathName);

				// Instantiate the type referenced in the database
				object eventHandler = assemblyInstance.CreateInstance(className);

				// Make sure it works and is the right type
				if(eventHandler == null)
				{
					// CreateInstance returns null when the assembly has no type of that name.
					throw new LoadEventHandlerException(className, assemblyPathName);
				}

				// A type that does not implement IEventHandler throws here and is wrapped below.
				return (IEventHandler)eventHandler;
			}
			catch(LoadEventHandlerException loadEventHandlerException)
			{
				// Passed on as is so the general catch below does not wrap it a second time.
				throw loadEventHandlerException;
			}
			catch(Exception ex)
			{
				// Covers a missing assembly, a throwing constructor and a wrong type.
				throw new LoadEventHandlerException(className, assemblyPathName, ex);
			}
		}
	}

	/// <summary>
	/// This is just a helper exception class for loading errors when handlers were being loading by name.
	/// </summary>
	public class LoadEventHandlerException : ApplicationException
	{
		public LoadEventHandlerException(string className, string assemblyPathName)
			: base("Failed to load class '" + className + "' from assembly '" + assemblyPathName + "'")
		{
		}

		public LoadEventHandlerException(string className, string assemblyPathName, Exception innerException)
			: base("Failed to load class '" + className + "' from assembly '" + assemblyPathName + "'", innerException)
		{
		}
	}

	/// <summary>
	/// This is just a helper exception class for exceptions thrown during when handlers are being requested.  
	/// This is most likely caused by exceptions from the database reader.
	/// </summary>
	public class GetEventHandlersException : ApplicationException
	{
		public GetEventHandlersException(Guid eventType, Exception innerException)
			: base("Failed to obtain event handlers for event type " + eventType.ToString(), innerException)
		{
		}
	}
}
