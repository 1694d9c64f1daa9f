using System;
using System.Collections.Generic;

namespace Mirovex.Core.Interface.Data
{
    public enum ServerType
    {
        Config,
        CommandProcessor
    }

    public enum ConnectionType
    {
        TCP,
        SSL,
        HTTP
    }

    /// <summary>
    /// The instrument and the servers through which clients reach it.
    /// </summary>
    public class SystemInfo
    {
        public string Model { get; set; }
        public string SoftwareVersion { get; set; }
        public string SerialNumber { get; set; }
        public string CommunicationProtocolVersion { get; set; }
        public DateTime BuildDate { get; set; }
        public List<ServerInfo> Servers { get; set; } = new List<ServerInfo>();

        /// <summary>
        /// The first server of that type whose ConnectionType names connectionType, ignoring
        /// case, or null.
        /// </summary>
        public ServerInfo FindServer(ServerType serverType, ConnectionType connectionType)
        {
            return Servers.Find(s => s.ServerType == serverType
                && string.Equals(s.ConnectionType, connectionType.ToString(), StringComparison.OrdinalIgnoreCase));
        }
    }

    public class ServerInfo
    {
        public ServerType ServerType { get; set; }
        public string CommunicationProtocolVersion { get; set; }
        public string ConnectionType { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Path { get; set; }
    }
}
