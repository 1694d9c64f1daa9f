using System.Linq;
using System.Reflection;

namespace Mirovex.Core.Server.Properties
{
    internal static class Resources
    {
        /// <summary>
        /// The date and time of the build, which the build stamps into the assembly's metadata.
        /// </summary>
        internal static string BuildDateTime
        {
            get
            {
                return typeof(Resources).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                    .First(a => a.Key == "BuildDateTime").Value;
            }
        }
    }
}
