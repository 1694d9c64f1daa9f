/*
 * Reads a configuration section with one "service" element whose required "host" and "port"
 * attributes both come back as strings; the port is not converted to a number here.
 */
using System.Configuration;

namespace Mirovex.Core.Server
{
    public class ServiceConfig : ConfigurationSection
    {
        [ConfigurationProperty("service")]
        public ServiceConfigItem Service
        {
            get { return this["service"] as ServiceConfigItem; }
        }
    }

    public class ServiceConfigItem : ConfigurationElement
    {
        [ConfigurationProperty("host", IsRequired = true)]
        public string Host
        {
            get { return this["host"] as string; }
        }
        [ConfigurationProperty("port", IsRequired = true)]
        public string Port
        {
            get { return this["port"] as string; }
        }
    }
}
