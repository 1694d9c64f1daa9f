/*
 * Runs the server's start and stop sequence as a ServiceBase, and can also be driven directly from
 * a console process. OnStart creates or reuses the process-wide system, config and instrument
 * controllers, then both command processors, in a fixed order. It records server endpoints in the
 * SystemInfo shared through SystemController.SysInfo. It starts the plain and SSL command
 * processors only when the configured command connection type is TCP. OnStop stops both
 * processors, clears their Current instances and removes their SystemInfo entries.
 */
using Mirovex.Core.Interface.Data;
using Mirovex.Core.Interface;
using Mirovex.Core.Instrument;
using Mirovex.Core.NLog;
using Mirovex.Core.Script;
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceProcess;
using System.Reflection;
using System.Diagnostics;
using System.Configuration;

namespace Mirovex.Core.Server
{
	public class Host : ServiceBase
	{
		/// <summary>
		/// Name applied to ServiceName by InitializeComponent.
		/// </summary>
		internal const string _srvName = "Mirovex Core Server";
		
		private RunMode _runMode;
		/// <summary>
		/// Static, so the flag from the latest Host constructor is what CreateConfigController,
		/// CreateInstrumentController and StartCmdProcessor read.
		/// </summary>
		private static bool _simulationMode = false;
		private static bool _logToConsole;
		/// <summary>
		/// Set by Program from -v; it must be set before OnStart, because it is only read when the
		/// instrument controller is constructed.
		/// </summary>
		private static bool _verbose;
		
		//Service Hosts
		private static ServiceHost _instrumentControllerHost;
		private static ServiceHost _systemControllerHost;
		private static ServiceHost _scriptControllerHost;
		private static ServiceHost _configControllerHost;

		public static bool LogToConsole
		{
			get { return _logToConsole; }
			set { _logToConsole = value; }
		}

		public static bool Verbose
		{
			get { return _verbose; }
			set { _verbose = value; }
		}

		public static ServiceHost InstrumentControllerHost
		{
			get { return _instrumentControllerHost; }
			private set { _instrumentControllerHost = value; }
		}

		public static ServiceHost SystemControllerHost
		{
			get { return _systemControllerHost; }
			private set { _systemControllerHost = value; }
		}

		public static ServiceHost ScriptControllerHost
		{
			get { return _scriptControllerHost; }
			private set { _scriptControllerHost = value; }
		}

		public static ServiceHost ConfigControllerHost
		{
			get { return _configControllerHost; }
			private set { _configControllerHost = value; }
		}

		/// <summary>
		/// Upgrade migrates application settings from a previous installed version, so later reads
		/// of Properties.Settings see carried-over values.
		/// </summary>
		public Host(RunMode runMode, bool simulationMode)
		{
			_runMode = runMode;
			_simulationMode = simulationMode;
			Properties.Settings.Default.Upgrade();
		}

		private void InitializeComponent()
		{
			this.ServiceName = _srvName;
		}

		/// <summary>
		/// Lets a foreground or console process reuse the service start path by calling OnStart
		/// directly, without the service control manager.
		/// </summary>
		public void Run(string[] args)
		{
			Console.WriteLine("starting...");
			OnStart(args);
		}

		/// <summary>
		/// Runs this class's OnStop first, which stops both command processors and logs, then the
		/// ServiceBase handling.
		/// </summary>
		public void Stop()
		{
			OnStop();
			base.OnStop();
		}

		protected override void OnPause()
		{
			base.OnPause();
		}

		protected override void OnContinue()
		{
			base.OnContinue();
		}

		/// <summary>
		/// On system shutdown the command processors are stopped the same way as on a normal stop.
		/// </summary>
		protected override void OnShutdown()
		{
			this.OnStop();
			base.OnShutdown();
		}

		/// <summary>
		/// Controllers are created before the command processors, and the processors are created
		/// before they are started; creation happens regardless of connection type.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			try
			{
				Properties.Settings.Default.Upgrade();
			
				// Get entry assembly and its version info
				Assembly asm = Assembly.GetEntryAssembly();
				FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location);
				Utils.WriteMsg("Mirovex Core Server " + fvi.ProductVersion, _runMode, EventLogEntryType.Information);

				CreateSystemController();

				CreateConfigController();

				CreateInstrumentController();

				PrepareForCmdProcessor();

				Console.WriteLine("starting cmd server...");

				CreateCmdProcessor();

				CreateSSLCmdProcessor();

				// The setting is trimmed and lowercased before comparison, so " TCP " starts both
				// processors, while "HTTP" leaves both created but not started.
				if (Properties.Settings.Default.CmdConnType.Trim().ToLower() == ConnectionType.TCP.ToString().ToLower())
				{
				  StartCmdProcessor();

				  StartSSLCmdProcessor();
				}
			}
			catch (Exception ex)
			{
				string errmsg = string.Format("OnStart ERROR: {0}", ex.Message);
				if (ex.InnerException != null)
				{
					errmsg = string.Format("{0}; Inner Exception: {1}", errmsg, ex.InnerException.Message);
				}
				Console.WriteLine(errmsg);
				Utils.WriteMsg(errmsg, _runMode, EventLogEntryType.Error);
			}
		}

		private void host_Closing(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Builds SystemInfo from settings only when SystemController.SysInfo is null and stores it
		/// back, so later calls share the same instance and its Servers list. The build step
		/// converts the BuildDateTime resource with Convert.ToDateTime, which throws if that text
		/// is not a date.
		/// </summary>
		public SystemInfo GetSysInfo()
		{
			SystemInfo si = SystemController.SysInfo;
			if (si == null)
			{
				si = new SystemInfo() 
				{
					Model = Properties.Settings.Default.SystemModel,
					SoftwareVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(4),
					SerialNumber = Properties.Settings.Default.SystemSN,
					CommunicationProtocolVersion = Properties.Settings.Default.ServerCommProtocolVersion,
					BuildDate = Convert.ToDateTime(Properties.Resources.BuildDateTime)
				};
			}
			SystemController.SysInfo = si;
			return si;
		}

		/// <summary>
		/// Adds a Config server entry to SystemInfo when no Config/HTTP entry is found; its
		/// connection type comes from the ConfigConnType setting. Errors are logged at Information
		/// level and swallowed, so startup continues.
		/// </summary>
		private void PrepareForCmdProcessor()
		{
			try
			{
				SystemInfo si = this.GetSysInfo();
				ServerInfo config = si.FindServer(ServerType.Config, ConnectionType.HTTP);
				if (config == null)
				{
					config = new ServerInfo()
					{
						ServerType = ServerType.Config,
						CommunicationProtocolVersion = Properties.Settings.Default.ServerCommProtocolVersion,
						ConnectionType = Properties.Settings.Default.ConfigConnType,
						Host = Properties.Settings.Default.ConfigHost,
						Port = Properties.Settings.Default.ConfigPort,
						Path = Properties.Settings.Default.ConfigPath
					};
					si.Servers.Add(config);
				}
			}
			catch (Exception ex)
			{
				Utils.WriteMsg("TCP/IP CmdProcessor Preperation Failed. " + ex.Message, _runMode, EventLogEntryType.Information);
			}
		}

		/// <summary>
		/// Reuses an existing CmdProcessor.Current; otherwise creates one with an empty Host and
		/// the configured CmdPort.
		/// </summary>
		private void CreateCmdProcessor()
		{
			CmdProcessor cp = CmdProcessor.Current;
			if (cp == null)
			{
				cp = new CmdProcessor()
				{
					Host = string.Empty,
					Port = Properties.Settings.Default.CmdPort
				};
			}
			CmdProcessor.Current = cp;
		}

		private void CreateSSLCmdProcessor()
		{
			SSLCommandProcessor ssl = SSLCommandProcessor.Current;
			if (ssl == null)
			{
				// The SSL port is derived from the command port, e.g. CmdPort 5000 gives 5005.
				ssl = new SSLCommandProcessor()
				{
					Host = string.Empty,
					Port = Properties.Settings.Default.CmdPort + 5
				};
			}
			SSLCommandProcessor.Current = ssl;
		}

		/// <summary>
		/// SimulationMode is assigned before Start so the processor starts in the right mode. The
		/// TCP entry is added to SystemInfo only after Start returns; if Start throws, no entry is
		/// added and the message is logged.
		/// </summary>
		private void StartCmdProcessor()
		{
			CmdProcessor.SimulationMode = _simulationMode;

			CmdProcessor cmdProc = CmdProcessor.Current;
			if (cmdProc != null)
			{
				try
				{
					cmdProc.Start();
					Console.WriteLine("Starting cmd processor...");

					SystemInfo si = this.GetSysInfo();
					ServerInfo config = si.FindServer(ServerType.CommandProcessor, ConnectionType.TCP);
					if (config == null)
					{
						config = new ServerInfo()
						{
							ServerType = ServerType.CommandProcessor,
							CommunicationProtocolVersion = Properties.Settings.Default.ServerCommProtocolVersion,
							ConnectionType = Properties.Settings.Default.CmdConnType,
							Host = Properties.Settings.Default.CmdHost,
							Port = Properties.Settings.Default.CmdPort,
							Path = Properties.Settings.Default.CmdPath
						};
						si.Servers.Add(config);
					}
					Console.WriteLine("");
					// The printed address uses the CmdHost setting, not the Host value the
					// processor was created with.
					Console.WriteLine("Command Processor address:\t{0}:{1}",Properties.Settings.Default.CmdHost,Properties.Settings.Default.CmdPort.ToString());

				}
				catch (Exception ex)
				{
					Utils.WriteMsg("Command Processor not running. " + ex.Message, _runMode, EventLogEntryType.Information);
				}
			}
		}

		private void StartSSLCmdProcessor()
		{
			SSLCommandProcessor ssl = SSLCommandProcessor.Current;
			if (ssl != null)
			{
				try
				{
					ssl.Start(string.Empty);
					Console.WriteLine("Starting ssl cmd processor...");
					SystemInfo si = this.GetSysInfo();
					// The entry's port is taken from the running processor, so it matches whatever
					// port an existing Current instance already had.
					ServerInfo config = si.FindServer(ServerType.CommandProcessor, ConnectionType.SSL);
					if (config == null)
					{
						config = new ServerInfo()
						{
							ServerType = ServerType.CommandProcessor,
							CommunicationProtocolVersion = Properties.Settings.Default.ServerCommProtocolVersion,
							ConnectionType = ConnectionType.SSL.ToString(),
							Host = Properties.Settings.Default.CmdHost,
							Port = ssl.Port,
							Path = Properties.Settings.Default.CmdPath
						};
						si.Servers.Add(config);
					}
					Console.WriteLine("");
					Console.WriteLine("SSL Command Processor address:\t{0}:{1}", Properties.Settings.Default.CmdHost, ssl.Port.ToString());
				}
				catch (Exception ex)
				{
					Utils.WriteMsg("Command Processor not running. " + ex.Message, _runMode, EventLogEntryType.Information);
				}
			}
		}

		/// <summary>
		/// Does nothing when no processor is current, so calling it again after a stop has no
		/// effect. Clearing Current makes a later CreateCmdProcessor build a fresh instance.
		/// </summary>
		public void StopCmdProcessor()
		{
			if (CmdProcessor.Current != null)
			{
				CmdProcessor.Current.Stop();
				CmdProcessor.Current = null;
				
				SystemInfo si = this.GetSysInfo();
				ServerInfo cmdProcServer = si.FindServer(ServerType.CommandProcessor, ConnectionType.TCP);
				if (cmdProcServer != null)
				{
					si.Servers.Remove(cmdProcServer);
				}
				
				Console.WriteLine("");
				Console.WriteLine("Command Processor address:\t{0}:{1} Stopped.", Properties.Settings.Default.CmdHost, Properties.Settings.Default.CmdPort.ToString());

			}
		}

		public void StopSSLCmdProcessor()
		{
			if (SSLCommandProcessor.Current != null)
			{
				// The port is captured first because Current is cleared before the message that
				// reports it.
				int sslPort = SSLCommandProcessor.Current.Port;
				SSLCommandProcessor.Current.Stop();
				SSLCommandProcessor.Current = null;

				SystemInfo si = this.GetSysInfo();
				ServerInfo cmdProcServer = si.FindServer(ServerType.CommandProcessor, ConnectionType.SSL);
				if (cmdProcServer != null)
				{
					si.Servers.Remove(cmdProcServer);
				}

				Console.WriteLine("");
				Console.WriteLine("SSL Command Processor address:\t{0}:{1} Stopped.", Properties.Settings.Default.CmdHost, sslPort.ToString());

			}
		}

		/// <summary>
		/// Unlike the other Create methods, this always constructs a new controller and replaces
		/// any existing Current. Enum.TryParse here is case-sensitive, so an empty or unmatched
		/// LogLevel setting falls back to NONE.
		/// </summary>
		private void CreateInstrumentController()
		{
			string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			LogLevel logLevel;
			if (!Enum.TryParse<LogLevel>(Properties.Settings.Default.LogLevel, out logLevel))
				logLevel = LogLevel.NONE;

			InstrumentController instrumentController = new InstrumentController(assemblyPath + Path.DirectorySeparatorChar + "ConfigFiles", _simulationMode, logLevel, _verbose);
			
			InstrumentController.Current = instrumentController;
		}

		private void CreateSystemController()
		{
			SystemController sysController = SystemController.Current;
			if (sysController == null)
			{
				sysController = new SystemController();
			}
			SystemController.Current = sysController;
		}

		/// <summary>
		/// Hands the script controller the on-disk locations of the framework assemblies that
		/// define these types.
		/// </summary>
		internal void AddCommonHeaders(ScriptController scr)
		{
			scr.AddHeader(typeof(Object).Assembly.Location);
			scr.AddHeader(typeof(Directory).Assembly.Location);
			scr.AddHeader(typeof(BasicHttpBinding).Assembly.Location);
			scr.AddHeader(typeof(ConfigXmlDocument).Assembly.Location);
			scr.AddHeader(typeof(System.IO.Compression.ZipFile).Assembly.Location);
		}

		/// <summary>
		/// The paths point to two assemblies in the executing assembly's folder; nothing here
		/// checks that the files exist.
		/// </summary>
		internal void AddCoreHeaders(ScriptController scr)
		{
			string coreDLLFolder = string.Empty;
			string assemblyPath = Assembly.GetExecutingAssembly().Location;
			coreDLLFolder = Path.GetDirectoryName(assemblyPath) + Path.DirectorySeparatorChar;
			scr.AddHeader(coreDLLFolder + "Mirovex.Core.Interface.dll");
			scr.AddHeader(coreDLLFolder + "Mirovex.Core.Instrument.dll");
		}
        
		/// <summary>
		/// Reuses an existing ConfigController.Current; a new one gets the same ConfigFiles folder
		/// and log-level fallback as the instrument controller, but no verbose flag.
		/// </summary>
		private void CreateConfigController()
		{
			ConfigController configController = ConfigController.Current;
			if (configController == null)
			{
				string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				LogLevel logLevel;
				if (!Enum.TryParse<LogLevel>(Properties.Settings.Default.LogLevel, out logLevel))
					logLevel = LogLevel.NONE;

				configController = new ConfigController(assemblyPath + Path.DirectorySeparatorChar + "ConfigFiles", _simulationMode, logLevel);
			}
			ConfigController.Current = configController;
		}

		/// <summary>
		/// The TCP processor is stopped before the SSL one, and the stop is logged only after both.
		/// </summary>
		protected override void OnStop()
		{
			StopCmdProcessor();
			StopSSLCmdProcessor();

			Utils.WriteMsg("Service host stopped.", _runMode, EventLogEntryType.Information);
		}
	}
}
