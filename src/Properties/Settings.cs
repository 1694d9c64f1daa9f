/*
 * Read-only, typed access to the host's application-scoped settings. Each property reads its value
 * through the base class indexer under its own name, and falls back to its DefaultSettingValue
 * when the config file gives none.
 */
using System.Configuration;

namespace Mirovex.Core.Server.Properties
{
    /// <summary>
    /// The host's settings and their defaults, which the applicationSettings section of
    /// Mirovex.Core.Server.exe.config may override.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one shared instance so that reads from several threads go through
        /// a lock.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Lowercase here, and the SysInfo test expects the text "tcp" as written. FindServer
        /// ignores case when it compares.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("tcp")]
        public string CmdConnType { get { return (string)this["CmdConnType"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("localhost")]
        public string CmdHost { get { return (string)this["CmdHost"]; } }

        /// <summary>
        /// The string default is converted to the property's int type, so the cast holds. The
        /// tests' CmdPort of 5000 relies on this default.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("5000")]
        public int CmdPort { get { return (int)this["CmdPort"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string CmdPath { get { return (string)this["CmdPath"]; } }

        /// <summary>
        /// Together with ConfigPort, this default gives the "http:8080" entry that the SysInfo test
        /// expects first in the server list.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("http")]
        public string ConfigConnType { get { return (string)this["ConfigConnType"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("localhost")]
        public string ConfigHost { get { return (string)this["ConfigHost"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("8080")]
        public int ConfigPort { get { return (int)this["ConfigPort"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("/config")]
        public string ConfigPath { get { return (string)this["ConfigPath"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("Mirovex")]
        public string SystemModel { get { return (string)this["SystemModel"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("0000")]
        public string SystemSN { get { return (string)this["SystemSN"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("1.0")]
        public string ServerCommProtocolVersion { get { return (string)this["ServerCommProtocolVersion"]; } }

        /// <summary>
        /// ProgramTests expects no TRACE lines under this Info default unless -v is given.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("Info")]
        public string LogLevel { get { return (string)this["LogLevel"]; } }
    }
}
