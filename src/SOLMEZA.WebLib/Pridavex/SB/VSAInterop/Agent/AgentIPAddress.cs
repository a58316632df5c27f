using System;
using System.Net;
using System.Data;

using Valtania.Diagnostics;
using Valtania.DB.SQL;
using Pridavex.SB.VSAInterop.Agent;

namespace Pridavex.SB.VSAInterop.Agent
{
	public class GetAgentIPAddressFailed : System.ApplicationException
	{
		public GetAgentIPAddressFailed(string agentGuid) : base("GetAgentIPAddressFailed failed for AgentGUID = " + agentGuid)
		{
		}

		/// <summary>
		/// Copies the inner exception's message into its own text as well as keeping it as
		/// InnerException.
		/// </summary>
		public GetAgentIPAddressFailed(string agentGuid, Exception nested) : base("GetAgentIPAddressFailed failed for AgentGUID = " + agentGuid + ": " + nested.Message, nested)
		{
		}
	}

	public class InvalidAgentIPAddress : System.ApplicationException
	{
		public InvalidAgentIPAddress(string agentGuid, string ipAddressString) : base("InvalidAgentIPAddress IP address for AgentGuid " + agentGuid + "; IP = " + ipAddressString)
		{
		}
	}

	public class AgentIPAddress
	{
		public const string LoopbackAddress = "localhost";

		public AgentIPAddress(string agentGuid)
		{
			Contract.Assert(agentGuid != null && agentGuid.Length != 0);

			// fetch the IP and MAC address attributes		
			try
			{
				// Only a stored empty string reaches the throw below, since null columns and
				// missing rows are replaced by non-empty defaults.
				m_ipAddressString = GetAgentIpInfo(agentGuid);
				if (String.IsNullOrEmpty(m_ipAddressString))
				{
					throw new GetAgentIPAddressFailed(agentGuid);
				}

				// fetching the IP address String does not guarantee that it is a valid IP address
				// so explicitly check to make sure
				System.Net.IPAddress ipAddress;
				bool isValidIp = System.Net.IPAddress.TryParse(m_ipAddressString, out ipAddress);
				if (!isValidIp)
				{
					// This exception is caught by the general handler below and wrapped, so from
					// inside this block callers see GetAgentIPAddressFailed.
					throw new InvalidAgentIPAddress(agentGuid, m_ipAddressString);
				}
			}
			catch (GetAgentIPAddressFailed)
			{
				// Rethrown as is so the failure raised above is not wrapped a second time.
				throw;
			}
			catch (Exception e)
			{
				throw new GetAgentIPAddressFailed(agentGuid, e);
			}
		}

		/// <summary>
		/// GetAgentIpInfo sets all five fields on both of its branches, so these assertions hold
		/// once the constructor has returned.
		/// </summary>
		public string MACAddress
		{
			get { Contract.Assert(m_macAddressString != null); return m_macAddressString; }
		}

		public string IPAddress
		{
			get { Contract.Assert(m_ipAddressString != null); return m_ipAddressString; }
		}

		public string SubnetMask
		{
			get { Contract.Assert(m_subnetMaskString != null); return m_subnetMaskString; }
		}

		public string DefaultGateway
		{
			get { Contract.Assert(m_defaultGatewayString != null); return m_defaultGatewayString; }
		}

		public string ConnectionGatewayIp
		{
			get { Contract.Assert(m_connectionGatewayIp != null); return m_connectionGatewayIp; }
		}

		// Spin through a series of SQL queries in search of the IP and MAC address attributes associated with a
		// given agent.
		public string GetAgentIpInfo(string agentGuid)
		{
			Contract.Assert(agentGuid != null && agentGuid.Length != 0);

			const string defaultMacAddr = "00-00-00-00-00-00";
			const string defaultIPAddr = "0.0.0.0";

			DataTable ipInfo = SQLClientExecute.FillOperation(@"	SELECT 
																		ISNULL(macAddr, @defaultMacAddr) AS macAddress,
																		ISNULL(ipAddress, @defaultIPAddr) AS ipAddress,
																		ISNULL(subnetMask, @defaultIPAddr) AS subnetMask,
																		ISNULL(defaultGateway, @defaultIPAddr) AS defaultGateway,
																		ISNULL(connectionGatewayIp, @defaultIPAddr) AS connectionGatewayIp
																	FROM userIpInfo
																	WHERE agentGuid = @agentGuid", new SQLParams() { { "agentGuid", agentGuid }, { "defaultMacAddr", defaultMacAddr }, { "defaultIPAddr", defaultIPAddr } });

			if (ipInfo.Rows.Count > 0)
			{
				DataRow row = ipInfo.Rows[0];
				m_macAddressString = Convert.ToString(row["macAddress"]);
				m_ipAddressString = Convert.ToString(row["ipaddress"]);
				m_subnetMaskString = Convert.ToString(row["subnetMask"]);
				m_defaultGatewayString = Convert.ToString(row["defaultGateway"]);
				m_connectionGatewayIp = Convert.ToString(row["connectionGatewayIp"]);
			}
			else
			{
				m_macAddressString = defaultMacAddr;
				m_ipAddressString = defaultIPAddr;
				m_subnetMaskString = defaultIPAddr;
				m_defaultGatewayString = defaultIPAddr;
				m_connectionGatewayIp = defaultIPAddr;
			}

			return m_ipAddressString;
		}

		string m_macAddressString, m_ipAddressString, m_subnetMaskString, m_defaultGatewayString, m_connectionGatewayIp;
	}
}
