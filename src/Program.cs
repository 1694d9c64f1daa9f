/*
 * Parses command-line switches into a run mode, a start mode and flags, then builds a Host. The
 * host then runs as a foreground process waiting on Unix signals, as an interactive console, or
 * the program prints help, installs or uninstalls the service. In Run mode, SIGQUIT forwards a
 * GenerateEvent command and keeps running, while SIGABRT and SIGTERM end the wait loop. Before the
 * host is stopped, a CloseInstrument command goes through the current command processor. Outside
 * simulation mode, startup, signals and shutdown are appended to a log file.
 */
using Mirovex.Core.Interface.Data;
using System;
using System.IO;
using System.ServiceProcess;
using System.Reflection;
using System.Configuration.Install;
using Mono.Unix;
using Mono.Unix.Native;

namespace Mirovex.Core.Server
{
	public class Program
	{
		private static RunMode _runMode = RunMode.Run;
		/// <summary>
		/// Set by -a, -m or -d; defaults to Automatic.
		/// </summary>
		private static ServiceStartMode _startMode = ServiceStartMode.Automatic;

		public RunMode RunMode
		{
			get { return _runMode; }
			private set { _runMode = value; }
		}

		public ServiceStartMode StartMode
		{
			get { return _startMode; }
			private set { _startMode = value; }
		}

        static int Main(string[] args)
		{
			// With no arguments this is -1, so the loop below does not run and the run mode stays
			// Run.
			int numArgs = args.GetUpperBound(0); // gets the upper bound of the args array (e.g. is the number of args -1!
			bool simulationMode = false; // default to simulation false
			bool verbose = false;
			bool logToConsole = false;
			String argstr = "";
			// Switches are applied left to right with exact, case-sensitive matching, so later
			// ones win: "-s -r" ends non-simulated, and "-S -c" ends in Console mode even though
			// "-S" first set Help.
			for (var i = 0; i <= numArgs; i++)
			{
				if (i != 0)
					argstr += " ";
				argstr += args[i];
				switch (args[i])
				{
					case "-h":
					case "-help":
					case "/h":
					case "/help":
						_runMode = RunMode.Help;
						break;
					case "-i":
					case "-install":
						_runMode = RunMode.Install;
						break;
					case "-u":
					case "-uninstall":
						_runMode = RunMode.Uninstall;
						break;
					case "-a":
					case "-auto":
						_startMode = ServiceStartMode.Automatic;
						break;
					case "-m":
					case "-manual":
						_startMode = ServiceStartMode.Manual;
						break;
					case "-d":
					case "-disabled":
						_startMode = ServiceStartMode.Disabled;
						break;
					case "-c":
					case "-console":
						_runMode = RunMode.Console;
						break;
					case "-l":
					case "-log":
						logToConsole = true;
						break;
					case "-s":
					case "-simulate":
						simulationMode = true;
						break;
					case "-r":
					case "-real":
						simulationMode = false;
						break;
					case "-v":
					case "-verbose":
						verbose = true;
                        break;
					default:
						_runMode = RunMode.Help;
						break;
				}
			}

			// LogToConsole and Verbose are set after construction but before host.Run, which is
			// when OnStart reads them.
			Host host = new Host(_runMode, simulationMode);
			Host.LogToConsole = logToConsole;
			Host.Verbose = verbose;
			if (!simulationMode)
            {
				// An I/O failure writing this file propagates out of Main before the host starts.
				File.AppendAllText("/var/log/corestartup.txt", $"{DateTime.Now.ToString()}: Start coreserver {argstr}{Environment.NewLine}");
			}

			// Help, Install and Uninstall skip starting the host. Host.Run reports its own start
			// errors, so execution continues here even if start failed.
			if (_runMode == RunMode.Console || _runMode == RunMode.Run)
			{
				host.Run(args);

				if (_runMode == RunMode.Run)
                {
                    // WaitAny with a timeout of -1 blocks until one of these signals arrives and
                    // returns its index in the array.
                    UnixSignal[] signals = new UnixSignal[] {
                        new UnixSignal (Signum.SIGQUIT),
                        new UnixSignal (Signum.SIGABRT),
                        new UnixSignal (Signum.SIGTERM),
                    };

                    bool exit = false;
                    while (!exit)
                    {
                        int id = UnixSignal.WaitAny(signals, -1);
                        // Notify the user which signal was caught.
                        if (id < signals.GetLength(0))
                        {
                            switch(signals[id].Signum)
                            {
                                case Signum.SIGQUIT:
                                    DisplayAlert("Generate SIGQUIT Event: SIGQUIT Signal Received");
									if (!simulationMode)
									{
										File.AppendAllText("/var/log/corestartup.txt", $"{DateTime.Now.ToString()}: Coreserver received SIGQUIT{Environment.NewLine}");
									}
									// SIGQUIT does not set exit; the server keeps running after
									// the event command is processed.
									var genevt = new CmdObject("GenerateEvent", "System", "SIGQUIT");
                                    CmdProcessor.Current.ProcessCmd(genevt);
                                    break;
                                case Signum.SIGABRT:
                                    DisplayAlert("Exiting CoreServer: Abort Signal Received");
									if (!simulationMode)
									{
										File.AppendAllText("/var/log/corestartup.txt", $"{DateTime.Now.ToString()}: Coreserver received SIGABRT{Environment.NewLine}");
									}
									exit = true;
                                    break;
                                case Signum.SIGTERM:
                                    DisplayAlert("Exiting CoreServer: Term Signal Received");
                                    if (!simulationMode)
                                    {
										File.AppendAllText("/var/log/corestartup.txt", $"{DateTime.Now.ToString()}: Coreserver received SIGTERM{Environment.NewLine}");
									}
									exit = true;
                                    break;
                            }
                        }
                        else
                            DisplayAlert("Exiting CoreServer: Unknown Signal Received");
                    }
                }
				else
				{
					// Each check uses Contains in this order, so any line containing x quits (e.g.
					// "cx"), and any other line containing c enters command mode.
					while (true)
					{
						Console.WriteLine("Press x<ENTER> to quit, c<ENTER> for command mode...");
						// End of input reads as x.
						string input = Console.ReadLine() ?? "x";
						if (input.ToLower().Contains("x"))
						{
							break;
						}
						else if (input.ToLower().Contains("c"))
						{
							CommandMode();
						}
						else if (input.ToLower().Contains("git"))
						{
                            Console.WriteLine("Started the server");
                            // Input such as "git" returns from Main here, before the
                            // CloseInstrument command and host.Stop below.
                            return 0;
						}
					}
				}

				//Close the Instrument if open before stopping the server
				CmdObject closeInstr = new CmdObject("CloseInstrument");
				// Sent before host.Stop because StopCmdProcessor sets CmdProcessor.Current to
				// null.
				CmdProcessor.Current.ProcessCmd(closeInstr);
				host.Stop();
                if (!simulationMode)
                {
					File.AppendAllText("/var/log/corestartup.txt", $"{DateTime.Now.ToString()}: Coreserver shutting down{Environment.NewLine}");
				}
            }


			// Also reached when any unrecognised argument was given and not overridden by a later
			// mode switch.
			if (_runMode == RunMode.Help)
			{
				Help();
			}

			if (_runMode == RunMode.Install)
			{
				// ManagedInstallerClass runs the installers in this assembly.
				ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
			}

			if (_runMode == RunMode.Uninstall)
			{
				// The "/u" switch makes the installer helper uninstall instead of install.
				ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
			}

			return 0;
		}

		/// <summary>
		/// The first character selects the command, case-sensitively, and empty lines are ignored.
		/// For example, "d12" parses "12" as Int16 12 and sends IsoIODisplay with 12. "d" alone or
		/// "d40000" throws a parse or overflow error, which is caught and printed, and the loop
		/// keeps running.
		/// </summary>
		private static void CommandMode()
		{
			Console.WriteLine("Command mode. Press x to exit command mode");
			while(true)
			{
				Console.Write(">");
				// End of input reads as x, which leaves command mode.
				String cmd = Console.ReadLine() ?? "x";
				char[] buf = cmd.ToCharArray();
				try
                {
					if(buf.GetUpperBound(0) >= 0)
                    {
                        switch (buf[0])
                        {
                            case 'x':
                                //quit command mode
                                return;
                            case 'h':
                                Console.WriteLine("Available Commands:");
                                Console.WriteLine("d<n> - display n on seven segment display");
                                break;
                            case 'd':
                                //convert the rest of the line after the command to a number
                                Int16 val = Convert.ToInt16(cmd.Substring(1));
                                //IsoIODisplay takes an Int32, so create a tempVal of that type
                                int tempVal = val;
                                CmdObject display = new CmdObject("IsoIODisplay", tempVal);
                                CmdProcessor.Current.ProcessCmd(display);
                                break;
                            default:
                                Console.WriteLine("Syntax error");
                                break;
                        }
                    }
                    
                }
                catch (Exception ex)
                {
					Console.WriteLine("Error: " + ex.Message);
                }
			}
		}

        /// <summary>
        /// Prints the assembly name and version, then a usage line built from the manifest module's
        /// file name.
        /// </summary>
        private static void Help()
		{
			Console.WriteLine();
			Console.WriteLine(string.Format("{0} {1}",
				Assembly.GetExecutingAssembly().GetName().Name,
				Assembly.GetExecutingAssembly().GetName().Version.ToString()));
			Console.WriteLine();
			Console.WriteLine("Usage:");
			Console.WriteLine(string.Format("\t{0} [options]", Assembly.GetExecutingAssembly().ManifestModule.Name));
			Console.WriteLine();
			Console.WriteLine("Options:");
			Console.WriteLine("\t-h\tPrint help screen.");
			Console.WriteLine("\t-c\tRun in console mode(debug).");
			Console.WriteLine("\t-i\tInstall as service.");
			Console.WriteLine("\t\t[-a\tAutostart tbe service] or");
			Console.WriteLine("\t\t[-m\tSet tbe service to Manual start] or");
			Console.WriteLine("\t\t[-d\tDisable tbe service by default].");
			Console.WriteLine("\t-u\tUninstall the service.");
			Console.WriteLine("\t-s\tSimulate: run in simulation mode.");
			Console.WriteLine("\t-r\tReal: run in non-simulation mode.");
			Console.WriteLine("\t-l\tLog messages to console.");
			Console.WriteLine("\t-v\tVerbose: increase amount of logging activity");
			Console.WriteLine();
		}

		/// <summary>
		/// Frames a status message between asterisk rules so it stands out in console output.
		/// </summary>
		private static void DisplayAlert(string status)
        {
            Console.WriteLine("");
            Console.WriteLine("**************************************");
            Console.WriteLine(string.Format("* {0} *",status));
            Console.WriteLine("**************************************");
            Console.WriteLine("");
        }
	}
}
