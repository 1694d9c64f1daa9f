using Mirovex.Core.NLog;

namespace Mirovex.Core.Instrument
{
    /// <summary>
    /// The configuration's commands: CmdProcessor runs each public method as the command of its
    /// name. None is defined yet.
    /// </summary>
    public class ConfigController
    {
        public static ConfigController Current = null;

        public ConfigController(string configFolder, bool simulationMode, LogLevel logLevel)
        {
        }
    }
}
