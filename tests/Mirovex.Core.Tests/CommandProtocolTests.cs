/*
 * End-to-end tests of the framed command protocol against one simulated console server, started
 * once for the class by the fixture. Each test opens its own Client, sends frames and reads
 * CmdResults back. Together they pin down the reply's echoed command and ID, the error texts, the
 * reassembly of split or packed frames, the recovery after an unreadable frame, the TLS listener,
 * and the server list behind get_SysInfo.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Mirovex.Core.Interface.Data;
using Xunit;

namespace Mirovex.Core.Tests
{
    /// <summary>
    /// The fixture's process starts before the first test and is killed after the last, so every
    /// test shares its listeners and state.
    /// </summary>
    public class CommandProtocolTests : IClassFixture<SimulatedConsoleServer>
    {
        [Fact]
        public void CommandAnswersWithValueOrError()
        {
            // Written by hand with xsi:type int, so the parameter reaches the server as an int.
            string request = "<CmdObject xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">"
                + "<Command>IsoIODisplay</Command><ID>1</ID><CommandParams><anyType xsi:type=\"xsd:int\">5</anyType></CommandParams></CmdObject>";
            using (Client client = new Client(TestSupport.CmdPort))
            {
                client.Send(Client.Frame(Encoding.UTF8.GetBytes(request)));
                CmdResult display = client.Receive();
                Assert.Equal("IsoIODisplay", display.Command);
                Assert.Equal(1, display.ID);
                Assert.Null(display.ErrorMessage);

                // The error echoes the command as name(params), with the params joined by ", ".
                Assert.Equal("Invalid command: [NoSuchCommand(7, a)]", client.Call("NoSuchCommand", 2, 7, "a").ErrorMessage);

                // A string where an int is expected makes the command throw. The reply carries an
                // Alert as its response, as well as the error prefix.
                CmdResult failed = client.Call("IsoIODisplay", 3, "five");
                Assert.StartsWith("Command [IsoIODisplay(five)] caused error: ", failed.ErrorMessage);
                Assert.IsType<Alert>(failed.CommandResponse);
            }
        }

        [Fact]
        public void CommandWithNullParameterListIsAnswered()
        {
            // Runs in this process with no socket. It checks that a null parameter list still
            // yields a result without an error.
            CmdObject close = new CmdObject("CloseInstrument") { CommandParams = null };
            Assert.True(TestSupport.NewCmdProcessor().ProcessCmd(close));
            Assert.Null(close.Result.ErrorMessage);
        }

        [Fact]
        public void SplitFramesAndFramesInOneWriteAreEachAnswered()
        {
            byte[] first = Client.Frame("IsoIODisplay", 1, 1);
            byte[] second = Client.Frame("IsoIODisplay", 2, 2);
            using (Client client = new Client(TestSupport.CmdPort))
            {
                // Five bytes end inside the 12-byte header. The sleep lets the server read them on
                // their own before the rest arrives together with a whole second frame.
                client.Send(first.Take(5).ToArray());
                Thread.Sleep(200);
                client.Send(first.Skip(5).Concat(second).ToArray());
                Assert.Equal(1, client.Receive().ID);
                Assert.Equal(2, client.Receive().ID);
            }
        }

        [Fact]
        public void UnreadableFrameIsThrownAwayAndConnectionGoesOn()
        {
            using (Client client = new Client(TestSupport.CmdPort))
            {
                // The payload is not XML. The sleep gives the server time to discard it, and the
                // answer that follows shows the connection stayed open.
                client.Send(Client.Frame(Encoding.UTF8.GetBytes("<not a command")));
                Thread.Sleep(300);
                Assert.Equal(4, client.Call("IsoIODisplay", 4, 4).ID);
            }
        }

        [Fact]
        public void AsyncCommandIsAnsweredOnSameConnectionWithItsId()
        {
            using (Client client = new Client(TestSupport.CmdPort))
            {
                client.Send(Client.Frame("HomeAxis", 7, 1).Concat(Client.Frame("IsoIODisplay", 8, 1)).ToArray());
                // The results are keyed by ID, so the test does not depend on the order of the
                // replies.
                var results = new[] { client.Receive(), client.Receive() }.ToDictionary(r => r.ID);
                Assert.Equal("Invalid command: [HomeAxis(1)]", results[7].ErrorMessage);
                Assert.Null(results[8].ErrorMessage);
            }
        }

        [Fact]
        public void SslListenerServesSameCommandsAndDropsPlainClients()
        {
            using (Client plain = new Client(TestSupport.SslPort))
            {
                // The handshake fails for a plain client, the server's stream ends, and Receive
                // throws.
                plain.Send(Client.Frame("IsoIODisplay", 1, 5));
                Assert.ThrowsAny<Exception>(() => plain.Receive());
            }
            using (Client client = new Client(TestSupport.SslPort, ssl: true))
            {
                Assert.Null(client.Call("IsoIODisplay", 1, 5).ErrorMessage);
                Assert.StartsWith("Invalid command: ", client.Call("NoSuchCommand", 2).ErrorMessage);
            }
        }

        [Fact]
        public void SysInfoListsTheRunningServers()
        {
            using (Client client = new Client(TestSupport.CmdPort))
            {
                // The response arrives as the SystemInfo's XML text, which is deserialized here.
                string xml = (string)client.Call("get_SysInfo", 1).CommandResponse;
                SystemInfo info = (SystemInfo)new XmlSerializer(typeof(SystemInfo)).Deserialize(new StringReader(xml));
                Assert.Equal("Mirovex", info.Model);
                // The order is config, command, then SSL, with each ConnectionType kept in the
                // case it was written in.
                Assert.Equal(new[] { "http:8080", "tcp:" + TestSupport.CmdPort, "SSL:" + TestSupport.SslPort },
                    info.Servers.Select(s => s.ConnectionType + ":" + s.Port));
            }
        }
    }
}
