using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Mirovex.Core.Server
{
	/// <summary>
	/// Run by ManagedInstallerClass for -i and -u: installs the host as its service, with the
	/// start mode that -a, -m or -d chose.
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		public ProjectInstaller()
		{
			Installers.Add(new ServiceProcessInstaller() { Account = ServiceAccount.LocalSystem });
			Installers.Add(new ServiceInstaller() { ServiceName = Host._srvName, StartType = new Program().StartMode });
		}
	}
}
