// Stand-in for the analysis server, which can't be had here. It speaks the protocol of
// MELMETIX.Comm.Client on loopback: the banner, framed messages, the sign-ins and the dbstructure
// request. Windows sign-in is accepted without a token exchange.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using MELMETIX.Comm;
using MELMETIX.Delphi;
using MELMETIX.Delphi.Types;
using static MELMETIX.Comm.Client;

namespace AnalysisServerStub
{
    public class AnalysisServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string password;
        private readonly int build;
        private readonly string structureXml;
        private readonly X509Certificate2 certificate;

        /// <summary>
        /// Listens on 127.0.0.1 at port (0: a free one). Sign-ins with a password are checked
        /// against password; login results carry build as ServerVersion.Build. The answer to the
        /// dbstructure request is the XML file structureFile. With a certificate, connections are SSL.
        /// </summary>
        public AnalysisServer(int port, string password, int build, string structureFile, X509Certificate2 certificate = null)
        {
            this.password = password;
            this.build = build;
            this.certificate = certificate;
            var structure = new XmlDocument();
            structure.Load(structureFile);
            structureXml = structure.OuterXml;
            listener = new TcpListener(IPAddress.Loopback, port);
            Log = TextWriter.Null;
        }

        /// <summary>
        /// Gets one line for each request answered.
        /// </summary>
        public TextWriter Log { get; set; }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener.Start();
            Task.Run(AcceptConnections);
        }

        public void Dispose()
        {
            listener.Stop();
        }

        /// <summary>
        /// Makes a self-signed certificate for localhost, for SSL.
        /// </summary>
        public static X509Certificate2 CreateCertificate()
        {
            using (var key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                using (var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30)))
                {
                    // Reloaded from PFX so that SslStream can use its key on every platform.
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
        }

        /// <summary>
        /// Adds the certificate to, or removes it from, the current user's trusted roots.
        /// </summary>
        public static void Trust(X509Certificate2 certificate, bool trusted)
        {
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            using (var publicPart = X509CertificateLoader.LoadCertificate(certificate.RawData))
            {
                store.Open(OpenFlags.ReadWrite);
                if (trusted)
                    store.Add(publicPart);
                else
                    store.Remove(publicPart);
            }
        }

        private async Task AcceptConnections()
        {
            while (true)
            {
                System.Net.Sockets.TcpClient connection;
                try
                {
                    connection = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(connection));
            }
        }

        private void Serve(System.Net.Sockets.TcpClient connection)
        {
            using (connection)
            {
                try
                {
                    Stream stream = connection.GetStream();
                    if (certificate != null)
                    {
                        var sslStream = new SslStream(stream);
                        sslStream.AuthenticateAsServer(certificate);
                        stream = sslStream;
                    }

                    stream.Write(Encoding.ASCII.GetBytes("READY ANTSERVER\r\n"));
                    var session = new Session();
                    var header = new byte[4];
                    int first;
                    // A message is its initial header (type, compressed flag), then its blocks;
                    // the end of the stream before a message ends the connection. An abandoned
                    // message is dropped without an answer.
                    while ((first = stream.ReadByte()) >= 0)
                    {
                        ReadBuffer(stream, header);
                        var type = (MessageType)(first | header[0] << 8 | header[1] << 16 | header[2] << 24);
                        var data = new MemoryStream();
                        try
                        {
                            new ReceiveStream(stream).CopyTo(data);
                        }
                        catch (EAbandonException)
                        {
                            Log.WriteLine("{0}: abandoned", type);
                            continue;
                        }
                        data.Position = 0;
                        Answer(stream, session, type, data);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteLine("Connection ended: " + e.Message);
                }
            }
        }

        private class Session
        {
            public string UserName;
            public string Challenge;
            public bool LoggedIn;
        }

        private void Answer(Stream stream, Session session, MessageType type, MemoryStream data)
        {
            string answer;
            switch (type)
            {
                case MessageType.ClientLogon:
                    session.UserName = ((TClientLoginInfoData)new Reader(data, 1024).ReadState(null)).UserName;
                    session.Challenge = Guid.NewGuid().ToString("N");
                    answer = SendText(stream, MessageType.ServerSendPassword, session.Challenge);
                    break;
                case MessageType.ClientPassword:
                    var response = Encoding.Unicode.GetString(data.ToArray());
                    if (session.Challenge != null && response == PasswordResponse(session.Challenge))
                        answer = SendLoginResult(stream, session, session.UserName);
                    else
                        answer = SendText(stream, MessageType.ServerFail, "Invalid user name or password");
                    session.Challenge = null;
                    break;
                case MessageType.ClientSSPIAuth:
                    // In place of Windows sign-in: the login info is read and accepted at once.
                    new Reader(data, 1024).ReadState(null);
                    answer = SendLoginResult(stream, session, Environment.UserName);
                    break;
                case MessageType.ClientRSALogon:
                    try
                    {
                        new XmlDocument().LoadXml(Encoding.Unicode.GetString(data.ToArray()));
                        answer = SendLoginResult(stream, session, string.Empty);
                    }
                    catch (XmlException)
                    {
                        answer = SendText(stream, MessageType.ServerFail, "Invalid RSA login");
                    }
                    break;
                case MessageType.ClientXML:
                    answer = AnswerXml(stream, session, data);
                    break;
                default:
                    answer = SendText(stream, MessageType.ServerFail, "Unsupported message " + type);
                    break;
            }
            Log.WriteLine("{0}: {1}", type, answer);
        }

        private string AnswerXml(Stream stream, Session session, MemoryStream data)
        {
            if (!session.LoggedIn)
                return SendText(stream, MessageType.ServerFail, "Not logged in");
            var request = new XmlDocument();
            request.Load(data);
            var root = request.DocumentElement;
            if (root.Name != "request" || root.GetAttribute("type") != "dbstructure" || root.GetAttribute("command") != "get")
                return SendText(stream, MessageType.ServerFail, "Unsupported request " + root.OuterXml);
            SendMessage(stream, MessageType.ServerXML, Encoding.UTF8.GetBytes(structureXml));
            return "ServerXML dbstructure";
        }

        /// <summary>
        /// The client's answer to a challenge: the CRC of the password's CRC followed by the
        /// challenge, each CRC as 8 hex digits, in UTF-16.
        /// </summary>
        private string PasswordResponse(string challenge)
        {
            var passwordCrc = Crc32.Compute(Encoding.Unicode.GetBytes(password)).ToString("X8");
            return Crc32.Compute(Encoding.Unicode.GetBytes(passwordCrc + challenge)).ToString("X8");
        }

        private string SendLoginResult(Stream stream, Session session, string userName)
        {
            var rights = new TRightsData { LicenseLevel = TFeatureLicenseLevelID.fiLLNormal };
            rights.SetFeature(TFeatureID.fiLogon, true, true);
            rights.SetFeature(TFeatureID.fiAnalysis, true, true);
            var result = new TClientLoginResultData
            {
                ServerVersion = new TMelmetixVersionInformation(13, 0, build, 0),
                Rights = rights,
                UserName = userName
            };
            var data = new MemoryStream();
            using (var writer = new Writer(data, 1024))
                writer.WriteState(result);
            SendMessage(stream, MessageType.ServerLoginResult, data.ToArray());
            session.LoggedIn = true;
            return "ServerLoginResult " + userName;
        }

        private string SendText(Stream stream, MessageType type, string text)
        {
            SendMessage(stream, type, Encoding.Unicode.GetBytes(text));
            return type + " " + text;
        }

        private static void SendMessage(Stream stream, MessageType type, byte[] data)
        {
            var header = new byte[5];
            BitConverter.GetBytes((int)type).CopyTo(header, 0);
            stream.Write(header, 0, header.Length);
            using (var transmitStream = new TransmitStream(stream))
                transmitStream.Write(data, 0, data.Length);
        }
    }
}
