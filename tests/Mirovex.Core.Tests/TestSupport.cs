/*
 * Shared helpers for the tests. They provide an in-process CmdProcessor over simulated
 * controllers, a polling wait, a protocol Client that frames requests and reads framed CmdResults
 * over TCP or TLS, and ServerProcess, which launches the server under mono and collects its stdout
 * and stderr lines. Client and ServerProcess both wait through WaitUntil, so a missing listener or
 * output line fails after about twenty seconds, with a message built from the latest output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Mirovex.Core.Instrument;
using Mirovex.Core.Interface;
using Mirovex.Core.Interface.Data;
using Mirovex.Core.NLog;
using Mirovex.Core.Server;
using Xunit;

// The servers share their ports and static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mirovex.Core.Tests
{
    static class TestSupport
    {
        public const int CmdPort = 5000;
        /// <summary>
        /// The TLS listener's port is the command port plus 5, which gives 5005.
        /// </summary>
        public const int SslPort = CmdPort + 5;

        /// <summary>
        /// A CmdProcessor in this process, over simulated controllers: it reads their commands
        /// when it is made.
        /// </summary>
        public static CmdProcessor NewCmdProcessor()
        {
            // The Current statics must be set before the CmdProcessor is built, since it reads the
            // controllers' commands when it is made.
            SystemController.Current = new SystemController();
            ConfigController.Current = new ConfigController(string.Empty, true, LogLevel.NONE);
            InstrumentController.Current = new InstrumentController(string.Empty, true, LogLevel.NONE, false);
            return new CmdProcessor();
        }

        public static void WaitUntil(Func<bool> condition, Func<string> whatFailed)
        {
            // The condition is checked once, then up to 200 more times 100 ms apart, about 20 s in
            // all. whatFailed runs only at the end, so its message shows the latest state.
            bool done = condition();
            for (int i = 0; i < 200 && !done; i++)
            {
                Thread.Sleep(100);
                done = condition();
            }
            Assert.True(done, whatFailed());
        }
    }

    /// <summary>
    /// A client of the command protocol, over TCP or TLS.
    /// </summary>
    sealed class Client : IDisposable
    {
        private TcpClient _tcp;
        private readonly Stream _stream;

        public Client(int port, bool ssl = false)
        {
            // Retries the connection until the server's listener accepts it.
            TestSupport.WaitUntil(() => Connect(port), () => "no listener on " + port);
            _stream = _tcp.GetStream();
            // Reads fail after 20 s instead of hanging when no reply comes.
            _stream.ReadTimeout = 20000;
            if (ssl)
            {
                SslStream sslStream = new SslStream(_stream, false, (sender, certificate, chain, errors) => true);
                sslStream.AuthenticateAsClient("localhost");
                _stream = sslStream;
            }
        }

        public static byte[] Frame(string command, int id, params object[] parameters)
        {
            // The ID is set after construction, and the request is serialized the same way
            // CmdResult is.
            return Frame(Encoding.UTF8.GetBytes(CoreHelper.ToXMLString(new CmdObject(command, parameters) { ID = id }, false)));
        }

        public static byte[] Frame(byte[] payload)
        {
            // For a 100-byte payload, the frame is 112 bytes. The length is written at offset 0
            // and a segment count of 1 at offset 4. The flags stay 0 from the new array.
            byte[] frame = new byte[MessageHeader.Size + payload.Length];
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 0);
            BitConverter.GetBytes(1).CopyTo(frame, 4);
            payload.CopyTo(frame, MessageHeader.Size);
            return frame;
        }

        public void Send(byte[] bytes)
        {
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();
        }

        public CmdResult Call(string command, int id, params object[] parameters)
        {
            Send(Frame(command, id, parameters));
            return Receive();
        }

        public CmdResult Receive()
        {
            byte[] header = ReadExactly(MessageHeader.Size);
            // The header's first int gives the number of payload bytes to read.
            byte[] payload = ReadExactly(BitConverter.ToInt32(header, 0));
            return (CmdResult)new XmlSerializer(typeof(CmdResult)).Deserialize(new MemoryStream(payload));
        }

        public void Dispose()
        {
            _tcp.Close();
        }

        private bool Connect(int port)
        {
            try
            {
                _tcp = new TcpClient("localhost", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private byte[] ReadExactly(int count)
        {
            byte[] bytes = new byte[count];
            // Read may return fewer bytes than asked, so the loop continues until count bytes
            // arrive. A return of 0 means the server closed the connection.
            for (int done = 0; done < count; )
            {
                int n = _stream.Read(bytes, done, count - done);
                Assert.True(n > 0, "the server closed the connection");
                done += n;
            }
            return bytes;
        }
    }

    /// <summary>
    /// The server run as its users run it: mono Mirovex.Core.Server.exe [options].
    /// </summary>
    public class ServerProcess : IDisposable
    {
        private readonly StringBuilder _output = new StringBuilder();
        public readonly Process Process;

        public ServerProcess(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mirovex.Core.Server.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            Process = new Process { StartInfo = info };
            Process.OutputDataReceived += (sender, e) => Append(e.Data);
            Process.ErrorDataReceived += (sender, e) => Append(e.Data);
            Process.Start();
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        public string Output
        {
            // The output handlers run on other threads, so every access to the builder takes its
            // lock.
            get { lock (_output) { return _output.ToString(); } }
        }

        public void WaitFor(string text, int count = 1)
        {
            TestSupport.WaitUntil(() => Count(text) >= count, () => count + " x \"" + text + "\" not in:\n" + Output);
        }

        public int Count(string text)
        {
            // Counts lines that contain the text, not occurrences. A line with two matches counts
            // once.
            return Output.Split('\n').Count(line => line.Contains(text));
        }

        public void Input(params string[] lines)
        {
            foreach (string line in lines)
            {
                Process.StandardInput.WriteLine(line);
            }
        }

        public void Signal(string name)
        {
            // Uses the kill command with a signal name such as QUIT or TERM.
            Process.Start("kill", "-" + name + " " + Process.Id).WaitForExit();
        }

        public void WaitForExit()
        {
            // The timed wait can return before the async output handlers have finished. The
            // untimed wait that follows also waits for the redirected streams to drain, so Output
            // is complete.
            Assert.True(Process.WaitForExit(20000), "still running:\n" + Output);
            Process.WaitForExit();
        }

        public void Dispose()
        {
            if (!Process.HasExited)
            {
                Process.Kill();
            }
            Process.WaitForExit();
        }

        private void Append(string line)
        {
            // A null line marks the end of a redirected stream and is not recorded.
            if (line != null)
            {
                lock (_output) { _output.Append(line).Append('\n'); }
            }
        }
    }

    /// <summary>
    /// A console run in simulation, with both listeners up.
    /// </summary>
    public sealed class SimulatedConsoleServer : ServerProcess
    {
        public SimulatedConsoleServer() : base("-c -s")
        {
            // Waits until the SSL listener's address line appears before any test uses the server.
            WaitFor("SSL Command Processor address:");
        }
    }
}
