/*
 * Implements the client side of a framed request/answer protocol over a transport stream that
 * subclasses supply through TransportStream and the connect hooks. Connect reads a text banner.
 * Each request then writes a five-byte InitialHeader holding the message type, followed by the
 * body, which TransmitStream cuts into length-prefixed blocks. RequestAnswer reads the reply
 * header and its blocks through ReceiveStream, skipping progress and abandoned messages. The busy
 * flag lets only one connect or request round trip run at a time on a client. The login methods
 * chain several such round trips and store the decoded login result, with sync and async variants
 * following the same steps.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Text;
using System.Security;
using System.Runtime.InteropServices;
using MELMETIX.TaskExtensions;



namespace MELMETIX.Comm
{
	/// <summary>
	/// Subclasses own the connection: they provide TransportStream, GetConnected, the connect hooks
	/// and Disconnect. Every framing and login step here reads and writes TransportStream directly,
	/// so it must be open before any request.
	/// </summary>
	public abstract class Client : IDisposable
	{
		/// <summary>
		/// Callback handed an XmlWriter that RequestXml creates over the request body; the writer
		/// is disposed after the callback returns, which flushes it.
		/// </summary>
		public delegate void XmlRequestProc (XmlWriter xmlWriter);
		/// <summary>
		/// Callback that writes the request body into the TransmitStream it receives; an exception
		/// thrown from it makes the message end as abandoned.
		/// </summary>
		public delegate void StreamRequestProc (Stream requestStream);

		/// <summary>
		/// Sent as the 32-bit type field of InitialHeader. Client messages use small values, server
		/// answers start at 0x10001, and the Conn values sit at 0x20000 and above.
		/// </summary>
		public enum MessageType {
			//Client Messages:
			None = 0,

			ClientAnalysisReq = 1,
			ClientSendFile = 2,
			ClientLogon = 3,
			ClientPassword = 4,
			ClientSetPassword = 5,
			ClientSystemReq = 6,
			ClientSystemCmd = 7,
			ClientRSALogon = 9,
			ClientRecvFailed = 10,
			ClientSSPIAuth = 11,
			ClientAbort = 12,
			ClientXML = 13,
			ClientRejectCount = 14,
			ClientGetServerStatus = 15,
			ClientPing = 16,
			ClientTransportData = 17,


			//Server answers

			ServerOK = 0x10001,
			/// <summary>
			/// A ServerFail body is UTF-16 text that CheckError passes to
			/// ErrorMessages.ParseErrorMessage before throwing.
			/// </summary>
			ServerFail = 0x10002,
			ServerTable = 0x10003,
			ServerFile = 0x10004,
			ServerSendPassword = 0x10005,
			ServerSSPIAuth = 0x10006,
     		ServerXML = 0x10007,
			ServerCrosstab = 0x10008,
			ServerNLBReject = 0x10009,
			ServerBinary = 0x1000A,
			ServerTransportData = 0x1000B,
			ServerLoginResult = 0x1000C,

			/// <summary>
			/// RequestAnswer reads and discards ServerProgress bodies, then keeps waiting for the
			/// next message.
			/// </summary>
			ServerProgress = 0x18000,
			ServerAbortable = 0x18001,

			ServerConnFailed = 0x1FFFF,

			ConnOk = 0x20001,
			ConnOk2 = 0x20003,					// = ConnOk + 2 to have the lowest bits 11
			ConnDisconnected = 0x20002,         // = ConnOk + 1 to have the lowest bits 10
			ConnFailed = 0x20000,
		};

		/// <summary>
		/// Five-byte prefix before each body block: a 32-bit DataSize followed by one status byte.
		/// The bytes are read and written by hand, not by marshalling.
		/// </summary>
		[StructLayout (LayoutKind.Sequential, Pack = 1)]
		protected struct BlockHeader
		{
			/// <summary>
			/// Number of payload bytes after this header; zero is allowed, as on a final or abandon
			/// block that carries no data.
			/// </summary>
			public int DataSize;
			public HeaderStatus Status;
			/// <summary>
			/// DataSize comes from bytes 0-3 in machine byte order via BitConverter, Status from
			/// byte 4.
			/// </summary>
			private void ReadData (byte[] data)
			{
				DataSize = BitConverter.ToInt32 (data, 0);
				Status = (HeaderStatus)data [4];
			}

			/// <summary>
			/// Blocks until all five bytes arrive; ReadBuffer throws EndOfStreamException if the
			/// stream ends first.
			/// </summary>
			public static BlockHeader Read (Stream s)
			{
				// Simple, not efficient header reader.
				byte[] Data = new byte[5];
				ReadBuffer (s, Data);
				var res = new BlockHeader ();
				res.ReadData (Data);
				return res;
			}

			public static async Task<BlockHeader> ReadAsync(Stream s, CancellationToken cancellationToken)
			{
				// Simple, not efficient header reader.
				var buffer = new byte[5];
				await ReadBufferAsync (s, buffer, cancellationToken).ConfigureAwait (false);
				var res = new BlockHeader ();
				res.ReadData (buffer);
				return res;
			}

			/// <summary>
			/// BinaryWriter emits DataSize as four little-endian bytes and Status as one byte, five
			/// in total. The writer is not disposed, so the destination stays open; Flush pushes
			/// the bytes out.
			/// </summary>
			public void Write (Stream s)
			{
				var bw = new BinaryWriter (s, Encoding.ASCII);
				bw.Write (DataSize);
				bw.Write ((byte)Status);
				bw.Flush ();
			}

			/// <summary>
			/// Builds the five bytes in memory with the synchronous writer, then copies them
			/// asynchronously, so only the copy touches the destination stream.
			/// </summary>
			public async Task WriteAsync (Stream s)
			{
				using (var ms = new MemoryStream(5))
				{
					// Simple, not efficient header writer.
					Write (ms);
					// Rewinds to the start; otherwise CopyToAsync would copy nothing, since the
					// position sits after the written bytes.
					ms.Seek (0l, SeekOrigin.Begin);
					await ms.CopyToAsync (s).ConfigureAwait (false);
				}
			}

			/// <summary>
			/// None marks a block that more blocks follow, LastBlock ends the body, and Abandon
			/// ends it and tells the reader to discard it.
			/// </summary>
			public enum HeaderStatus
			{
				None,
				LastBlock,
				Abandon
			};
		};

		/// <summary>
		/// Five-byte message prefix sent once before the blocks of a body: a 32-bit MessageType and
		/// a one-byte Compressed flag.
		/// </summary>
		[StructLayout (LayoutKind.Sequential, Pack = 1)]
		protected struct InitialHeader
		{
			public bool Compressed;
			public MessageType DataType;
			/// <summary>
			/// Compressed starts false, and the send path in this class never sets it.
			/// </summary>
			public InitialHeader(MessageType dataType)
			{
				DataType = dataType;
				Compressed = false;
			}

			/// <summary>
			/// Byte 4 is read with BitConverter.ToBoolean, so any nonzero value counts as true.
			/// </summary>
			private void ReadData (byte[] data)
			{
				DataType = (MessageType)BitConverter.ToInt32 (data, 0);
				Compressed = BitConverter.ToBoolean (data, 4);
			}

			public static InitialHeader Read (Stream s)
			{
				// Simple, not efficient header reader.
				var Data = new byte[5];
				ReadBuffer (s, Data);
				var result = new InitialHeader();
				result.ReadData (Data);
				return result;
			}

			public static async Task<InitialHeader> ReadAsync (Stream s, CancellationToken cancellationToken)
			{
				// Simple, not efficient header reader.
				var buffer = new byte[5];
				await ReadBufferAsync (s, buffer, cancellationToken).ConfigureAwait (false);
				var result = new InitialHeader ();
				result.ReadData (buffer);
				return result;
			}

			/// <summary>
			/// BinaryWriter writes a bool as a single byte, 1 or 0, which keeps the header at five
			/// bytes.
			/// </summary>
			public void Write (Stream s)
			{
				var bw = new BinaryWriter (s, Encoding.ASCII);
				bw.Write ((int)DataType);
				bw.Write (Compressed);
				bw.Flush ();
			}

			public async Task WriteAsync (Stream s)
			{
				using (var ms = new MemoryStream (5)) {
					// Simple, not efficient header writer.
					Write (ms);
					ms.Seek (0l, SeekOrigin.Begin);
					await ms.CopyToAsync (s).ConfigureAwait (false);
				}
			}
		};

		/// <summary>
		/// Write-only stream that splits a message body into blocks of at most 1024 bytes, each
		/// preceded by a BlockHeader on the destination stream. Closing it, as the using in
		/// RequestStream does through Dispose, sends the final block marked LastBlock, so a body is
		/// complete only after Close.
		/// </summary>
		public class TransmitStream : Stream
		{
			private readonly Stream destStream;
			private readonly byte[] transmitBuffer;
			/// <summary>
			/// Count of bytes buffered but not yet sent; between calls it ranges from 0 to 1024.
			/// </summary>
			private int bufferPos;
			/// <summary>
			/// Reused for every block: DataSize changes per block, while Status stays None until
			/// Close or Abandon changes it.
			/// </summary>
			private BlockHeader header;

			public TransmitStream (Stream destStream)
			{
				this.destStream = destStream;
				this.transmitBuffer = new byte[1024];
			}

			/// <summary>
			/// Sends a header and the buffered bytes, then empties the buffer. An empty buffer with
			/// status None sends nothing, so a Flush with no pending data is silent. Once Status is
			/// LastBlock or Abandon, a header goes out even with zero bytes, which is how an empty
			/// body or an abandon is signalled.
			/// </summary>
			private void WriteBlock ()
			{
				if ((bufferPos > 0) || (header.Status!=BlockHeader.HeaderStatus.None))
				{
					header.DataSize = bufferPos;
					header.Write (destStream);
					if (bufferPos > 0)
						destStream.Write (transmitBuffer, 0, bufferPos);
					bufferPos = 0;
				}
			}

			/// <summary>
			/// Same as WriteBlock but asynchronous; cancellation is checked before anything is
			/// written, and the token is also passed to the payload write.
			/// </summary>
			private async Task WriteBlockAsync (CancellationToken cancellationToken)
			{
				cancellationToken.ThrowIfCancellationRequested ();
				if ((bufferPos > 0) || header.Status!=BlockHeader.HeaderStatus.None)
				{
					header.DataSize = bufferPos;
					await header.WriteAsync (destStream).ConfigureAwait (false);
					if (bufferPos > 0)
						await destStream.WriteAsync (transmitBuffer, 0, bufferPos,cancellationToken).ConfigureAwait (false);

					bufferPos = 0;
				}
			}

			private Task WriteBlockAsync ()
			{
				return WriteBlockAsync (CancellationToken.None);
			}

			/// <summary>
			/// A full buffer is sent only when more input remains, so the final up to 1024 bytes
			/// always stay buffered for Flush or Close. Example: writing 2500 bytes into an empty
			/// buffer sends two 1024-byte blocks and keeps 452; Close then sends those in one
			/// LastBlock block.
			/// </summary>
			public override void Write (byte[] buffer, int offset, int count)
			{
				while (count > 0) {
					int Moved = Math.Min (transmitBuffer.Length-bufferPos, count);
					Array.Copy (buffer, offset, transmitBuffer, bufferPos, Moved);
					offset += Moved;
					bufferPos += Moved;
					count -= Moved;
					if (count > 0)
						WriteBlock ();
				};
			}

			public override async Task WriteAsync (byte[] buffer, int offset, int count, CancellationToken cancellationToken)
			{
				while (count > 0) {
					int Moved = Math.Min (transmitBuffer.Length - bufferPos, count);
					Array.Copy (buffer, offset, transmitBuffer, bufferPos, Moved);
					offset += Moved;
					bufferPos += Moved;
					count -= Moved;
					if (count > 0)
						await WriteBlockAsync (cancellationToken).ConfigureAwait(false);
				};
			}

			/// <summary>
			/// Sends whatever is buffered as a block with the current status, then flushes the
			/// destination. Called mid-body, it produces a short block with status None that the
			/// reader simply chains to the next one.
			/// </summary>
			public override void Flush ()
			{
				WriteBlock ();
				destStream.Flush ();
			}

			public override async Task FlushAsync (CancellationToken cancellationToken)
			{
				await WriteBlockAsync (cancellationToken).ConfigureAwait(false);
				await destStream.FlushAsync (cancellationToken).ConfigureAwait(false);
			}

			/// <summary>
			/// Marks the block about to be sent as the last one unless Abandon was already set, so
			/// an abandoned body ends with an Abandon header instead. A further Close sends another
			/// zero-length header, since the status is no longer None.
			/// </summary>
			public override void Close ()
			{
				if (header.Status == BlockHeader.HeaderStatus.None)
					header.Status = BlockHeader.HeaderStatus.LastBlock;
				Flush ();
			}

			/// <summary>
			/// Wraps WriteAsync as an IAsyncResult through the ToApm extension for callers of the
			/// Begin/End pattern.
			/// </summary>
			public override IAsyncResult BeginWrite (byte[] buffer, int offset, int count, AsyncCallback callback, object state)
			{
				return WriteAsync (buffer, offset, count, CancellationToken.None).ToApm (callback,state);
			}

			public override void EndWrite (IAsyncResult asyncResult)
			{
				((Task<bool>)asyncResult).Wait ();
			}

			public override IAsyncResult BeginRead (byte[] buffer, int offset, int count, AsyncCallback callback, object state)
			{
				throw new EClientErrorException ("BeginRead() not supported on transmitstream");
			}

			public override int EndRead (IAsyncResult asyncResult)
			{
				throw new EClientErrorException ("EndRead() not supported on transmitstream");
			}

			/// <summary>
			/// Called when the body writer fails; the Close that follows sends a zero-length header
			/// with status Abandon instead of LastBlock.
			/// </summary>
			public void Abandon ()
			{
				// The receiver reads no data after an abandon header, so what is buffered is dropped.
				header.Status = BlockHeader.HeaderStatus.Abandon;
				bufferPos = 0;
			}

			public override bool CanRead {
				get {
					return false;
				}
			}

			public override bool CanSeek {
				get {
					return false;
				}
			}

			public override bool CanTimeout {
				get {
					return destStream.CanTimeout;
				}
			}

			public override bool CanWrite {
				get {
					return true;
				}
			}

			public override int ReadTimeout {
				get {
					return 0;
				}
				set {
				}
			}

			public override int WriteTimeout {
				get {
					return destStream.WriteTimeout;
				}
				set {
					destStream.WriteTimeout = value;
				}
			}

			/// <summary>
			/// Position and Length always report 0; the stream keeps no running total of bytes
			/// written.
			/// </summary>
			public override long Position {
				get {
					return 0;
				}
				set {
					throw new EClientErrorException ("Set Position not supported on transmitstream");
				}
			}

			public override long Length {
				get {
					return 0;
				}
			}

			public override int Read (byte[] buffer, int offset, int count)
			{
				throw new EClientErrorException ("Read() not supported on transmitstream");
			}

			public override Task<int> ReadAsync (byte[] buffer, int offset, int count, CancellationToken cancellationToken)
			{
				throw new EClientErrorException ("ReadAsync() not supported on transmitstream");
			}

			public override void SetLength (long value)
			{
				throw new EClientErrorException ("SetLength() not supported on transmitstream");
			}

			public override long Seek (long offset, SeekOrigin origin)
			{
				throw new EClientErrorException ("Seek() not supported on transmitstream");
			}
		};

		/// <summary>
		/// Read-only stream that rebuilds a body from the blocks TransmitStream sends: it reads a
		/// BlockHeader, then exactly DataSize bytes, and hands them out until a LastBlock block is
		/// used up. A fresh instance starts with an empty header, so the first Read fetches the
		/// first block at once.
		/// </summary>
		public class ReceiveStream : Stream
		{
			private readonly Stream sourceStream;
			/// <summary>
			/// Header of the block now held in receiveBuffer; its Status decides whether another
			/// block may follow.
			/// </summary>
			private BlockHeader header;
			private int bufferPos;
			/// <summary>
			/// Starts at 1024 bytes and is replaced by a larger array when a block declares more,
			/// so it only grows; Close sets it to null.
			/// </summary>
			private byte[] receiveBuffer;

			public ReceiveStream (Stream sourceStream)
			{
				this.sourceStream = sourceStream;
				receiveBuffer = new byte[1024];
			}

			/// <summary>
			/// An Abandon header throws EAbandonException before any payload is read, since the
			/// sender sends none after it. The payload is read in full with ReadBuffer, so a stream
			/// that ends early raises EndOfStreamException.
			/// </summary>
			private void ReadBlock ()
			{
				header = BlockHeader.Read (sourceStream);
				if (header.Status == BlockHeader.HeaderStatus.Abandon)
					throw new EAbandonException ();
				if ((receiveBuffer == null) || (header.DataSize > receiveBuffer.Length))
					receiveBuffer = new byte[header.DataSize];
				ReadBuffer (sourceStream, receiveBuffer, header.DataSize);
				bufferPos = 0;
			}

			private async Task ReadBlockAsync (CancellationToken cancellationToken)
			{
				header = await BlockHeader.ReadAsync (sourceStream, cancellationToken).ConfigureAwait (false);
				if (header.Status == BlockHeader.HeaderStatus.Abandon)
					throw new EAbandonException ();
				if ((receiveBuffer == null) || (header.DataSize > receiveBuffer.Length))
					receiveBuffer = new byte[header.DataSize];
				await ReadBufferAsync (sourceStream, receiveBuffer, header.DataSize, cancellationToken).ConfigureAwait (false);
				bufferPos = 0;
			}

			/// <summary>
			/// A partly read body is drained to Stream.Null so the next message header is found at
			/// the right place on the transport; without this, the next GetMessage would parse
			/// leftover payload. The drain stops once a LastBlock block is used up, and an Abandon
			/// met while draining throws out of Close.
			/// </summary>
			public override void Close ()
			{
				// Read to EOF, to discard waiting data
				if (header.Status==BlockHeader.HeaderStatus.None)
					CopyTo (Stream.Null);

				receiveBuffer = null;
				// Normally this last one does not matter, but just for safety.
				header.DataSize = 0;
				// Status LastBlock also keeps a second Close from draining again.
				header.Status = BlockHeader.HeaderStatus.LastBlock;
			}

			/// <summary>
			/// Copies from the current block and fetches more blocks until count bytes are
			/// delivered or the last block is used up. It returns fewer bytes only at the end of
			/// the body, and 0 after it. Example: with blocks of 1024 bytes and 452 bytes
			/// (LastBlock), Read(buf, 0, 2000) returns 1476. Zero-length blocks with status None
			/// are passed over by the loop.
			/// </summary>
			public override int Read (byte[] buffer, int offset, int count)
			{
				int bytesRead = 0;
				while (count > 0) {
					int Moved = Math.Min (header.DataSize - bufferPos, count);
					Array.Copy (receiveBuffer, bufferPos, buffer, offset, Moved);
					bytesRead += Moved;
					offset += Moved;
					bufferPos += Moved;
					count -= Moved;
					if (count > 0) {
						if (header.Status == BlockHeader.HeaderStatus.LastBlock)
							return bytesRead;
						ReadBlock ();
					}
				};
				return bytesRead;
			}

			/// <summary>
			/// Same loop as Read, fetching blocks with ReadBlockAsync; the token only affects the
			/// reads of new blocks.
			/// </summary>
			public override async Task<int> ReadAsync (byte[] buffer, int offset, int count, CancellationToken cancellationToken)
			{
				int bytesRead = 0;
				while (count > 0) {
					int Moved = Math.Min (header.DataSize - bufferPos, count);
					Array.Copy (receiveBuffer, bufferPos, buffer, offset, Moved);
					bytesRead += Moved;
					offset += Moved;
					bufferPos += Moved;
					count -= Moved;
					if (count > 0)
					{
						if (header.Status == BlockHeader.HeaderStatus.LastBlock)
							return bytesRead;
						await ReadBlockAsync (cancellationToken).ConfigureAwait(false);
					}
				};
				return bytesRead;
			}

			public override void Write (byte[] buffer, int offset, int count)
			{
				throw new EClientErrorException ("Write() not supported on receivestream");
			}

			public override IAsyncResult BeginWrite (byte[] buffer, int offset, int count, AsyncCallback callback, object state)
			{
				throw new EClientErrorException ("BeginWrite() not supported on receivestream");
			}

			public override void EndWrite (IAsyncResult asyncResult)
			{
				throw new EClientErrorException ("EndWrite() not supported on receivestream");
			}

			public override IAsyncResult BeginRead (byte[] buffer, int offset, int count, AsyncCallback callback, object state)
			{
				// Adapts ReadAsync to the Begin/End pattern through ToApm.
				return ReadAsync (buffer, offset, count, CancellationToken.None).ToApm (callback, state);
			}

			/// <summary>
			/// Reads the Result of the task BeginRead returned; this waits if the task has not
			/// finished, and a failure surfaces wrapped in AggregateException rather than as the
			/// original exception.
			/// </summary>
			public override int EndRead (IAsyncResult asyncResult)
			{
				var task = (Task<int>)asyncResult;
				return task.Result;
			}

			public override Task WriteAsync (byte[] buffer, int offset, int count, CancellationToken cancellationToken)
			{
				throw new EClientErrorException ("WriteAsync() not supported on receivestream");
			}

			public override void SetLength (long value)
			{
				throw new EClientErrorException ("SetLength() not supported on receivestream");
			}

			public override long Seek (long offset, SeekOrigin origin)
			{
				throw new EClientErrorException ("Seek() not supported on receivestream");
			}

			public override void Flush ()
			{
				throw new EClientErrorException ("Flush() not supported on receivestream");
			}

			public override bool CanRead {
				get {
					return true;
				}
			}

			public override bool CanWrite {
				get {
					return false;
				}
			}

			public override bool CanTimeout {
				get {
					return sourceStream.CanTimeout;
				}
			}

			public override bool CanSeek {
				get {
					return false;
				}
			}

			/// <summary>
			/// The read timeout is the transport's own, so setting it here changes the transport.
			/// </summary>
			public override int ReadTimeout {
				get {
					return sourceStream.ReadTimeout;
				}
				set {
					sourceStream.ReadTimeout = value;
				}
			}

			public override int WriteTimeout {
				get {
					return 0;
				}
				set {
				}
			}

			public override long Position {
				get {
					return 0;
				}
				set {
				}
			}

			public override long Length {
				get {
					return 0;
				}
			}
		}

		/// <summary>
		/// Holds one server reply: its MessageType and a body decoded by type. The typed accessors
		/// cast without comparing AnswerType, so the wrong accessor raises InvalidCastException.
		/// Each accessor throws EClientErrorException when the reply was ServerFail.
		/// </summary>
		public class RequestAnswer
		{
			/// <summary>
			/// A string for ServerOK, ServerFail and ServerSendPassword, an XmlDocument for
			/// ServerXML, a byte array for ServerSSPIAuth, and what Delphi.Reader.ReadState returns
			/// for ServerLoginResult. Other types leave it unchanged, which is null on a fresh
			/// instance.
			/// </summary>
			private object answer;

			public MessageType AnswerType {
				get;
				private set;
			}

			public object Answer {
				get { CheckError (); return answer;}
			}

			public string AnswerText {
				get { CheckError (); return (string)answer;}
			}

			public XmlDocument AnswerXml {
				get { CheckError (); return (XmlDocument)answer;}
			}

			public byte[] AnswerBytes {
				get { CheckError (); return (byte[])answer;}
			}

			/// <summary>
			/// Turns a ServerFail reply into an exception whose message comes from parsing the
			/// failure text; any other type passes.
			/// </summary>
			public void CheckError ()
			{
				if (AnswerType == MessageType.ServerFail)
					throw new EClientErrorException (ErrorMessages.ParseErrorMessage ((string)answer));
			}

			/// <summary>
			/// Used by the login methods to insist on ServerLoginResult; a failure reply reports
			/// the server's parsed message rather than the generic one.
			/// </summary>
			public void CheckType (MessageType requiredType)
			{
				CheckError ();
				if (AnswerType != requiredType)
					throw new EClientErrorException ("Unexpected answer");
			}

			/// <summary>
			/// Reads messages until one is neither a progress message nor abandoned, so the answer
			/// is the first complete non-progress reply. A body that turns out to be abandoned
			/// throws EAbandonException from the receive stream; that is caught, and the loop waits
			/// for the next message header.
			/// </summary>
			public void Read (Client client)
			{
				bool Abandonned;
				do {
					Abandonned = false;
					AnswerType = client.GetMessage ();
					try {
						switch (AnswerType) {
						case MessageType.ServerOK:
						case MessageType.ServerFail:
						case MessageType.ServerSendPassword:
							// Disposing the StreamReader also closes the ReceiveStream, after
							// ReadToEnd has consumed every block.
							using (var rs = new StreamReader (client.GetReceiveStream (), Encoding.Unicode))
								answer = rs.ReadToEnd ();
							break;
						case MessageType.ServerProgress: {
								// Currently there is no progress event handler, so just read the answer and throw it away.
								using (var rs = new StreamReader (client.GetReceiveStream (), Encoding.Unicode))
									rs.ReadToEnd ();
								break;
							}
						case MessageType.ServerXML:
							//Server XML.
							var xmlDoc = new XmlDocument ();
							answer = xmlDoc;
							xmlDoc.Load (client.GetReceiveStream ());
							break;
						case MessageType.ServerSSPIAuth:
							using (var ms = new MemoryStream()) {
								client.GetReceiveStream().CopyTo(ms);
								answer = ms.ToArray ();
							}
							break;
						case MessageType.ServerLoginResult:
							var reader = new MELMETIX.Delphi.Reader(client.GetReceiveStream (), 1024);
							answer = reader.ReadState (null);
							break;
						// These two types, and any type not listed, leave the body unread and
						// answer unchanged; only AnswerType records the reply.
						case MessageType.ServerTable:
							// Not implemented.
							break;
						case MessageType.ServerFile:
							// Not implemented.
							break;
						}
					} catch (EAbandonException) {
						Abandonned = true;
					}
				} while (Abandonned || (AnswerType == MessageType.ServerProgress));
			}

			/// <summary>
			/// Copies the whole body into memory and rewinds it, so later parsing never blocks on
			/// the transport; CopyToAsync drives ReceiveStream.ReadAsync until the last block.
			/// </summary>
			private async Task<Stream> ReadAllAsync(Stream sourceStream)
			{
				var res = new MemoryStream ();
				await sourceStream.CopyToAsync (res).ConfigureAwait (false);
				res.Seek (0l, SeekOrigin.Begin);
				return res;
			}

			/// <summary>
			/// Async twin of Read with the same loop rules. Text and XML bodies are buffered with
			/// ReadAllAsync before parsing, while the login result body is decoded directly from
			/// the receive stream.
			/// </summary>
			public async Task ReadAsync (Client client, CancellationToken cancellationToken)
			{
				bool Abandonned;
				do {
					Abandonned = false;
					AnswerType = await client.GetMessageAsync (cancellationToken).ConfigureAwait (false);
					try {
						switch (AnswerType) {
						case MessageType.ServerOK:
						case MessageType.ServerFail:
						case MessageType.ServerSendPassword:
							using (var rs = new StreamReader (await ReadAllAsync(client.GetReceiveStream ()).ConfigureAwait(false), Encoding.Unicode))
								answer = rs.ReadToEnd ();
							break;
						case MessageType.ServerProgress: {
								// Currently there is no progress event handler, so just read the answer and throw it away.
								using (var rs = new StreamReader (await ReadAllAsync(client.GetReceiveStream ()).ConfigureAwait(false), Encoding.Unicode))
									rs.ReadToEnd ();
								break;
							}
						case MessageType.ServerXML:
							//Server XML.
							var xmlDoc = new XmlDocument ();
							answer = xmlDoc;
							xmlDoc.Load (await ReadAllAsync(client.GetReceiveStream ()).ConfigureAwait(false));
							break;
						case MessageType.ServerSSPIAuth:
							using (var ms = new MemoryStream()) {
								await client.GetReceiveStream().CopyToAsync(ms).ConfigureAwait(false);
								answer = ms.ToArray ();
							}
							break;
						case MessageType.ServerLoginResult:
							var reader = new MELMETIX.Delphi.Reader(client.GetReceiveStream (), 1024);
							answer = reader.ReadState (null);
							break;
						case MessageType.ServerTable:
							// Not implemented.
							break;
						case MessageType.ServerFile:
							// Not implemented.
							break;
						}
					} catch (EAbandonException) {
						Abandonned = true;
					}
				} while (Abandonned || (AnswerType == MessageType.ServerProgress));
			}
		}

		/// <summary>
		/// 0 when idle, 1 while a connect or request owns the transport; only StartRequest and
		/// DoneRequest change it, through atomic exchanges.
		/// </summary>
		private int busy;
		/// <summary>
		/// Passed to SSPIHelper as its Target during the SSPI login.
		/// </summary>
		protected string hostName;
		protected bool useSsl;

		protected abstract Stream TransportStream { get; }

		/// <summary>
		/// Backs the Connected property, which Dispose(true) checks before calling Disconnect.
		/// </summary>
		abstract protected bool GetConnected ();

		/// <summary>
		/// Must leave TransportStream readable when it returns, because Connect reads the banner
		/// from it next.
		/// </summary>
		abstract protected void InternalConnect ();

		protected abstract Task InternalConnectAsync (CancellationToken cancellationToken);

		public abstract void Disconnect ();

		/// <summary>
		/// LoginInfo is created with a fixed version record that every login request sends; the
		/// host name and SSL flag are kept in protected fields.
		/// </summary>
		public Client (string HostName, bool UseSsl = false)
		{
			LoginInfo = new Delphi.Types.TClientLoginInfoData ();
			LoginInfo.Version = new Delphi.Types.TMelmetixVersionInformation (
				                    13,
				                    0,
				                    1000,
				                    0
			                    );
			hostName = HostName;
			useSsl = UseSsl;
		}

		/// <summary>
		/// Sent as the body of ClientLogon and ClientSSPIAuth requests.
		/// </summary>
		public Delphi.Types.TClientLoginInfoData LoginInfo {
			get;
			private set;
		}

		public bool Connected {
			get { return GetConnected (); }
		}

		/// <summary>
		/// Set by whichever login call last succeeded, from the ServerLoginResult body.
		/// </summary>
		public Delphi.Types.TClientLoginResultData LoginResult {
			get;
			protected set;
		}

		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		/// <summary>
		/// Stream.Read may return fewer bytes than asked, so this loops until bytesToRead bytes are
		/// in buffer. A return of 0 means the stream ended and raises EndOfStreamException; a
		/// bytesToRead of 0 returns at once without reading.
		/// </summary>
		public static void ReadBuffer (Stream s, byte[] buffer, int bytesToRead)
		{
			for (int bytesRead = 0, count; bytesRead < bytesToRead; bytesRead += count)
				if ((count = s.Read (buffer, bytesRead, bytesToRead - bytesRead)) == 0)
					throw new EndOfStreamException ();
		}

		public static void ReadBuffer (Stream s, byte[] buffer)
		{
			ReadBuffer (s, buffer, buffer.Length);
		}

		/// <summary>
		/// Same loop using ReadAsync; the token is passed to every read.
		/// </summary>
		public static async Task ReadBufferAsync (Stream s, byte[] buffer, int bytesToRead, CancellationToken cancellationToken)
		{
			for (int bytesRead = 0, count; bytesRead < bytesToRead; bytesRead += count)
				if ((count = await s.ReadAsync (buffer, bytesRead, bytesToRead - bytesRead,cancellationToken).ConfigureAwait (false)) == 0)
					throw new EndOfStreamException ();

		}

		public static Task ReadBufferAsync (Stream s, byte[] buffer, CancellationToken cancellationToken)
		{
			return ReadBufferAsync (s, buffer, buffer.Length, cancellationToken);
		}


		/// <summary>
		/// Claims the client for one round trip. A second caller, on any thread, gets an exception
		/// at once instead of waiting, so requests never interleave on the transport. Each call is
		/// paired with DoneRequest in a finally.
		/// </summary>
		protected void StartRequest ()
		{
			if (Interlocked.Exchange (ref busy, 1) == 1)
				throw new EClientErrorException ("Client already busy");
		}

		protected void DoneRequest ()
		{
			Interlocked.Exchange (ref busy, 0);
		}

		/// <summary>
		/// The server's first line must start with the fixed text, otherwise the connection is
		/// rejected.
		/// </summary>
		private void CheckBanner (string banner)
		{
			if (!banner.StartsWith ("READY ANTSERVER"))
				throw new EClientErrorException ("Incorrect response from server");
		}

		/// <summary>
		/// Opens the transport, then reads one ASCII line as the banner within 15 seconds. Connect
		/// failures are wrapped as "Cannot connect". An IOException during the banner read, which
		/// is how a read timeout surfaces on network streams, gets a message pointing at
		/// authentication settings.
		/// </summary>
		public void Connect ()
		{
			StartRequest ();
			try {
				Stream s;
				try
				{
					InternalConnect ();
				}
				catch (Exception e)
				{
					throw new EClientErrorException ("Cannot connect", e);
				}

				s = TransportStream;
				// Bounds the banner wait; the finally below restores -1, meaning no timeout, so
				// later reads wait indefinitely.
				s.ReadTimeout = 15*1000;
				try 
				{
					// leaveOpen is true, so disposing the reader keeps the transport open for the
					// request traffic that follows.
					using(var sr = new StreamReader(s, Encoding.ASCII, false, 128, true))
					try {
						CheckBanner (sr.ReadLine());							
					} catch (IOException) {
						throw new EClientErrorException ("Could not connect to server. Make sure that authentication settings correspond to the server you are connecting to");
					}
				} finally {
					s.ReadTimeout = -1;
				}
			} finally {
				DoneRequest ();
			}
		}

		/// <summary>
		/// Same steps as Connect; the blocking ReadLine runs on the thread pool via Task.Run, and
		/// the 15-second read timeout still bounds it.
		/// </summary>
		public async Task ConnectAsync (CancellationToken cancellationToken)
		{
			StartRequest ();
			try
			{
				try
				{
					await InternalConnectAsync(cancellationToken).ConfigureAwait(false);
				}
				catch (Exception e)
				{
					throw new EClientErrorException ("Cannot connect", e);
				}

				Stream readStream = TransportStream;
				readStream.ReadTimeout = 15 * 1000;
				try
				{
					using (var sr = new StreamReader (readStream, Encoding.ASCII, false, 128, true))
						try
						{
							CheckBanner(await Task.Run(() => sr.ReadLine ()));
						}
						catch (IOException)
						{
							throw new EClientErrorException ("Could not connect to server. Make sure that authentication settings correspond to the server you are connecting to");
						}
				}
				finally
				{
					readStream.ReadTimeout = -1;	
				}
			}
			finally
			{
				DoneRequest ();
			}	
		}

		public Task ConnectAsync ()
		{
			return ConnectAsync (CancellationToken.None);
		}

		/// <summary>
		/// Only the disposing path disconnects, and only when the subclass reports a live
		/// connection; the finalizer path does nothing here.
		/// </summary>
		virtual protected void Dispose (bool disposing)
		{
			if (disposing)
			{
				// In case Dispose(true) is not called, we dont need
				// to worry about managed resources, because they will be
				// handled by the GC.
				if (Connected)
					Disconnect ();
			}
		}

		~Client ()
		{
			Dispose (false);
		}

		/// <summary>
		/// Each call wraps the transport in a new TransmitStream with an empty buffer, so one body
		/// is written entirely through one instance and ended with Close.
		/// </summary>
		public TransmitStream GetTransmitStream ()
		{
			return new TransmitStream (TransportStream);
		}


		/// <summary>
		/// A new instance per body; block state lives in the wrapper, so one body is read through
		/// one instance.
		/// </summary>
		public ReceiveStream GetReceiveStream ()
		{
			return new ReceiveStream (TransportStream);
		}

		/// <summary>
		/// Reads the five-byte InitialHeader that starts every server message and returns only its
		/// type; the Compressed byte is consumed but not returned.
		/// </summary>
		public MessageType GetMessage ()
		{
			return InitialHeader.Read (TransportStream).DataType;
		}

		public async Task<MessageType> GetMessageAsync (CancellationToken cancellationToken)
		{
			return (await InitialHeader.ReadAsync (TransportStream,cancellationToken)
				.ConfigureAwait (false))
				.DataType;
		}

		/// <summary>
		/// The document is saved straight into the transmit stream as a ClientXML body.
		/// </summary>
		public Task<RequestAnswer> RequestXmlAsync (XmlDocument xml, CancellationToken cancellationToken)
		{
			return RequestStreamAsync (MessageType.ClientXML, (Stream requestStream) => xml.Save (requestStream), cancellationToken);
		}

		/// <summary>
		/// XmlWriter.Create leaves the transmit stream open when the writer is disposed, so the
		/// using in RequestStreamAsync still ends the body.
		/// </summary>
		public Task<RequestAnswer> RequestXmlAsync (XmlRequestProc xmlRequestProc, CancellationToken cancellationToken)
		{
			return RequestStreamAsync (MessageType.ClientXML, (requestStream) => {
				using (var bw = XmlWriter.Create (requestStream)) {
					xmlRequestProc (bw);
				};
			}, cancellationToken);
		}

		/// <summary>
		/// Serializes the object with MELMETIX.Delphi.Writer into the request body.
		/// </summary>
		public Task<RequestAnswer> RequestObjectAsync (MessageType messageType, object obj, CancellationToken cancellationToken)
		{
			return RequestStreamAsync (messageType, (requestStream) => {
				using (var bw = new MELMETIX.Delphi.Writer(requestStream, 1024)) {
					bw.WriteState (obj);
				}
				}, cancellationToken);
		}

		/// <summary>
		/// A null array sends an empty body, which still ends with a zero-length LastBlock header.
		/// </summary>
		public Task<RequestAnswer> RequestBytesAsync (MessageType messageType, byte[] bytes, CancellationToken cancellationToken)
		{
			return RequestStreamAsync (messageType, (requestStream) => {
				if (bytes != null)
					requestStream.Write (bytes, 0, bytes.Length);
				}, cancellationToken);
		}

		/// <summary>
		/// Writes the InitialHeader, then the body through a TransmitStream, then reads the reply,
		/// all under the busy flag. The using ends the body, normally with LastBlock, or with
		/// Abandon when the callback throws, before the exception is rethrown. The callback itself
		/// runs synchronously, and the reply is read only after the body is complete.
		/// </summary>
		public async Task<RequestAnswer> RequestStreamAsync (MessageType messageType, StreamRequestProc streamRequestProc, CancellationToken cancellationToken)
		{
			StartRequest ();
			try {
				await new InitialHeader (messageType).WriteAsync (TransportStream).ConfigureAwait (false);
				using (var ts = GetTransmitStream ())
					try {
						streamRequestProc (ts);
					} catch {
						// Ends the message as abandoned, so the server drops the half request.
						ts.Abandon ();
						throw;
					}
				var res = new RequestAnswer ();
				await res.ReadAsync (this,cancellationToken).ConfigureAwait (false);
				return res;
			} finally {
				DoneRequest ();
			}
		}

		public RequestAnswer RequestXml (XmlDocument xml)
		{
			return RequestStream (MessageType.ClientXML, (requestStream) => xml.Save(requestStream));
		}

		public RequestAnswer RequestXml (XmlRequestProc xmlRequestProc)
		{
			return RequestStream (MessageType.ClientXML, (requestStream) => {
				using (var bw = XmlWriter.Create (requestStream)) {
					xmlRequestProc (bw);
				};
			});
		}

		public RequestAnswer RequestObject (MessageType messageType, object obj)
		{
			return RequestStream (messageType, (requestStream) => {
				using (var bw = new MELMETIX.Delphi.Writer (requestStream, 1024)) {
					bw.WriteState (obj);
				}
			});
		}

		public RequestAnswer RequestBytes (MessageType messageType, byte[] bytes)
		{
			return RequestStream (messageType, (requestStream) => {
				if (bytes != null)
					requestStream.Write (bytes, 0, bytes.Length);
			});
		}

		/// <summary>
		/// Blocking form of RequestStreamAsync with the same wire order.
		/// </summary>
		public RequestAnswer RequestStream (MessageType messageType, StreamRequestProc streamRequestProc)
		{
			StartRequest ();
			try {
				new InitialHeader (messageType).Write (TransportStream);
				using (var ts = GetTransmitStream())
					try {
						streamRequestProc (ts);
					} catch {
						// Ends the message as abandoned, so the server drops the half request.
						ts.Abandon ();
						throw;
					}
				var res = new RequestAnswer ();
				res.Read (this);
				return res;
			} finally {
				DoneRequest ();
			}
		}

		/// <summary>
		/// SSPI handshake over repeated ClientSSPIAuth requests. The first request sends LoginInfo,
		/// and a ServerSSPIAuth reply carries the package name as UTF-16 text. Tokens from
		/// SSPIHelper are then sent, and server tokens fed back, while the server keeps answering
		/// ServerSSPIAuth; the final reply must be ServerLoginResult. The first request sits before
		/// the try, so only errors after it are wrapped as "SSPI login failed".
		/// </summary>
		public void LoginSSPI ()
		{
			var sspiClient = new SSPITest.SSPIHelper();
			sspiClient.Target = hostName;

			var answer = RequestObject (MessageType.ClientSSPIAuth, LoginInfo);
			try {
				if (answer.AnswerType == MessageType.ServerSSPIAuth) {
					sspiClient.Package = System.Text.Encoding.Unicode.GetString(answer.AnswerBytes);
					byte[] clientBlob;
					bool isCompleted;
					// The first call has no server token yet, hence the null input.
					sspiClient.InitializeClient (out clientBlob, null, out isCompleted);
					answer = RequestBytes (MessageType.ClientSSPIAuth, clientBlob);
					while (answer.AnswerType == MessageType.ServerSSPIAuth) {
						sspiClient.InitializeClient (out clientBlob,answer.AnswerBytes, out isCompleted);
						answer = RequestBytes(MessageType.ClientSSPIAuth, clientBlob);
					}
				}
				answer.CheckType (MessageType.ServerLoginResult);
				LoginResult = (Delphi.Types.TClientLoginResultData)answer.Answer;
			} catch (Exception e) {
				throw new EClientErrorException ("SSPI login failed", e);
			}
		}

		public Task LoginSSPIAsync ()
		{
			return LoginSSPIAsync (CancellationToken.None);
		}

		public async Task LoginSSPIAsync (CancellationToken cancellationToken)
		{
			var sspiClient = new SSPITest.SSPIHelper();
			sspiClient.Target = hostName;
			var answer = await RequestObjectAsync (MessageType.ClientSSPIAuth, LoginInfo, cancellationToken).ConfigureAwait (false);
			try {
				if (answer.AnswerType == MessageType.ServerSSPIAuth) {
					sspiClient.Package = System.Text.Encoding.Unicode.GetString(answer.AnswerBytes);
					byte[] clientBlob;
					bool isCompleted;
					sspiClient.InitializeClient (out clientBlob, null, out isCompleted);
					answer = await RequestBytesAsync (MessageType.ClientSSPIAuth, clientBlob,cancellationToken).ConfigureAwait (false);
					while (answer.AnswerType == MessageType.ServerSSPIAuth) {
						sspiClient.InitializeClient (out clientBlob,answer.AnswerBytes, out isCompleted);
						answer = await RequestBytesAsync (MessageType.ClientSSPIAuth, clientBlob,cancellationToken).ConfigureAwait (false);
					}
				}
				answer.CheckType (MessageType.ServerLoginResult);
				LoginResult = (Delphi.Types.TClientLoginResultData)answer.Answer;
			} catch (Exception e) {
				throw new EClientErrorException ("SSPI login failed", e);
			}
		}

		/// <summary>
		/// Builds the answer to the password challenge. The password's UTF-16 bytes go through
		/// Crc32.Compute: a 6-character password gives 12 bytes. The result is formatted as hex
		/// padded to eight digits, and the server text is appended. The UTF-16 bytes of that string
		/// are hashed again, and the padded hex text is returned as UTF-16 bytes, 16 bytes for
		/// eight digits. The password is read from an unmanaged copy that the finally zeroes and
		/// frees even when hashing throws.
		/// </summary>
		byte[] ComputePasswordResponse (SecureString password ,string serverText)
		{
			IntPtr passwordPtr = IntPtr.Zero;
			try
			{
				passwordPtr = Marshal.SecureStringToGlobalAllocUnicode (password);
				string passwordStr = Crc32.Compute (passwordPtr, 0, password.Length*2).ToString ("X8") + serverText;
				return Encoding.Unicode.GetBytes (Crc32.Compute (Encoding.Unicode.GetBytes(passwordStr)).ToString ("X8"));
			}
			finally
			{
				Marshal.ZeroFreeGlobalAllocUnicode (passwordPtr);
			}
		}

		/// <summary>
		/// Sends LoginInfo as ClientLogon. If the server asks for a password, its reply text is the
		/// challenge, and one ClientPassword request answers it. A reply that is already
		/// ServerLoginResult skips the password step; anything else fails CheckType and is wrapped
		/// as "Standard login failed". A null password is rejected before any traffic.
		/// </summary>
		public void Login (SecureString Password)
		{
			if (Password == null)
				throw new ArgumentNullException ();
			var answer = RequestObject (MessageType.ClientLogon, LoginInfo);
			try {
				if (answer.AnswerType == MessageType.ServerSendPassword) {
					answer = RequestBytes (MessageType.ClientPassword, ComputePasswordResponse(Password,answer.AnswerText));
				}
				answer.CheckType (MessageType.ServerLoginResult);
				LoginResult = (Delphi.Types.TClientLoginResultData)answer.Answer;
			} catch (Exception e) {
				throw new EClientErrorException ("Standard login failed", e);
			}
		}

		public Task LoginAsync (SecureString Password)
		{
			return LoginAsync (Password, CancellationToken.None);
		}

		/// <summary>
		/// Async form with the same two-step exchange and the same wrapping of failures.
		/// </summary>
		public async Task LoginAsync (SecureString Password, CancellationToken cancellationToken)
		{
			if (Password == null)
				throw new ArgumentNullException ();
			var answer = await RequestObjectAsync (MessageType.ClientLogon, LoginInfo, cancellationToken).ConfigureAwait (false);
			try {
				if (answer.AnswerType == MessageType.ServerSendPassword) {
					answer = await RequestBytesAsync (MessageType.ClientPassword, ComputePasswordResponse(Password,answer.AnswerText),cancellationToken).ConfigureAwait (false);
				}
				answer.CheckType (MessageType.ServerLoginResult);
				LoginResult = (Delphi.Types.TClientLoginResultData)answer.Answer;
			} catch (Exception e) {
				throw new EClientErrorException ("Standard login failed", e);
			}
		}

		/// <summary>
		/// Sends the root element's markup as UTF-16 bytes in one ClientRSALogon request and
		/// expects ServerLoginResult. The null check sits inside the try, so a null document also
		/// surfaces as EClientErrorException, with the ArgumentNullException inside.
		/// </summary>
		public void LoginRsa (XmlDocument xml)
		{
			try {
				if (xml == null)
					throw new ArgumentNullException ("xml");
				var answer = RequestBytes (MessageType.ClientRSALogon,Encoding.Unicode.GetBytes (xml.DocumentElement.OuterXml));
				answer.CheckType (MessageType.ServerLoginResult);
				LoginResult = (Delphi.Types.TClientLoginResultData)answer.Answer;
			} catch (Exception e) {
				throw new EClientErrorException ("RSA login failed", e);
			}
		}

		public Task LoginRsaAsync (XmlDocument xml)
		{
			return LoginRsaAsync (xml, CancellationToken.None);
		}

		public async Task LoginRsaAsync (XmlDocument xml, CancellationToken cancellationToken)
		{
			try {
				if (xml == null)
					throw new ArgumentNullException ("xml");
				var answer = await RequestBytesAsync (MessageType.ClientRSALogon,Encoding.Unicode.GetBytes (xml.DocumentElement.OuterXml),cancellationToken);
				answer.CheckType (MessageType.ServerLoginResult);
				LoginResult = (Delphi.Types.TClientLoginResultData)answer.Answer;
			} catch (Exception e) {
				throw new EClientErrorException ("RSA login failed", e);
			}
		}

		/// <summary>
		/// Thrown by ReceiveStream when an Abandon block arrives; RequestAnswer catches it and
		/// reads the next message.
		/// </summary>
		[SerializableAttribute]
		public class EAbandonException :Exception
		{
			public EAbandonException () : base(){ }

			public EAbandonException (string message) : base (message){ }

			public EAbandonException (string message, Exception innerException) : base (message, innerException){ }

			protected EAbandonException (
				SerializationInfo info,
				StreamingContext context) : base (info, context){ }
		}

		/// <summary>
		/// General error for protocol, connect and login failures; the login methods keep the
		/// underlying cause as InnerException.
		/// </summary>
		[SerializableAttribute]
		public class EClientErrorException :Exception
		{
			public EClientErrorException () : base(){ }

			public EClientErrorException (string message) : base (message){ }

			public EClientErrorException (string message, Exception innerException) : base (message, innerException){ }

			protected EClientErrorException (
				SerializationInfo info,
				StreamingContext context) : base (info, context){ }
		}
	}
}
