using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Pridavex.SB.VSAInterop.KServer
{
	/// <summary>
	/// The address agents reach the KServer on: the "KServerIPAddress" setting, else this host's first IPv4 address.
	/// </summary>
	public class KServerIPAddress
	{
		public KServerIPAddress()
		{
			IPAddress = ConfigurationManager.AppSettings["KServerIPAddress"];
			if (string.IsNullOrEmpty(IPAddress))
			{
				// First throws InvalidOperationException when this host has no IPv4 address.
				IPAddress = Dns.GetHostAddresses(Dns.GetHostName()).First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
			}
		}

		public string IPAddress { get; private set; }
	}
}
