/*
 * Opens and closes the agent's TCP port in Windows Firewall, choosing between two COM APIs by OS
 * major version. On version 6 and later it adds or removes a named rule through the FwPolicy2
 * object. Before that, it edits the current profile's globally open port list through the legacy
 * manager created in the constructor. OpenPorts and ClosePorts first check IsFirewallEnabled and
 * return true without changes when it is false, which also covers a legacy manager that could not
 * be created. The port comes from the AgentConfig passed in; the rule name is the fixed constant.
 */
using System;
using System.Linq;

namespace WelmeTec
{
    class FWManager
    {
        private const string DALREDORVSA_AGENT_PORT_NAME = "DalredorConnect View Edition Server Agent port";
        private const string PROGID_OPEN_PORT = "HNetCfg.FWOpenPort";
        private const string PROG_ID_AUTHORIZED_APPLICATION = "HNetCfg.FwAuthorizedApplication";

        private Logger logger;
        private AgentConfig config;
        /// <summary>
        /// Legacy firewall manager; left null when creation fails, which makes IsFirewallInstalled
        /// and IsFirewallEnabled false.
        /// </summary>
        private NetFwTypeLib.INetFwMgr fwManager;

        /// <summary>
        /// The three profile bits that IsFirewallEnabled tests against the active profile mask.
        /// </summary>
        private NetFwTypeLib.NET_FW_PROFILE_TYPE2_[] types =
              new NetFwTypeLib.NET_FW_PROFILE_TYPE2_[3];

        public FWManager(AgentConfig config)
        {
            types[0] = NetFwTypeLib.NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN;
            types[1] = NetFwTypeLib.NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE;
            types[2] = NetFwTypeLib.NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC;
            this.config = config;
            logger = Logger.Instance;
            try
            {
                // With throwOnError false, an unknown ProgID gives a null type. CreateInstance
                // then throws ArgumentNullException, which lands in the same catch as a failed
                // cast.
                var type = Type.GetTypeFromProgID("HNetCfg.FwMgr", false);
                fwManager = Activator.CreateInstance(type) as NetFwTypeLib.INetFwMgr;
                if (fwManager == null)
                {
                    throw new Exception("FWManager: fwManager is NULL");
                }
            }
            catch (Exception e)
            {
                logger.Write("FWManager: Can't create Firewall Manager Instance: {0}", e.Message);
                logger.Write("FWManager: Firewall manager service disabled or not installed");
            }
        }

        /// <summary>
        /// Returns true when an enabled entry with this port number, of any protocol, is in the
        /// legacy globally open list, or when the firewall is off.
        /// </summary>
        protected bool IsPortOpened(int portNumber)
        {
            if (!IsFirewallEnabled)
            {
                logger.Write("FWManager: Test firewall port {0}. Firewall disabled. Operation skipped", portNumber);
                return true;
            }
            var profile = fwManager.LocalPolicy.CurrentProfile;
            var openPorts = profile.GloballyOpenPorts;
            var ports = openPorts.Cast<NetFwTypeLib.INetFwOpenPort>();
            var port = ports.FirstOrDefault(x => x != null && x.Port == portNumber && x.Enabled);
            if (port == null)
            {
                return false;
            }
            return true;
        }

        public bool OpenPorts()
        {
            if (!IsFirewallEnabled)
            {
                logger.Write("FWManager: Opening firewall port {0}. Firewall disabled. Operation skipped", config.Port);
                return true;
            }
            var result = true;
            try
            {
                // Any exception from either branch is swallowed and reported as false.
                if (IsVistaOrSeven())
                {
                    SetPortsStateVista7(true);
                }
                else
                {
                    OpenPortsXP();
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }

        private void OpenPortsXP()
        {
            OpenPortXP(config.Port, DALREDORVSA_AGENT_PORT_NAME);
        }

        /// <summary>
        /// Builds a TCP open-port entry with scope all and adds it to the current profile. A null
        /// COM instance is only logged and returns normally, so OpenPorts still reports true. A
        /// failing Add is rethrown with only its message, which OpenPorts turns into false.
        /// </summary>
        private void OpenPortXP(int portNumber, string portName)
        {
            var type = Type.GetTypeFromProgID(PROGID_OPEN_PORT);
            var openPort = Activator.CreateInstance(type) as NetFwTypeLib.INetFwOpenPort;
            if (openPort == null)
            {
                logger.Write("FWManager: Cant create rule for {0} port", config.Port);
                return;
            }
            logger.Write("FWManager: Firewall port's rule created!");
            openPort.Name = portName;
            openPort.Port = portNumber;
            openPort.Protocol = NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
            openPort.Scope = NetFwTypeLib.NET_FW_SCOPE_.NET_FW_SCOPE_ALL;
            try
            {
                fwManager.LocalPolicy.CurrentProfile.GloballyOpenPorts.Add(openPort);
            }
            catch (Exception exc)
            {
                logger.Write("FWManager: Opening firewall port {0}. Operation failed. Reason: {1}", portNumber, exc.Message);
                throw new Exception(exc.Message);
            }
        }

        /// <summary>
        /// Returns true on every path that doesn't throw. A failure in ClosePortXP propagates to
        /// the caller, while ClosePortVista7 logs and swallows its own errors.
        /// </summary>
        public bool ClosePorts()
        {
            if (!IsFirewallEnabled)
            {
                logger.Write("FWManager: Firewall disabled. Operation skipped");
                return true;
            }
            // From NT 6 on, OpenPorts adds a policy rule, which the legacy open-port list checked by
            // IsPortOpened doesn't show, so the rule is removed by name. The legacy path closes only
            // a port that shows up in that list.
            if (IsVistaOrSeven() || IsPortOpened(config.Port))
            {
                if (IsVistaOrSeven())
                {
                    ClosePortVista7(DALREDORVSA_AGENT_PORT_NAME);
                }
                else
                {
                    ClosePortXP(config.Port);
                }
            }
            else
            {
                logger.Write("FWManager: Closing firewall port {0}. Port already closed. Operation skipped", config.Port);
            }
            return true;
        }

        public void ClosePortXP(int portNumber)
        {
            var profile = fwManager.LocalPolicy.CurrentProfile;
            var openPorts = profile.GloballyOpenPorts;
            try
            {
                // Removes by port number and TCP, not by name, so any TCP entry on this port is
                // removed.
                openPorts.Remove(portNumber, NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);
                logger.Write("FWManager: Port {0} succesfully closed", portNumber);
            }
            catch (Exception exc)
            {
                logger.Write("FWManager: Closing firewall port {0}. Operation failed. Reason: {1}", portNumber, exc.Message);
                throw new Exception(exc.Message);
            }
            logger.Write("FWManager: Firewall port {0} closed.", portNumber);
        }

        public void ClosePortVista7(string portName)
        {
            // An unregistered FwPolicy2 ProgID returns without logging.
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (type == null)
            {
                return;
            }
            try
            {
                var fwPolicy2 = (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(type);
                fwPolicy2.Rules.Remove(portName);
                logger.Write("FWManager: Port {0} succesfully closed", portName);
            }
            catch
            {
                logger.Write("FWManager: Can't remove rule from firewall");
            }
        }

        public bool IsFirewallEnabled
        {
            get
            {
                var firewallState = false;
                // Both branches need the legacy manager to exist; without it the property is false
                // on any OS.
                if (IsFirewallInstalled)
                {
                    if (!IsVistaOrSeven())
                    {
                        firewallState = fwManager.LocalPolicy.CurrentProfile.FirewallEnabled;
                    }
                    else
                    {
                        var fwPolicy2 = GetCurrentPolicy();
                        var currentProfiles = (NetFwTypeLib.NET_FW_PROFILE_TYPE2_)fwPolicy2.CurrentProfileTypes;
                        // Tests each active profile and stops at the first disabled one, so the
                        // result is true only when every active profile has the firewall on.
                        // Example: with mask DOMAIN|PUBLIC and public off, domain gives true,
                        // private is skipped, public gives false and breaks. With no matching bits
                        // the result stays false.
                        foreach (var profile in types)
                        {
                            if ((currentProfiles & profile) != 0)
                            {
                                firewallState = fwPolicy2.get_FirewallEnabled(profile);
                                if (!firewallState)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                return firewallState;
            }
        }

        public bool IsFirewallInstalled
        {
            get
            {
                if (fwManager != null && fwManager.LocalPolicy != null && fwManager.LocalPolicy.CurrentProfile != null)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Compares only the major version: 6 or above returns true, so all later releases take the
        /// policy-rule path too.
        /// </summary>
        public bool IsVistaOrSeven()
        {
            if (Environment.OSVersion.Version.Major < 6)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates a new policy object on each call; nothing is cached.
        /// </summary>
        private NetFwTypeLib.INetFwPolicy2 GetCurrentPolicy()
        {
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            return (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(type);
        }

        public void SetPortsStateVista7(bool state)
        {
            SetPortStateVista7(state, config.Port, DALREDORVSA_AGENT_PORT_NAME);
        }

        /// <summary>
        /// Adds an allow rule for TCP on portNumber across all interface types, enabled or disabled
        /// according to state. If a rule with this name and exactly this port string exists,
        /// nothing changes, even when its enabled state differs. A same-named rule on another port
        /// gets a second rule beside it.
        /// </summary>
        public void SetPortStateVista7(bool state, int portNumber, string portName)
        {
            // An unregistered ProgID makes CreateInstance throw, which OpenPorts turns into false.
            var fwPolicy2 = (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            if (fwPolicy2 == null)
            {
                return;
            }
            var rules = fwPolicy2.Rules;
            foreach (NetFwTypeLib.INetFwRule rule in rules)
            {
                // LocalPorts is compared as a string: "8889" matches, but a rule listing a range
                // or several ports doesn't.
                if (rule.Name.Equals(portName) && rule.LocalPorts.Equals(portNumber.ToString()))
                {
                    logger.Write("FWManager: Firewall rule for " + portName + " already exists");
                    return;
                }
            }
            var type = Type.GetTypeFromProgID("HNetCfg.FWRule");
            var fwRule = Activator.CreateInstance(type) as NetFwTypeLib.INetFwRule;
            if (fwRule != null)
            {
                fwRule.Action = NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                fwRule.Name = portName;
                fwRule.Protocol = (int)NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
                fwRule.LocalPorts = portNumber.ToString();
                fwRule.InterfaceTypes = "All";
                fwRule.Enabled = state;
                fwPolicy2.Rules.Add(fwRule);
                logger.Write("FWManager: Firewall rule for {0}:{1} {2}", portName, portNumber, state ? "activated" : "disabled");
            }
        }
    }
}
