namespace Pridavex.SB.VSAInterop.EventReceiver
{
	/// <summary>
	/// This class represents a single name in value-pair to be part of the raw data of an Event.  
	/// </summary>
	public class NameValuePair
	{
		public NameValuePair()
		{
			// Empty rather than null, so Event's dictionaries keep a default pair.
			Name = string.Empty;
			Value = string.Empty;
		}

		public NameValuePair(string name, string value)
		{
			Name = name;
			Value = value;
		}

		public string Name 
		{
			get; set;
		}

		public string Value 
		{
			get; set;
		}
	}
}
