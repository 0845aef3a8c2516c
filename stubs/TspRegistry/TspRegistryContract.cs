// Stand-in for Cyteren.TspRegistry.Contract: the remoting contract of the TSP registry service
// (terminal-server mode), with only the members the TSP calls.
using System;
using System.Collections.Generic;

namespace Cyteren.TspRegistry.Contract
{
    public static class TspConstants
    {
        /// <summary>Where the registry service listens.</summary>
        public const string IpcAddressForTsp = "ipc://CYTEREN-TSPREG/WinClientRegistry";
        /// <summary>Where the TSP listens for the service's callbacks.</summary>
        public const string IpcPortForTsp = "CYTEREN-TSP-REG";
        public const string ChannelGuidToTsp = "{0C8B1D2E-3F40-4A5B-8C6D-7E8F9A0B1C01}";
    }

    /// <summary>A WinClient: the Windows user of a terminal-server session and the IPC port of its UCI server.</summary>
    [Serializable]
    public class WinClientInformation
    {
        public WinClientInformation(string remotingPort, string windowsUserName, string hostName)
        {
            RemotingPort = remotingPort;
            WindowsUserName = windowsUserName;
            HostName = hostName;
        }

        public string RemotingPort { get; private set; }
        public string WindowsUserName { get; private set; }
        public string HostName { get; private set; }

        public override bool Equals(object obj)
        {
            WinClientInformation other = obj as WinClientInformation;
            return other != null && RemotingPort == other.RemotingPort
                && WindowsUserName == other.WindowsUserName && HostName == other.HostName;
        }

        public override int GetHashCode()
        {
            return (RemotingPort ?? "").GetHashCode() ^ (WindowsUserName ?? "").GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0}@{1}", WindowsUserName, RemotingPort);
        }
    }

    public interface IRegistryEventListener
    {
        void ClientRegistered(WinClientInformation s);
        void ClientUnregistered(WinClientInformation s);
    }

    public interface IWinClientRegistry
    {
        bool Attach(IRegistryEventListener listener);
        void Detach(IRegistryEventListener listener);
        bool KeepAlive(IRegistryEventListener listener);
        ICollection<WinClientInformation> GetClients();
        void UnregisterClient(WinClientInformation wci);
    }
}
