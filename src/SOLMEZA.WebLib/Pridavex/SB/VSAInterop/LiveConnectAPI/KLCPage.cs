/*
 * Base for Live Connect pages about one agent machine: it decides from the browser, the agent's
 * OS, version and state, and the viewer's function rights whether the full plugin page may be
 * shown, and picks each plugin's tag accordingly. Session values (key, id, IP, port) are read back
 * from the query string when present, else generated, and cached in fields for the rest of the
 * request. For a new session SetupLiveConnect must run before QueryParameters is handed out: it
 * fixes the target IP and a fresh session id, then schedules the start script, which reads
 * SessionKey, ServiceIpAddressList and PortNumber. Most numeric settings are passed straight
 * through from Params.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.KServer;
using Pridavex.SB.VSAInterop.LiveConnectAPI;
using Pridavex.SB.VSAInterop.Log;
using Pridavex.SB.VSAInterop.Security;
using Pridavex.Utility.Globalization;
using TabId = Pridavex.SB.VSAInterop.Security.FunctionAccess.TabId;
using FunctionId = Pridavex.SB.VSAInterop.Security.FunctionAccess.FunctionId;
using FuncListAccess = Pridavex.SB.VSAInterop.Security.FunctionAccess.FuncListAccess;

namespace Pridavex.SB.VSAInterop.LiveConnectAPI
{
	public abstract class KLCPage : KSingleMachinePage
	{
		protected const int LowestSupportedAgentVersion	= 5090000;		//If the agent timestamp is behind this value, LC is not supported

		public class LiveConnectFrameError : ApplicationException
		{
			/// <summary>
			/// Carries the caught exception as its inner exception with an empty message, so the
			/// cause is found on InnerException.
			/// </summary>
			public LiveConnectFrameError( Exception ex ) : base( "", ex ) { }
		}

		#region Public Props		
		/// <summary>
		/// These getters, like every other property here that returns a Params member, read the
		/// setting on each call and cache nothing.
		/// </summary>
		public uint AgentProcedureTimeoutMsecs { get { return Params.P2PAgentProcedureTimeout; } }
		public uint AgentProcedureCompletedPollingIntervalMsecs { get { return Params.P2PAgentProcedureCompletePollingInterval; } }
		public uint AgentProcedureCompletedPollingTimeoutMsecs { get { return Params.P2PAgentProcedureCompletePollingTimeout; } }
		public uint PluginReadyPollingIntervalMsecs { get { return Params.P2PPluginReadyPollingInterval; } }
		public uint PluginPollingMaxAttempts { get { return Params.P2PPluginPollingMaxAttempts; } }
		public uint PluginRefreshIntervalMsecs_long { get { return Params.P2PPluginRefreshIntervalLong; } }
		public uint PluginRefreshIntervalMsecs_short { get { return Params.P2PPluginRefreshIntervalShort; } }
		public uint DefaultSessionKeyLength { get { return Params.P2PDefaultSessionKeyLength; } }


		/// <summary>
		/// Public backing fields: a value assigned here before the matching getter runs is returned
		/// as is, since the getters fill them only while they are null or zero.
		/// </summary>
		public string m_ipAddress;
		public uint	 m_portNumber;
		public string m_sessionKey;
		public uint m_sessionId;
		public string m_relayIpAddress;
		public string m_kserverIpAddress;
		private string m_serviceIpAddressList;
		/// <summary>
		/// Null until first read; the nullable lets a computed false be cached as well as true.
		/// </summary>
		private bool? m_supportedAgentOS;
		private bool? m_macSupportEnabled;

		public int m_agentPort;

		public uint RemoteControlPort { get { return Params.RemoteControlPort; } }
		public uint VncPort { get { return Params.VncPort; } }

		public uint DesktopThumbnailImageWidth { get { return Params.P2PDesktopThumbnailImageWidth; } }
		public uint DesktopThumbnailImageHeight { get { return Params.P2PDesktopThumbnailImageHeight; } }

		public string RelayIPAddress
		{
			get
			{
				// Looked up once per instance and kept; a value given to the setter suppresses the
				// lookup.
				if( m_relayIpAddress == null )
				{
					// When the agent is the KServer itself, the KServer's own address serves as
					// relay; otherwise the address the agent checks in on is used.
					if( AgentGuid == KServerGuid.Value )
					{
						KServer.KServerIPAddress ka = new KServer.KServerIPAddress();
						m_relayIpAddress = ka.IPAddress;
					}
					else
					{
						var ipAddressAgentIsCheckingIn = new Agent.AgentCheckinIPAddress( AgentGuid );	//Use KServer to proxy for agent
						m_relayIpAddress = ipAddressAgentIsCheckingIn.IPAddress;
					}
				}
				
				return m_relayIpAddress;
			}
			set { m_relayIpAddress = value; }
		}

		public string KServerIPAddress
		{
			get
			{
				if( m_kserverIpAddress == null )
				{
					KServer.KServerIPAddress ka = new KServer.KServerIPAddress();
					m_kserverIpAddress = ka.IPAddress;
				}

				return m_kserverIpAddress;
			}
		}

		public int AgentPort
		{
			get
			{
				// Unlike the other properties, this queries the agent port on every read and
				// overwrites m_agentPort, so a value given to the setter is replaced on the next
				// get.
				var ap = new Agent.AgentPort();
				m_agentPort = ap.Port;
				return m_agentPort;
			}
			set	{ m_agentPort = value; }
		}

		public string ServiceIpAddressList
		{
			get
			{
				// Built once and cached while non-empty. Example with primary check-in P,
				// secondary S equal to P, KServer address K and port 5721: "P:5721,K:5721"; a
				// distinct S would add "S:5721" second. S is compared only with P, never with K.
				if( String.IsNullOrEmpty( m_serviceIpAddressList ) )
				{
					StringBuilder ipAddresses = new StringBuilder();

					if( AgentGuid == KServerGuid.Value )
					{
						// For the KServer itself both the loopback name and its external address
						// are listed.
						ipAddresses.Append( "localhost:" + AgentPort + "," + KServerIPAddress + ":" + AgentPort );
					}
					else
					{
						var ka = new AgentCheckinIPAddress( AgentGuid );
						ipAddresses.Append( ka.PrimaryKServerCheckInIPAddress + ":" + AgentPort );
						if( ka.PrimaryKServerCheckInIPAddress != ka.SecondaryKServerCheckInIPAddress)
						{
							ipAddresses.Append( "," + ka.SecondaryKServerCheckInIPAddress + ":" + AgentPort );
						}
						if( ka.PrimaryKServerCheckInIPAddress != KServerIPAddress )
						{
							ipAddresses.Append( "," + KServerIPAddress + ":" + AgentPort );
						}
					}
					m_serviceIpAddressList = ipAddresses.ToString();
				}

				return m_serviceIpAddressList;
			}
		}
		#endregion Public Props

		// Patterns are matched against the lower-cased user agent string:
		// Intel Mac OS X 10.5 / 10.6 with Firefox 3.0 - 3.6, Safari 4.0 / 5.0 or Chrome
		private static readonly Regex m_supportedMacUserAgentPattern     = new Regex( "intel mac os x 10[\\._][56]" );
		private static readonly Regex m_supportedFirefoxBrowserPattern   = new Regex( "firefox/3\\.[0-6]" );
		private static readonly Regex m_supportedChromeBrowserPattern    = new Regex( "chrome/" );
		/// <summary>
		/// The optional group lets a third version part follow, so "version/5.0.3 safari" matches
		/// while "version/6.0 safari" does not.
		/// </summary>
		private static readonly Regex m_supportedSafariBrowserPattern    = new Regex( "version/[4-5]\\.0(\\.\\d+)? safari" );

		protected bool SupportedBrowser
		{
			get
			{
				// Checks run in order: an ActiveX-capable browser is decided first, then other
				// Win32 browsers, then Mac user agents; anything else is unsupported.
				string browser	  = Request.Browser.Browser.ToLowerInvariant();
				string user_agent = Request.UserAgent.ToLowerInvariant();
				
				if( Request.Browser.ActiveXControls )
				{	//Windows, ActiveX
                    if ( Request.Browser.IsBrowser( "IE" ) && Request.Browser.MajorVersion <= 6 ) //(Suppress on IE 6, as NP was not supported)
					{
						return false;
					}
                    
                    if( user_agent.Contains( "x64" ) )   // Windows x64 machines can have 32-bit browsers
                        return false;

					return true;	// IE 7+
				}
                else if ( Request.Browser.Win32 )
				{	//Windows, NPAPI
					// The browser name must contain "firefox" and neither "safari" nor "opera";
					// such a browser passes from major version 3 on.
					if( ( browser.IndexOf( "firefox" ) >= 0 ) && ( browser.IndexOf( "safari" ) < 0 ) && ( browser.IndexOf( "opera" ) < 0 ) )
					{
						if( Request.Browser.MajorVersion < 3 )
						{
							return false;	//Firefox 2 doesn't work, NP was added in version 3.0...
						}
						
						return true;
					}
					else if( ( user_agent.IndexOf( "chrome" ) >= 0 ) && ( Request.Browser.MajorVersion >= 5 ) )
					{
						return true;	// Windows chrome added NPAPI in version 5
					}
					
					return false;
				}
				else if( m_supportedMacUserAgentPattern.IsMatch( user_agent ) )
				{	//MacOS X 10.5, 10.6, NPAPI
					if( m_supportedFirefoxBrowserPattern.IsMatch( user_agent ) )
					{	// Firefox 3.0 - 3.6
						return true;
					}
					else if( m_supportedSafariBrowserPattern.IsMatch( user_agent ) )
					{	// Safari 4.0, 5.0 and 5.0.x
						return true;
					}
					else if( m_supportedChromeBrowserPattern.IsMatch( user_agent ) )
					{
						return true;	// OSX Chrome's don't support ActiveX, but NPAPI
					}
				}
				
				return false;
			}
		}
		
		protected bool SupportedAgentOS
		{
			get
			{
				if( !m_supportedAgentOS.HasValue )
				{
					// Starts as false so each branch below only has to switch it to true; the
					// result is computed once per instance.
					m_supportedAgentOS = false;

					if( ( OsInfo.OperatingSystemType == OperatingSystemType.Windows ) && ( OsInfo.WindowsVersion > WindowsVersion.Unknown ) )
					{	//NT3.51 is not officially supported
						m_supportedAgentOS = true;
					}
					else if( ( MacSupportEnabled && ( OsInfo.OperatingSystemType == OperatingSystemType.MacOSX ) && ( OsInfo.MacOSXVersion >= MacOSXVersion.Panther ) ) )
					{
						// Mac agents qualify only when Mac support is on, the OS is Panther or
						// later and the processor description lacks "powerpc".
						AgentProcessor ap = new AgentProcessor( AgentGuid );

						if( -1 == ap.Description.ToLowerInvariant().IndexOf( "powerpc" ) )
						{	//Ignore PowerPC agents
							m_supportedAgentOS = true;
						}
					}
				}

				return Convert.ToBoolean( m_supportedAgentOS );
			}
		}

		public bool MacSupportEnabled
		{
			get
			{
				if( !m_macSupportEnabled.HasValue )
				{
					if( Params.MacSupportEnabled )
					{
						FuncListAccess klc_mac_access = FunctionAccess.CheckFuncListAccess( VSASessionId, TabId.LiveConnect, FunctionId.LiveConnectMacSupport );

						// Both an explicit Enabled and an undefined function list count as
						// allowed; any other access result disables Mac support.
						m_macSupportEnabled = ( ( klc_mac_access == FuncListAccess.Enabled ) || ( klc_mac_access == FuncListAccess.FuncListNotDefined ) );
					}
					else
					{
						m_macSupportEnabled = false;
					}
				}

				return m_macSupportEnabled.Value;
			}
		}

		protected bool IsMacOSXAgent
		{
			get { return ( OsInfo.OperatingSystemType == OperatingSystemType.MacOSX ); }
		}

		protected bool IsMacOSXBrowser
		{
			get	{ return ( Request.UserAgent.ToLowerInvariant().IndexOf( "mac os x" ) > 0 ); }
		}
		
		protected bool LimitedMode
		{
			// Any non-empty "limited" query value turns limited mode on, whatever its content.
			get { return !String.IsNullOrEmpty( Request.QueryString[ "limited" ] ); }
		}		
		
		protected bool FullFeatured
		{
			get
			{
				// The KServer machine skips the version, permission, suspension, OS and online
				// checks, but every machine still needs a supported browser, no limited mode and
				// no local logon.
				if( ( AgentGuid == KServerGuid.Value ) || 
					( ( AgentVersion >= LowestSupportedAgentVersion ) && 
					RemoteControlAllowed && !AgentSuspended && 
					SupportedAgentOS && AgentOnline ) )
				{
					if( SupportedBrowser && !LimitedMode )
					{
						return !( LoggedOnLocally ); // No Remote connections are allowed while someone is locally logged in
					}
				}

				return false;
			}
		}

		public bool UseRelay
		{
			get { return Params.P2PUseRelay; }
		}

		public String SessionKey
		{
			get
			{
				if( m_sessionKey == null )
				{
					// A key from the query string is reused as is, with no length change; only a
					// newly built key is cut to DefaultSessionKeyLength. Example with a length of
					// 40: one 32-character piece is too short, a second makes 64, and the first 40
					// are kept.
					m_sessionKey = Request.QueryString[ "key" ];
					if( m_sessionKey == null )
					{
						m_sessionKey = BuildSessionKey();
						while( m_sessionKey.Length < DefaultSessionKeyLength )
						{
							m_sessionKey += BuildSessionKey();
						}
						m_sessionKey = m_sessionKey.Substring( 0, Convert.ToInt32( DefaultSessionKeyLength ) );
					}
				}


				return m_sessionKey;
			}
		}

		private string BuildSessionKey()
		{
			byte[] keyBytes = new byte[ 16 ];
			using( var rng = new RNGCryptoServiceProvider() )
			{
				rng.GetBytes( keyBytes );
			}
			return BitConverter.ToString( keyBytes ).Replace( "-", "" ).ToLowerInvariant(); // 32 hex chars, no dashes
		}

		private static uint NextSessionId()
		{
			const uint minValue = 100000000;
			const uint range = 899999999;	// values from 100000000 to 999999998
			// Values at or above limit are drawn again so every remainder modulo range is equally
			// likely. uint.MaxValue is 4294967295, leaving 694967299 after four whole ranges, so
			// limit is 3599999996 and about 16% of draws are repeated.
			uint limit = uint.MaxValue - ( uint.MaxValue % range );
			byte[] buffer = new byte[ 4 ];
			uint value;
			using( var rng = new RNGCryptoServiceProvider() )
			{
				do
				{
					rng.GetBytes( buffer );
					value = BitConverter.ToUInt32( buffer, 0 );
				} while( value >= limit );
			}
			return minValue + ( value % range );
		}

		public string SessionId
		{
			get { if( m_sessionId == 0 )
			       {
					   // Zero means not yet set: the id is then taken from the "sid" query value,
					   // and a missing value converts to 0, giving "0". SetupLiveConnect assigns
					   // the field first, so a new session never reads the query string.
					   m_sessionId = Convert.ToUInt32(Request.QueryString["sid"]);
				   }
				   
				   return m_sessionId.ToString();
				 }
		}

		public String IPAddress
		{
			get
			{
				if( m_ipAddress == null )
				{
					m_ipAddress = Request.QueryString[ "ip" ];
				}
				return m_ipAddress;
			}
			set { m_ipAddress = value; }
		}

		public uint PortNumber
		{
			get
			{
				if( m_portNumber == 0 )
				{
					// A missing "port" value converts to 0 and falls back to the configured
					// default, as does an explicit 0.
					m_portNumber = Convert.ToUInt32( Request.QueryString[ "port" ] );

					if( m_portNumber == 0 ) // Revert to default
					{
						m_portNumber = Params.P2PDefaultPort;
					}
				}

				return m_portNumber;
			}
		}

		public uint DllHostPortRange
		{
			get { return Params.P2PDefaultPortAttemptRange; }
		}

		public int ClassesRootEnabled								
		{
			get { return Params.ClassesRootEnabled ? 1 : 0; }
		}

		/// <summary>
		/// The key, ip, port and sid values written here are read back by the getters above, so a
		/// page loaded with this query string reuses the same session values instead of generating
		/// new ones.
		/// </summary>
		public string QueryParameters
		{
			//HtmlEncode is supplied to prevent the possibility that one of these querystring vals contains tag chars
			get { return "agentguid=" + HttpUtility.HtmlEncode(AgentGuid) + "&" +
				"key=" + HttpUtility.HtmlEncode(SessionKey) + "&" +
				"ip=" + HttpUtility.HtmlEncode(IPAddress) + "&" +
				"port=" + HttpUtility.HtmlEncode(Convert.ToString(PortNumber)) + "&" +
				"sid=" + HttpUtility.HtmlEncode(SessionId);
			}
		}

		#region KSingleMachinePage Overloads

		protected override string TabName	// Used to fetch the name of the SingleMachinePage
		{
			get { return "Live Connect".Translate(); }
		}

		protected override TabId TabId		// Used to fetch the tab id of the SingleMachinePage
		{
			get { return TabId.LiveConnect; }
		}

		#endregion KSingleMachinePage Overloads

		#region Server build HTML helpers

		public string GetPlugin( string pluginName )
		{
			Plugin plugin = LiveConnectApplication.Plugins[ pluginName ];
			
			//Always print tag to satisfy 'Reset' button
			if( !FullFeatured )
			{
				return plugin.DisabledTag; //'Offline' state
			}

			// Plugin names not listed in the switch are never denied by role and go straight to
			// the browser and agent checks.
			bool plugin_roleDenied = false;

			switch( pluginName )
			{
				case "LiveConnectRelay":
					// The relay is denied when no other plugin is enabled for this role or relay
					// use is off; RoleNeedsPlugins skips the relay key, so this check does not
					// call back into itself.
					plugin_roleDenied = !RoleNeedsPlugins || !UseRelay;
					break;
				case "DesktopThumbnail":
					plugin_roleDenied = ( !FunctionAccess.UserCanAccess( VSASessionId, TabId.LiveConnect, FunctionId.DesktopThumbnail ) || !RemoteControlAllowed );
					break;
				case "FileManager":
					plugin_roleDenied = ! FunctionAccess.UserCanAccess( VSASessionId, TabId.LiveConnect, FunctionId.FileManager );
					break;
				case "CommandLine":
					plugin_roleDenied = !FunctionAccess.UserCanAccess( VSASessionId, TabId.LiveConnect, FunctionId.CommandShell );
					break;
				case "TaskManager":
					plugin_roleDenied = !FunctionAccess.UserCanAccess( VSASessionId, TabId.LiveConnect, FunctionId.TaskManager );
					break;
				case "RegistryEditor":
					plugin_roleDenied = !FunctionAccess.UserCanAccess( VSASessionId, TabId.LiveConnect, FunctionId.RegistryEditor );
					break;
				case "EventLogging":
					plugin_roleDenied = !FunctionAccess.UserCanAccess( VSASessionId, TabId.LiveConnect, FunctionId.EventViewer );
					break;
				case "LocalUsersGroups":
					plugin_roleDenied = !FunctionAccess.UserCanAccess( VSASessionId, TabId.LiveConnect, FunctionId.TaskManagerUsersAndGroups );
					break;
				case "MessageProtocol":
					plugin_roleDenied = !FunctionAccess.UserCanAccess( VSASessionId, TabId.LiveConnect, FunctionId.DesktopAccess );
					break;
			}

			if( plugin_roleDenied )
			{
				return plugin.DisabledTag;
			}

			// On a Mac browser, plugins without Mac support are left out entirely with an empty
			// string rather than a disabled tag; otherwise the NPAPI tag depends on whether the
			// agent is a Mac.
			if( IsMacOSXBrowser )
			{
				if( plugin.MacEnabled )
				{
					if( IsMacOSXAgent )
					{
						return plugin.NPTagForMacAgent;
					}
					else
					{
						return plugin.NPTag;
					}				
				}
				else // Absent from the page
				{
					return "";
				}
			}
			else if( IsMacOSXAgent )
			{	//Return NPAPI, used by both browsers
				return plugin.CombinedTagForMacAgent;
			}
			else
			{	//Return ActiveX on Windows IE, return NPAPI on Windows browsers, for either IE fallback or Win32 plugin API (NPAPI) 
				return plugin.CombinedTag;
			}
		}

		protected bool RoleNeedsPlugins
		{
			get 
			{
				bool role_needs_plugins = false;

				//Scan plugin set, excluding static plugins
				foreach( KeyValuePair<string, Plugin> plugin_pair in LiveConnectApplication.Plugins.PluginsCollection )
				{
					string plugin_key = plugin_pair.Key;
					
					// A key is skipped when its lower-cased form occurs anywhere in this text, so
					// "LiveConnectRelay", "MSRDPClient" and "viewer" are excluded.
					if( "liveconnectrelay,msrdpclient;viewer".IndexOf( plugin_key.ToLowerInvariant() ) < 0 )
					{
						string tag = GetPlugin( plugin_key );

						// A plugin counts as enabled when GetPlugin returned anything but its
						// disabled tag; the scan stops at the first one.
						if( plugin_pair.Value.DisabledTag != tag )
						{	//This plugin is enabled, show the plugins holding pen
							role_needs_plugins = true;
							break;
						}
					}
				}

				return role_needs_plugins;
			}
		}

		#endregion Server build HTML helpers

		#region LiveConnect via Relay

		public uint MaxRelayWaitDurationSeconds { get { return Params.MaxRelayWaitDurationSeconds; } }
		
		public uint StatsMaxScriptComplete { get { return Params.StatsMaxScriptComplete; } }
		public uint StatsMaxRelayLoaded { get { return Params.StatsMaxRelayLoaded; } }
		public uint StatsMaxRlyConn { get { return Params.StatsMaxRlyConn; } }
		public uint StatsMaxUdtConn { get { return Params.StatsMaxUdtConn; } }
		public uint StatsMaxStun { get { return Params.StatsMaxStun; } }

		protected void SetupLiveConnect()
		{
			if( UseRelay )
			{
				// The IP chosen here is what StartKLCViaDynamicScript sends to the agent, so it
				// must be set before that call.
				IPAddress = "localhost";
			}
			else
			{	//Direct connect requires Agent IP
				var agentIP = new AgentIPAddress( AgentGuid );
				IPAddress = agentIP.IPAddress;
			}

			// A new random id replaces any "sid" from the query string; assigning it before the
			// script is built makes SessionId return this value.
			m_sessionId = NextSessionId();
			StartKLCViaDynamicScript();

			//Log cleanup is only scheduled for non-Mac agents
			if( !IsMacOSXAgent )
			{
				ScheduleCleanupKLCLogsViaDynamicScript();
			}
		}
		
		public long StartKLCScriptId { get; set; }

		private void StartKLCViaDynamicScript()
		{
			string portRange = string.Format( "{0}-{1}", PortNumber, PortNumber + DllHostPortRange  );// e.g. 5721-5731

			var startKLCScript = new StartKLCScript()
			{
				AgentGuid = AgentGuid,
				AgentPort = 0,
				IPAddress = IPAddress,
				AgentOperatingSystem = OsInfo.OperatingSystemType,
				UseRelay = UseRelay,
				ServiceIPAddressList = ServiceIpAddressList,
				PortRange = portRange,
				SessionId = SessionId,
				SessionKey = SessionKey
			};
			startKLCScript.ScheduleFirst( AgentGuid, LoggedInAdmin.Name );
			// StartKLCScriptId holds the id assigned by scheduling, so it is only meaningful after
			// ScheduleFirst returns.
			StartKLCScriptId = startKLCScript.Id;
		}


		/// <summary>
		/// Schedules a script on the agent, one hour from now, that cleans up the KLC log files
		/// </summary>
		private void ScheduleCleanupKLCLogsViaDynamicScript()
		{
			var cleanKLCScript = new CleanKLCLogsScript( AgentGuid );
			cleanKLCScript.ScheduleOn( AgentGuid, DateTime.Now.AddHours(1) );
		}
		#endregion LiveConnect via Relay
	}
}
