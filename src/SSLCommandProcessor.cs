using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace Mirovex.Core.Server
{
    /// <summary>
    /// Serves CmdProcessor's framed commands over TLS.
    /// </summary>
    class SSLCommandProcessor : CmdProcessor
    {
        public static new SSLCommandProcessor Current = null;
        private X509Certificate2 _certificate;

        /// <summary>
        /// certificateFile is the server's PFX file, without password; empty means
        /// ConfigFiles/server.pfx beside the exe.
        /// </summary>
        public void Start(string certificateFile)
        {
            if (string.IsNullOrEmpty(certificateFile))
            {
                certificateFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ConfigFiles", "server.pfx");
            }
            _certificate = new X509Certificate2(certificateFile, string.Empty);
            Start();
        }

        protected override Stream GetClientStream(TcpClient client)
        {
            SslStream stream = new SslStream(client.GetStream());
            try
            {
                stream.AuthenticateAsServer(_certificate);
                return stream;
            }
            catch (Exception ex)
            {
                // An empty stream ends the connection as if the client had disconnected.
                Console.WriteLine("SSL Command Processor handshake failed: {0}", ex.Message);
                return Stream.Null;
            }
        }
    }
}
