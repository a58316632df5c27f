using System;
using System.Collections;
using System.Collections.Generic;

namespace Pridavex.SB.VSAInterop.EventReceiver
{
	/// <summary>
	/// This class represents the data that is passed inside of an Event Notification.  
	/// This class just contains public properties so it 
	/// can easily be sent through a web service.
	/// </summary>
	public class Event
	{
		/// <summary>
		/// This list is the only stored property data. The two dictionaries below are built from it
		/// on first read and are not updated when it changes afterwards.
		/// </summary>
		private List<NameValuePair>	         m_eventPropertyList;
		protected Dictionary<string, string> m_cachedPropertyDictionary;
		protected Dictionary<string, List<string>> m_cachedPropertyListDictionary;

		/// <summary>
		/// This is the default constructor needed for serialization
		/// </summary>
		public Event()
		{
			m_eventPropertyList = new List<NameValuePair>();
		}

		/// <summary>
		/// This constructor has enough parameters to construct a complete event.
		/// </summary>
		/// <param name="eventType"></param>
		/// <param name="eventDate"></param>
		/// <param name="eventSummary"></param>
		/// <param name="agentGuid"></param>
		/// <param name="sourceVersion"></param>
		internal Event(
			string eventType, 
			System.DateTime eventDate, 
			string eventSummary, 
			string agentGuid, 
			string sourceVersion )
		{
			// Throws for a null or malformed GUID string before any other property is set.
			this.EventType       = new System.Guid(eventType);
			this.EventDate       = eventDate;
			this.EventSummary    = eventSummary;
			this.AgentGuid     = agentGuid;
			this.SourceVersion   = sourceVersion;
			m_eventPropertyList  = new List<NameValuePair>();
		}
		
		public System.Guid EventType 
		{
			get; set;
		}

		public System.DateTime EventDate 
		{
			get; set;
		}

		public string EventSummary 
		{
			get; set;
		}

		[Obsolete("Use AgentGuid instead")]
		public string AgentGUID 
		{
			get { return AgentGuid; }
			set { AgentGuid = value; }
		}

		public string AgentGuid
		{
			get; set;
		}

		public string SourceVersion 
		{
			get; set;
		}
		
		/// <summary>
		/// This is the list of name-value pairs which is the raw data in the event.  
		/// It is a list instead of a Dictionary because a single name can have multiple 
		/// values.  
		/// </summary>
		public List<NameValuePair> EventPropertyList 
		{
			get { return m_eventPropertyList; }
		}
		
		/// <summary>
		/// This is a Dictionary version of the EventPropertyList.  Note that you can only use this 
		/// if no property names are repeated within the Event.  Otherwise, this field will only contain 
		/// the last value for the repeated names.
		/// </summary>
		public IDictionary<string, string> EventProperties
		{
			get
			{
				// Built once, so entries added to EventPropertyList later stay invisible until
				// ResetCache is called.
				if (m_cachedPropertyDictionary == null)
				{
					m_cachedPropertyDictionary = new Dictionary<string,string>();
					foreach (NameValuePair nameValuePair in EventPropertyList)
					{
						// Dictionary keys cannot be null, so nameless pairs are dropped. For
						// repeated names the last one wins: (a,1),(a,2) gives a = "2".
						if (nameValuePair.Name != null)
						{
							m_cachedPropertyDictionary[nameValuePair.Name] = nameValuePair.Value;
						}
					}
				}

				return m_cachedPropertyDictionary;
			}
		}

		/// <summary>
		/// This is a Dictionary version of the EventPropertyList.  Since more than one value 
		/// can be associated with a single property name, the value of the dictionary 
		/// is a list of strings instead of a single string.  
		/// </summary>
		public IDictionary<string,List<string>> EventPropertyLists
		{
			get 
			{
				if(m_cachedPropertyListDictionary == null)
				{
					m_cachedPropertyListDictionary = new Dictionary<string, List<string>>();
					foreach(NameValuePair nameValuePair in EventPropertyList)
					{
						if (nameValuePair.Name != null)
						{
							// Values keep list order: (a,1),(b,2),(a,3) gives a = [1,3] and b =
							// [2].
							if(!m_cachedPropertyListDictionary.ContainsKey(nameValuePair.Name))
							{
								m_cachedPropertyListDictionary[nameValuePair.Name] = new List<string>();
							}
							
							m_cachedPropertyListDictionary[nameValuePair.Name].Add(nameValuePair.Value);
						}
					}
				}

				return m_cachedPropertyListDictionary;
			}
		}

		/// <summary>
		/// This method is used internally to undo accessing the 
		/// EventProperties or EventPropertyLists properties.  This is used when we 
		/// really don't want these tables to be built in the case that we may 
		/// need the raw event for something else.
		/// </summary>
		internal void ResetCache()
		{
			// The next read of either property rebuilds it from the current list.
			m_cachedPropertyDictionary     = null;
			m_cachedPropertyListDictionary = null;
		}
	}
}
