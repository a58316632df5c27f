using System;
using System.Web.Services;

namespace Pridavex.SB.VSAInterop.EventReceiver
{
	/// <summary>
	/// This is the web service that the agent connects to by calling ReceiveEvent.  
	/// </summary>
	[WebService(Namespace = "http://localhost")]
	public class EventReceiverWebService : WebService
	{
		private static readonly string m_successResponseMessage = "Success";
		private static readonly string m_failureResponseMessage = "Failed";

		/// <summary>
		/// This is the default constructor.  It creates the global EventReceiver object.  
		/// This should only be created once, but no one should access the global event receiver 
		/// until the constructor has finished.
		/// </summary>
		public EventReceiverWebService()
		{
			// Create the component objects
			EventDatabaseRecorder eventRecorder = new EventDatabaseRecorder();
			// ASMX builds a new service instance for each request, so this wiring and CreateGlobal
			// run again on every call.
			EventHandlerDatabaseReader eventHandlerReader = new EventHandlerDatabaseReader();
			EventHandlerTable eventHandlerTable = new EventHandlerTable(eventHandlerReader);

			// Create the global event receiver
			EventReceiver.CreateGlobal(eventRecorder, eventHandlerTable);
		}

		/// <summary>
		/// This is the only web method for the agent to call.  It will send back "Success" 
		/// if the event was received properly.  
		/// </summary>
		/// <param name="receivedEvent"></param>
		/// <returns></returns>
		[WebMethod]
		public string ReceiveEvent(Event receivedEvent)
		{
			// Every failure is traced and answered with "Failed" instead of a SOAP fault, so the
			// agent only ever sees one of the two strings.
			try
			{
				EventReceiver.GetGlobal().ReceiveEvent(receivedEvent);
				return m_successResponseMessage;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.Write(ex);
				return m_failureResponseMessage;
			}
		}
	}
}
