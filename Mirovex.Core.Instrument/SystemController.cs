using Mirovex.Core.Interface.Data;

namespace Mirovex.Core.Instrument
{
    /// <summary>
    /// The system's commands: CmdProcessor runs each public method as the command of its name.
    /// </summary>
    public class SystemController
    {
        public static SystemController Current = null;

        /// <summary>
        /// Cached by the host, which keeps its list of servers up to date; the getter is the
        /// command get_SysInfo.
        /// </summary>
        public static SystemInfo SysInfo { get; set; }
    }
}
