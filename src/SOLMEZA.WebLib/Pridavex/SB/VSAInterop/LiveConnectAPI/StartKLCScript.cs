/*
 * Builds the agent procedure that starts a live connect session on one agent. Callers set the
 * public inputs. PrepareForCreate rejects missing values, names the procedure and defines the
 * install directory variable. It then writes relay files when relays are on, writes the service
 * files, and adds a run of the connect host. When relays are on, a run of the relay service is
 * added after it. Each run is added in the form the agent's operating system takes.
 */
using System;
using System.Security.Cryptography;
using System.Web;

using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.Agent;
using Pridavex.SB.VSAInterop.AgentProcedure.Action;
using Pridavex.SB.VSAInterop.KServer;
using Pridavex.SB.VSAInterop.Log;
using Pridavex.SB.VSAInterop.Admin;

namespace Pridavex.SB.VSAInterop.LiveConnectAPI
{
    public class StartKLCScript : LoadKLCServiceFilesBaseScript
    {
        /* Required Inputs */
        public string AgentGuid { get; set; }
        public int AgentPort { get; set; }
        public string IPAddress { get; set; }
        public string ServiceIPAddressList { get; set; }
        public string SessionId { get; set; }
        public string SessionKey { get; set; }
        public string PortRange { get; set; }
        public string NameOverrideFormat { get; set; }

        /// <summary>
        /// Windows agents get a DLL run of the name plus ".dll"; macOS agents get a process run of
        /// the bare name. Any other OS value leaves the plain ScriptAction, which is still added.
        /// </summary>
        private void AddRunCommand(string commandNameNoExtension, string commandLine)
        {
            ScriptAction action = new ScriptAction();
            if (AgentOperatingSystem == OperatingSystemType.Windows)
            {
                action = new RunDLLComand(commandNameNoExtension + ".dll", commandLine, true, false);
            }
            else if (AgentOperatingSystem == OperatingSystemType.MacOSX)
            {
                action = new RunProcCommand(commandNameNoExtension, commandLine, RunProcCommand.RunFlagType.RunOnce);
            }
            AddAction(action, false);
        }

        /* Create the AgentProcedure, install, and start everything */
        protected override void PrepareForCreate()
        {
            // AgentPort, ServiceIPAddressList and NameOverrideFormat are not checked here,
            // although the relay command line uses the first two.
            if (string.IsNullOrEmpty(AgentGuid) ||
                string.IsNullOrEmpty(IPAddress) ||
                string.IsNullOrEmpty(SessionId) ||
                string.IsNullOrEmpty(SessionKey) ||
                string.IsNullOrEmpty(PortRange) ||
                (AgentOperatingSystem == OperatingSystemType.Unknown))
            {
                throw new ArgumentException("Must specify all properties before creating the Start KLC Script");
            }

            AgentName an = new AgentName(AgentGuid);
            // A null NameOverrideFormat falls back to the default. An override can use {0} for the
            // agent display name and {1} for the session id.
            Name = string.Format((NameOverrideFormat ?? "Start KLC on {0} - {1}"), an.DisplayNameWithDefault, SessionId);

            // Defined before the relay and service files are written, so those actions can refer
            // to the directory by name.
            AddAction(new DefineAgentInstallDirectoryPath("agentInstallDir"));

            if (UseRelay)
            {
                WriteRelay();
            }

            WriteServices();

            // With PortRange "5721-5730", SessionKey "abc" and SessionId "42", the arguments end
            // with "-p 5721-5730 -k abc -i 42".
            string cmdLine = string.Format("-s {0} -p {1} -k {2} -i {3}", IPAddress, PortRange, SessionKey, SessionId);
            AddRunCommand("DllLiveConnectHost", cmdLine);

            if (UseRelay)
            { 
                string relayCmdLine = string.Format("-s {0} -p {1} -l {2} -d {3} -k {4}", ServiceIPAddressList, AgentPort, SessionId, PortRange, SessionKey);
                // Each STUN option is appended only when its parameter is non-empty. When both are
                // set, -u comes before -m.
                if (Params.StunServerOverrideIP.Length > 0)
                {
                    relayCmdLine += string.Format(" -u {0}", Params.StunServerOverrideIP);
                }
                if (Params.PrimaryStunServerAddress.Length > 0)
                {
                   relayCmdLine += string.Format(" -m {0}",Params.PrimaryStunServerAddress);
                }
                AddRunCommand("LiveConnectRelayService", relayCmdLine);
            }
        }
    }
}
