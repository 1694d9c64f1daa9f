/*
 * Runs the server executable under mono with various command lines and checks its printed output,
 * its handling of console input and signals, and what it writes to the startup log. Each test owns
 * its process through ServerProcess, which kills the process on dispose if it is still running.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace Mirovex.Core.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// This log grows across runs, so the service test records its length first and reads only
        /// what its own run appended.
        /// </summary>
        private const string StartupLog = "/var/log/corestartup.txt";

        [Fact]
        public void UnknownArgumentPrintsHelp()
        {
            // An unknown option makes the server print its help and exit without starting.
            using (ServerProcess server = new ServerProcess("-c -nonsense"))
            {
                server.WaitForExit();
                Assert.Contains("Mirovex.Core.Server 1.0.0.0", server.Output);
                Assert.Contains("Mirovex.Core.Server.exe [options]", server.Output);
                Assert.Contains("-v\tVerbose", server.Output);
                Assert.DoesNotContain("starting", server.Output);
            }
        }

        [Fact]
        public void ConsoleRunStartsBothListenersAndGitLeavesThemUp()
        {
            using (ServerProcess server = new SimulatedConsoleServer())
            {
                Assert.Contains("Command Processor address:\tlocalhost:" + TestSupport.CmdPort, server.Output);
                Assert.Contains("SSL Command Processor address:\tlocalhost:" + TestSupport.SslPort, server.Output);
                // After the console input git, the server reports that it started and its
                // listeners keep answering.
                server.Input("git");
                server.WaitFor("Started the server");
                using (Client client = new Client(TestSupport.CmdPort))
                {
                    Assert.Null(client.Call("IsoIODisplay", 1, 4).ErrorMessage);
                }
                server.WaitFor("Simulated display: 4");
                // The default LogLevel, Info, leaves the commands untraced.
                Assert.DoesNotContain("|TRACE|", server.Output);
            }
        }

        [Fact]
        public void CommandModeShowsNumberAndReportsErrorsThenXStops()
        {
            using (ServerProcess server = new SimulatedConsoleServer())
            {
                // c enters command mode and h prints its help. d5 displays 5, while the bare d and
                // the q lines are expected to produce an error line and a syntax-error line. The
                // two x inputs end with the server exiting.
                server.Input("c", "h", "d5", "d", "q", "x", "x");
                server.WaitForExit();
                Assert.Contains("d<n> - display n on seven segment display", server.Output);
                Assert.Contains("Simulated display: 5\n", server.Output);
                Assert.Contains(">Error: ", server.Output);
                Assert.Contains(">Syntax error", server.Output);
                Assert.Contains("localhost:" + TestSupport.SslPort + " Stopped.", server.Output);
            }
        }

        [Fact]
        public void ServiceRunHandsSigquitToInstrumentAndStopsOnSigterm()
        {
            long logLength = File.Exists(StartupLog) ? new FileInfo(StartupLog).Length : 0;
            using (ServerProcess server = new ServerProcess("-l"))
            {
                server.WaitFor("SSL Command Processor address:");
                // The signal handlers are set up just after the listeners start.
                for (int i = 0; i < 20 && server.Count("Event System: SIGQUIT") == 0; i++)
                {
                    server.Signal("QUIT");
                    Thread.Sleep(500);
                }
                server.WaitFor("Event System: SIGQUIT");
                // SIGQUIT only raises an event, and the server keeps running.
                Assert.False(server.Process.HasExited);

                // SIGTERM stops the service host.
                server.Signal("TERM");
                server.WaitForExit();
                Assert.Contains("Information: Service host stopped.", server.Output);
            }
            string log = File.ReadAllText(StartupLog).Substring((int)logLength);
            Assert.Contains("Start coreserver -l", log);
            Assert.Contains("Coreserver received SIGQUIT", log);
            Assert.Contains("Coreserver received SIGTERM", log);
            Assert.Contains("Coreserver shutting down", log);
        }

        [Fact]
        public void VerboseTracesEachInstrumentCommandAndErrorsAreLogged()
        {
            using (ServerProcess server = new ServerProcess("-c -s -v"))
            using (Client client = new Client(TestSupport.CmdPort))
            {
                client.Call("IsoIODisplay", 1, 3);
                client.Call("NoSuchCommand", 2);
                // -v raises logging to Trace, so each command is traced with its ID, and an
                // invalid command is logged at Error.
                server.WaitFor("|TRACE|Core|None ProcessCmd_1 ");
                server.WaitFor("|ERROR|Core|None Invalid command: [NoSuchCommand()]");
            }
        }

        [Fact]
        public void MemoryIsTracedOnConnectionAndEveryHundredCommandsThroughTheBoard()
        {
            using (ServerProcess server = new ServerProcess("-c"))
            using (Client client = new Client(TestSupport.CmdPort))
            {
                client.Call("IsoIODisplay", 0, 6);
                server.WaitFor("IO board (stand-in) display: 6");
                server.WaitFor(": MAX ");
                // This count is the baseline taken after the connection's trace. Exactly one more
                // MEM Usage line is expected after 100 more commands.
                int traces = server.Count(" MEM Usage: ");
                for (int i = 1; i <= 100; i++)
                {
                    client.Call("IsoIODisplay", i, 6);
                }
                server.WaitFor(" MEM Usage: ", traces + 1);
                Assert.Equal(traces + 1, server.Count(" MEM Usage: "));
            }
        }
    }
}
