/*
 * Runs the TCP client against the server held by TestData. xUnit builds a new instance of this
 * class for each test and disposes it afterwards, so each test gets its own TestData. Connect
 * opens a client on that server's port. The tests then drive sign-in and requests through it and
 * check how refusals, failed request bodies and failed connections surface as exceptions. The
 * framing streams and the CRC are exercised directly on memory streams.
 */
using System;
using System.IO;
using System.Security;
using System.Text;
using System.Xml;
using MELMETIX.Comm;
using MELMETIX.Delphi.Types;
using Xunit;

namespace Statistics.Tests
{
    public class ClientTests : IDisposable
    {
        private readonly TestData data = new TestData();

        public void Dispose() => data.Dispose();

        /// <summary>
        /// The address is host and port joined by a colon. Create alone does not connect, as the
        /// failed-connection test shows, so Connect is called before the client is handed out.
        /// </summary>
        private TcpClient Connect()
        {
            var client = TcpClient.Create("localhost:" + data.Server.Port);
            client.Connect();
            return client;
        }

        [Fact]
        public void SynchronousCallsSignInAndRequest()
        {
            using (var client = Connect())
            {
                // A request before sign-in is refused; the refusal comes as the answer's error.
                var refused = client.RequestXml(writer => writer.WriteElementString("request", ""));
                // The refused request still returns an answer object. Only reading AnswerXml
                // throws, and its message is the server's text after a "Server error: " prefix.
                Assert.Equal(Client.MessageType.ServerFail, refused.AnswerType);
                Assert.Equal("Server error: Not logged in", Assert.Throws<Client.EClientErrorException>(() => refused.AnswerXml).Message);

                // Login takes the password as a SecureString, so the test password is copied in
                // character by character.
                var password = new SecureString();
                foreach (var c in TestData.Password)
                    password.AppendChar(c);
                // LoginInfo.UserName is set before Login. The login result then reports the same
                // name, the server's build and the granted rights.
                client.LoginInfo.UserName = "alice";
                client.Login(password);
                Assert.Equal("alice", client.LoginResult.UserName);
                Assert.Equal(TestData.Build, client.LoginResult.ServerVersion.Build);
                Assert.True(client.LoginResult.Rights.FeatureEnabled(TFeatureID.fiLogon));

                // A request whose body fails is abandoned: no answer of its own is left to read.
                Assert.Throws<InvalidOperationException>(() => client.RequestStream(Client.MessageType.ClientPing, stream =>
                {
                    // One byte has already gone out when the body throws. The XML request that
                    // follows still gets its own answer, which shows the abandoned request left
                    // the connection usable.
                    stream.WriteByte(1);
                    throw new InvalidOperationException();
                }));

                var request = new XmlDocument();
                request.LoadXml("<request type=\"dbstructure\" command=\"get\"/>");
                var answer = client.RequestXml(request);
                // Two database elements are expected from the structure the server was started
                // with.
                Assert.Equal(2, answer.AnswerXml.SelectNodes("/response/dbstructure/database").Count);

                // A ping carrying bytes gets an answer, but not one of type ServerOK, so CheckType
                // raises a client error.
                var unsupported = client.RequestBytes(Client.MessageType.ClientPing, new byte[] { 1, 2 });
                Assert.Throws<Client.EClientErrorException>(() => unsupported.CheckType(Client.MessageType.ServerOK));
            }
        }

        [Fact]
        public void WindowsAndRsaSignInGiveALoginResult()
        {
            using (var client = Connect())
            {
                // After Windows sign-in, the reported name is the account the test process runs
                // under.
                client.LoginSSPI();
                Assert.Equal(Environment.UserName, client.LoginResult.UserName);
            }
            using (var client = Connect())
            {
                var login = new XmlDocument();
                // The RSA login document carries the user as an attribute and the key as a child
                // element. The answer's build must equal TestData.Build.
                login.LoadXml("<rsalogin user=\"carol\"><key>AQAB</key></rsalogin>");
                client.LoginRsa(login);
                Assert.Equal(TestData.Build, client.LoginResult.ServerVersion.Build);
                // A null login document on the same connection comes back as
                // EClientErrorException.
                Assert.Throws<Client.EClientErrorException>(() => client.LoginRsa(null));
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task AFailedConnectionIsAClientError()
        {
            // The port is read before the server is disposed, so the client aims at a port where
            // nothing listens any more. The failure arrives as EClientErrorException with the
            // message "Cannot connect", and Connected stays false.
            var port = data.Server.Port;
            data.Server.Dispose();
            using (var client = TcpClient.Create("localhost:" + port))
            {
                var e = await Assert.ThrowsAsync<Client.EClientErrorException>(() => client.ConnectAsync());
                Assert.Equal("Cannot connect", e.Message);
                Assert.False(client.Connected);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task AConnectionThatEndsInsideABlockIsAnEndOfStream()
        {
            // The header promises 10 bytes; the peer closed after 3 of them. Run aside, so a read
            // that waits on forever fails the test as a timeout.
            var wire = new byte[] { 10, 0, 0, 0, 1, 1, 2, 3 };
            // The synchronous Read and ReadAsync must each raise EndOfStreamException. Each gets a
            // fresh ReceiveStream over the same bytes and five seconds to fail.
            var timeout = TimeSpan.FromSeconds(5);
            await Assert.ThrowsAsync<EndOfStreamException>(() => System.Threading.Tasks.Task.Run(
                () => new Client.ReceiveStream(new MemoryStream(wire)).Read(new byte[10], 0, 10)).WaitAsync(timeout));
            await Assert.ThrowsAsync<EndOfStreamException>(() => System.Threading.Tasks.Task.Run(
                () => new Client.ReceiveStream(new MemoryStream(wire)).ReadAsync(new byte[10], 0, 10)).WaitAsync(timeout));
        }

        [Fact]
        public void Crc32IsTheStandardOne()
        {
            // 0xCBF43926 is the well-known check value of the common CRC-32 for the ASCII digits 1
            // to 9. Empty input gives 0 because the initial value and the final XOR cancel out.
            Assert.Equal(0xCBF43926u, Crc32.Compute(Encoding.ASCII.GetBytes("123456789")));
            Assert.Equal(0u, Crc32.Compute(new byte[0]));
        }

        [Fact]
        public void BlocksWrittenThroughBeginWriteAreReadThroughBeginRead()
        {
            var wire = new MemoryStream();
            // The 3000 random bytes come from a fixed seed, so every run sends the same data. The
            // transmit stream is disposed before the wire is rewound and read.
            var text = new byte[3000];
            new Random(1).NextBytes(text);
            using (var transmit = new Client.TransmitStream(wire))
                transmit.EndWrite(transmit.BeginWrite(text, 0, text.Length, null, null));

            wire.Position = 0;
            var receive = new Client.ReceiveStream(wire);
            var read = new byte[4000];
            // The 4000-byte buffer is larger than the text, so the count of 3000 has to come from
            // the framing. The wire position then equals its length, meaning the receiver consumed
            // every byte the transmitter wrote.
            var count = receive.EndRead(receive.BeginRead(read, 0, read.Length, null, null));
            Assert.Equal(text.Length, count);
            Assert.Equal(text, read[..count]);
            Assert.Equal(wire.Length, wire.Position);
        }
    }
}
