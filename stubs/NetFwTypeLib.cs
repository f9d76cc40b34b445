// Stand-in for NetFwTypeLib, the COM interop assembly that Windows builds from the Windows
// Firewall API (FirewallAPI.dll). It holds only the types and members FWManager calls. Nothing
// implements these interfaces: on Windows the firewall's COM classes do, created through their
// ProgIDs. Where no Windows Firewall exists, FWManager can't create its manager and skips every
// firewall operation.
using System.Collections;

namespace NetFwTypeLib
{
    public enum NET_FW_PROFILE_TYPE2_
    {
        NET_FW_PROFILE2_DOMAIN = 1,
        NET_FW_PROFILE2_PRIVATE = 2,
        NET_FW_PROFILE2_PUBLIC = 4
    }

    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_TCP = 6
    }

    public enum NET_FW_SCOPE_
    {
        NET_FW_SCOPE_ALL = 0
    }

    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_ALLOW = 1
    }

    public interface INetFwMgr
    {
        INetFwPolicy LocalPolicy { get; }
    }

    public interface INetFwPolicy
    {
        INetFwProfile CurrentProfile { get; }
    }

    public interface INetFwProfile
    {
        bool FirewallEnabled { get; }
        INetFwOpenPorts GloballyOpenPorts { get; }
    }

    public interface INetFwOpenPorts : IEnumerable
    {
        void Add(INetFwOpenPort port);
        void Remove(int portNumber, NET_FW_IP_PROTOCOL_ ipProtocol);
    }

    public interface INetFwOpenPort
    {
        string Name { get; set; }
        int Port { get; set; }
        NET_FW_IP_PROTOCOL_ Protocol { get; set; }
        NET_FW_SCOPE_ Scope { get; set; }
        bool Enabled { get; }
    }

    public interface INetFwPolicy2
    {
        int CurrentProfileTypes { get; }
        bool get_FirewallEnabled(NET_FW_PROFILE_TYPE2_ profileType);
        INetFwRules Rules { get; }
    }

    public interface INetFwRules : IEnumerable
    {
        void Add(INetFwRule rule);
        void Remove(string name);
    }

    public interface INetFwRule
    {
        string Name { get; set; }
        string LocalPorts { get; set; }
        int Protocol { set; }
        NET_FW_ACTION_ Action { set; }
        string InterfaceTypes { set; }
        bool Enabled { set; }
    }
}
