/*
 * Uploads a local file to an OT7 device over TCP in numbered blocks, and reports progress through
 * a callback the caller supplies. UpdateOT7 opens and checks the file, then Connect starts a
 * background thread that runs tcpListen. That thread connects, performs a key exchange using
 * session bytes from the device and the caller's 16-byte key, and then sends one block for each
 * ACK it receives. A one-shot keepalive timer is rearmed whenever data arrives and ends the upload
 * after 30 seconds of silence. The file, socket, timer and block counters are shared instance
 * state, and Disconnect releases them from whichever thread finishes first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Text.RegularExpressions;
using PrinoRel;

namespace OT7FileUploaderLib
{
	public class clsOT7FileUploaderLib
	{
		public enum ot7MsgType : byte
		{
			NAK = 0,				// NAK frame
			ACK = 1,				// ACK frame
			SessionID = 2,			// Session ID
			EncryptedKey = 3,		// Encrypted session key
			FileBlock = 4,			// File block data
		}

		public enum enuUpdateResult : byte
		{
			Started = 0,
			UnableToConnect = 1,
			AlreadyConnected = 2,
			UnableToOpenFile = 3,
			UnknownError = 255,
		}

		public enum enuOT7UpdateStatus : byte
		{
			Disconnected = 0,	// Successfully disconnected from TCP socket
			Connecting = 1,		// Opening TCP socket
			Connected = 2,		// TCP socket opened successfully
			UnableToConnect = 3,// Unable to connect to OT7 (timeout).
			InvalidKey = 4,		// Invalid queit key entered
			CommError = 5,		// Invalid format received (probably serial connection), or a block refused (NAK)
			SocketClosed = 6,	// OT7 has closed the socket
			Progress = 7,		// Progress
			UnexpectedError = 255, // Unknonw error occurred
		}

		public enum enuUploadFileType : byte
		{
			system_img = 0,
			kernel_img = 1,
			ramdisk_img = 2,
			sdcard_img = 3,
			recovery_img = 4,
			userdata_img = 5,
			cache_img = 6,
			other = 255,
		}

		// Header Size
		const int HeaderSize = 28;

		private string connAddress = string.Empty;
		private ushort connPort = 8080;
		/// <summary>
		/// Holds the caller's 16-byte key. tcpListen XORs its last five bytes in place with session
		/// bytes, so UpdateOT7 copies the caller's key in again for every new upload.
		/// </summary>
		private byte[] ControllerKey = new byte[16];
		private System.Threading.Thread connectionThread;
		private TcpClient tcpClient;
		private string FileName = string.Empty;
		/// <summary>
		/// Payload bytes per block, which OpenFile uses to derive blockCount; for example, a
		/// 2500-byte file gives 2 full blocks plus 1 partial block, so 3.
		/// </summary>
		private int fileBlockSize = 1024;
		/// <summary>
		/// Chooses the file name sent in each block: for .ot7f files it comes from byte 4 of the
		/// header, and for any other file it is other.
		/// </summary>
		private enuUploadFileType UploadFileType = enuUploadFileType.other;

		// Keepalive
		private int KeepaliveInterval = 30000;		// 30 seconds

		#region Members Related to Upload Status, File Blocks, and Package Stats

		// Update status
		private enuOT7UpdateStatus _UpdateStatus = enuOT7UpdateStatus.Disconnected;

		// File related
		private FileStream fileStream;				// File Stream
		private BinaryReader fileReader;			// Binary file reader

		// Progress callback
		public delegate void UpdateOT7ProgressDelegate(enuOT7UpdateStatus Status, int nbr, int total, ref bool Quit);
		private UpdateOT7ProgressDelegate HandleProgress = null;

		/// <summary>
		/// Block numbers start at 1, set by OpenFile, and run up to blockCount; each block is read
		/// from offset (blockNum - 1) * fileBlockSize.
		/// </summary>
		private int blockNum = 0;					// Current block number
		private int blockCount = 0;					// Block count
		/// <summary>
		/// Passed by ref to the progress callback; a callback that sets it to true makes
		/// SetConnectionStatus call Disconnect, and Connect resets it.
		/// </summary>
		private bool Quit = false;					// Abort flag

		// Firmware file stuff
		private bool IsFirmware = false;			// true if we are loading a firmware file			
		private byte MajorVersion = 0;				// Firmware major version
		private byte MinorVersion = 0;				// Firmwre minor version
		/// <summary>
		/// Sent in bytes 16 to 31 of every block packet; for firmware it is read from the header
		/// and checked, otherwise it is the hash of the whole file.
		/// </summary>
		private byte[] pkgMD5;						// MD5 of firmare file
		private int pkgLen = 0;						// Lenght of firmware package after 28 byte header

		#endregion
		private clsAES AES = null;
		private TimerCallback KeepaliveCallback = null;
		private Timer Keepalive = null;

		public clsOT7FileUploaderLib()
		{
		}

		/// <summary>
		/// Returns as soon as the file is open and the connection thread has started, so Started
		/// does not mean connected; the outcome arrives through _Progress from the background or
		/// timer thread. A key of any length other than 16 bytes is rejected as UnableToConnect.
		/// </summary>
		public enuUpdateResult UpdateOT7(string _Address, ushort _Port, byte[] _ControllerKey, string _FileName, UpdateOT7ProgressDelegate _Progress)
		{
			// Make sure we don't have an open socket first
			if (null == tcpClient)
			{
				// Packup connection info
				this.connAddress = _Address;
				this.connPort = _Port;
				if (this.ControllerKey.Length == _ControllerKey.Length)
					_ControllerKey.CopyTo(this.ControllerKey, 0);
				else
					return enuUpdateResult.UnableToConnect;

				// Save progress fucntion so we can report progress
				this.FileName = _FileName;
				this.HandleProgress = _Progress;

				// Try to open the file
				if (this.OpenFile())
				{
					// Connect to the OT7
					Connect();

					// Everything worked so far, so indicate in progress
					return enuUpdateResult.Started;
				}

				// Unable to open file
				CloseFile();
				return enuUpdateResult.UnableToOpenFile;
			}

			// A non-null tcpClient means an upload is still running; Disconnect clears it.
			return enuUpdateResult.AlreadyConnected;
		}

		/// <summary>
		/// This function establishes a connection between the OT7 server and a TCP client
		/// </summary>
		/// <returns>nothing</returns>
		private void Connect()
		{
			// Setup the keepalive timer
			SetupKeepaliveTimer();

			// Start the connection thread
			this.Quit = false;
			// Reported synchronously on the caller's thread, before the thread that actually
			// connects starts.
			this.SetConnectionStatus(enuOT7UpdateStatus.Connecting);
			this.connectionThread = new System.Threading.Thread(tcpListen);
			this.connectionThread.Name = "connectionThread";
			// A background thread does not keep the process alive if the host exits during an
			// upload.
			this.connectionThread.IsBackground = true;
			this.connectionThread.Start();
		}

		/// <summary>
		/// Disconnect from the OT7 server if there is an open connection.
		/// </summary>
		public void Disconnect()
		{
			// Stop the keepalive timer
			ShutdownKeepaliveTimer();
			// Called from the thread's finally block, the keepalive timeout, a Quit request and
			// error paths, so each step checks for null and tolerates repeated calls.
			CloseFile();
			
			// Only report change if we were connected
			if (this._UpdateStatus != enuOT7UpdateStatus.Disconnected)
				SetConnectionStatus(enuOT7UpdateStatus.Disconnected);

			if (null != this.tcpClient)
			{
			    // Clearing the field before closing makes the download loop's null check end it,
			    // and lets UpdateOT7 accept a new upload.
			    TcpClient temp = this.tcpClient;
			    this.tcpClient = null;
				temp.Close();
			}
		}

		/// <summary>
		/// SetConnectionStatus sets the current (internal) connection status and fires the UpdateOT7ProgressDelegate.
		/// </summary>
		/// <param name="Status">enuOT7UpdateStatus Status indicates the current connection status.</param>
		/// <returns>nothing</returns>
		private void SetConnectionStatus(enuOT7UpdateStatus Status)
		{
			// The status is stored before the callback runs. When a Quit request makes Disconnect
			// call back in here, Disconnect already sees Disconnected and does not report it
			// again, which ends the recursion.
			_UpdateStatus = Status;
			
			// Only call the delegate if it is assigned
			UpdateOT7ProgressDelegate Progress = HandleProgress;
			// The delegate is copied to a local first so the null test and the call use the same
			// reference.
			if (Progress != null)
			{
				Progress(Status, this.blockNum, this.blockCount, ref this.Quit);
				if (this.Quit)
					this.Disconnect();
			}
		}


		/// <summary>
		/// Performs one Receive of up to Len bytes and returns how many arrived, which may be
		/// fewer; callers treat any count other than the expected packet size as a failure. Socket
		/// errors return 0, and exceptions also report SocketClosed or UnexpectedError.
		/// </summary>
		private int tcpReadBytes(byte[] Buff, int Len)
		{
			try
			{
				int received;
				System.Net.Sockets.SocketError err;
				received = tcpClient.Client.Receive(Buff, 0, Len, System.Net.Sockets.SocketFlags.Partial, out err);

				// Rearming the one-shot timer here means it fires only after 30 seconds without
				// any received data.
				if (err == System.Net.Sockets.SocketError.Success)
				{
					// Data arrived, so restart the keepalive timer
					if (received > 0 && null != this.Keepalive)
						this.Keepalive.Change(this.KeepaliveInterval, System.Threading.Timeout.Infinite);
					return (received);
				}
				else
					return (0);
			}
			catch (System.ObjectDisposedException)
			{
				SetConnectionStatus(enuOT7UpdateStatus.SocketClosed);
				return (0);
			}
			catch (System.Exception)
			{
				SetConnectionStatus(enuOT7UpdateStatus.UnexpectedError);
				return (0);
			}
		}

		/// <summary>
		/// OT7Listen receiving data flow
		/// </summary>
		/// <returns>nothing</returns>
		private void tcpListen()
		{
			System.Net.IPEndPoint endPoint;

			// Create the socket and connect
			try
			{
				// A dotted IPv4 string connects to a numeric endpoint; any other string is treated
				// as a host name and resolved by TcpClient.
				if (IsIPAddress(connAddress))
				{
					 endPoint = new IPEndPoint(IPAddressToLong(connAddress), connPort);
					 tcpClient = new TcpClient();
					 tcpClient.Connect(endPoint);
				}
				else
					tcpClient = new TcpClient(connAddress, connPort);
			}
			catch (System.Exception)
			{
				// A failed connection is reported as Disconnected through Disconnect, which also
				// closes the file.
				Disconnect();
				return;
			}

			// Report connected
			this.SetConnectionStatus(enuOT7UpdateStatus.Connected);

			// Handshake, then the download loop
			try
			{
				// Declre a buffer to hold data from socket
				byte[] inBuf = new byte[tcpClient.ReceiveBufferSize];
				// Holds the 20-byte key reply: 4 bytes of signature and type plus one 16-byte AES
				// block.
				byte[] outBuf = new byte[20];

				// Received byte count
				int count = 0;
				int min;

				// Fixed 9 byte server packets
				min = 9;
				byte[] inBufKeyStart = new byte[5];


				// Start the keepalive timer
				if (null != this.Keepalive)
					this.Keepalive.Change(this.KeepaliveInterval, System.Threading.Timeout.Infinite);

				// Valid response should be 9 bytes
				// Server first sends sessionID
				count = tcpReadBytes(inBuf, min);
				// The expected session packet is 'O', 'T', '7', SessionID and then 5 session
				// bytes, 9 bytes in a single read.
				if (min != count || inBuf[0] != 'O' || inBuf[1] != 'T' || inBuf[2] != '7' || inBuf[3] != (byte)ot7MsgType.SessionID)
				{
					// Server is not a 0T7 so drop connection		
					this.SetConnectionStatus(enuOT7UpdateStatus.UnexpectedError);
					return;
				}

				// Next 5 byte of sessionID are the 5 byte of controller key that waere not modified
				Array.Copy(inBuf, 4, inBufKeyStart, 0, inBufKeyStart.Length);

				// We now have have all data needed to encrypt a new session key
				int writeLoc = this.ControllerKey.Length - inBufKeyStart.Length;
				// writeLoc is 16 - 5 = 11, so key bytes 11 to 15 are XORed with the 5 session
				// bytes, and the result becomes this session's AES key.
				for (int i = 0; i < inBufKeyStart.Length; i++)
					this.ControllerKey[writeLoc + i] = (byte)(this.ControllerKey[writeLoc + i] ^ inBufKeyStart[i]);

				AES = new PrinoRel.clsAES(this.ControllerKey);

				// Write the encrypted message to the buffer
				outBuf[0] = (byte)'O';
				outBuf[1] = (byte)'T';
				outBuf[2] = (byte)'7';
				outBuf[3] = (byte)ot7MsgType.EncryptedKey;
				// clsAES zero-pads the 5 session bytes to one 16-byte block, which fills outBuf[4]
				// to outBuf[19].
				this.AES.Encrypt(inBufKeyStart).CopyTo(outBuf, 4);

				// Send the encrypted key to the OT7
				tcpClient.Client.Send(outBuf, outBuf.Length, System.Net.Sockets.SocketFlags.None);

				// Fixed 4 byte server packets
				min = 4;

				// Valid response should be 4 bytes
				count = tcpReadBytes(inBuf, min);
				// Only a 4-byte ACK confirms that the device accepted the derived key; any other
				// reply is reported as InvalidKey.
				if (min != count || inBuf[0] != 'O' || inBuf[1] != 'T' || inBuf[2] != '7' || inBuf[3] != (byte)ot7MsgType.ACK)
				{
					this.SetConnectionStatus(enuOT7UpdateStatus.InvalidKey);
					return;
				}

				// We are authenticated, so we can send the first download block
				SendBlock();

				// Enter dowload loop
				while (null != tcpClient && null != tcpClient.Client && tcpClient.Client.Connected)
				{
					// Receive next 4 byte data packet
					count = tcpReadBytes(inBuf, min);

					// Nothing read and not disconnected here, so the OT7 has closed the socket
					if (0 == count && null != tcpClient)
					{
						// A zero read while tcpClient is still set means the peer closed the
						// socket or the read failed. If Disconnect has already cleared tcpClient,
						// the loop simply ends on its condition.
						this.SetConnectionStatus(enuOT7UpdateStatus.SocketClosed);
						this.Disconnect();
						continue;
					}

					// Packet check
					if (count == min && inBuf[0] == 'O' && inBuf[1] == 'T' && inBuf[2] == '7')
					{
						// Packets that are short or lack the signature, and message types other
						// than ACK and NAK, are ignored, and the loop reads again.
						switch ((ot7MsgType)inBuf[3])
						{
							case ot7MsgType.NAK:
								// OpenFile sets blockNum to 1 and it only grows, so a NAK after
								// the handshake ends the upload as CommError.
								if (0 != this.blockNum)
								{
									this.SetConnectionStatus(enuOT7UpdateStatus.CommError);
									this.Disconnect();
									continue;
								}
								break;

							case ot7MsgType.ACK:
								if (0 != this.blockNum)
								{
									// The ACK for the last block ends the upload; for example,
									// with blockCount 3, an ACK that arrives while blockNum is 3
									// disconnects instead of sending.
									if (this.blockNum >= this.blockCount)
									{
										this.Disconnect();
										continue;
									}
									// blockNum is advanced before SendBlock so the packet carries,
									// and reads, the next block.
									this.blockNum++;
									SendBlock();
								}
								break;
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				System.Console.WriteLine("clsOT7FileUploaderLib.tcpListen(): " + ex.Message);
			}
			finally
			{
				// Runs on every exit path, including the early returns after a failed handshake,
				// so the socket, file and timer are always released.
				Disconnect();
			}
		}

		/// <summary>
		/// Sends the next block of data to the OT7 server
		/// </summary>
		private void SendBlock()
		{
			int outBuffLen;
			string FileName;

			// Typed firmware images are sent under a fixed name; any other file uses its own name
			// without the directory.
			switch (UploadFileType)
			{
				case enuUploadFileType.system_img:
					FileName = "system.img";
					break;
				case enuUploadFileType.kernel_img:
					FileName = "kernel.img";
					break;
				case enuUploadFileType.ramdisk_img:
					FileName = "ramdisk.img";
					break;
				case enuUploadFileType.sdcard_img:
					FileName = "sdcard.img";
					break;
				case enuUploadFileType.recovery_img:
					FileName = "recovery.img";
					break;
				case enuUploadFileType.userdata_img:
					FileName = "userdata.img";
					break;
				case enuUploadFileType.cache_img:
					FileName = "cache.img";
					break;
				default:
					FileName = Path.GetFileName(this.FileName);
					break;
			}

			// Make room for a full block plus the header
			int outBuffSize = 33 + FileName.Length + fileBlockSize;
			// The packet holds signature and type (4 bytes), length (4), block number (4), block
			// count (4), MD5 (16), name length (1), the name, and then the data, which is why the
			// data starts at 33 + name length.
			byte[] outBuf = new byte[outBuffSize];

			// Seek to start of the current block
			if (!this.IsFirmware)
				fileStream.Position = (blockNum - 1) * fileBlockSize;
			else
				// Seek to start of the current block, past the header
				fileStream.Position = (blockNum - 1) * fileBlockSize + HeaderSize;

			// Read one block into it
			byte[] blockBuf = fileReader.ReadBytes(fileBlockSize);

			// Write the packet signature and type
			outBuf[0] = ((byte)'O');
			outBuf[1] = ((byte)'T');
			outBuf[2] = ((byte)'7');
			outBuf[3] = ((byte)ot7MsgType.FileBlock);

			// Save the packet Len
			outBuffLen = 25 + FileName.Length + blockBuf.Length;
			// The big-endian length field counts everything after the first 8 bytes. For example,
			// the name "kernel.img" (10 characters) and a full 1024-byte block give 25 + 10 + 1024
			// = 1059, while 1067 bytes are sent.
			outBuf[4] = ((byte)((outBuffLen & 0xFF000000) >> 24));
			outBuf[5] = ((byte)((outBuffLen & 0x00FF0000) >> 16));
			outBuf[6] = ((byte)((outBuffLen & 0x0000FF00) >> 8));
			outBuf[7] = ((byte)(outBuffLen & 0x000000FF));

			// Save the block number
			outBuf[8] = ((byte)((this.blockNum & 0xFF000000) >> 24));
			outBuf[9] = ((byte)((this.blockNum & 0x00FF0000) >> 16));
			outBuf[10] = ((byte)((this.blockNum & 0x0000FF00) >> 8));
			outBuf[11] = ((byte)(this.blockNum & 0x000000FF));

			// Save the block count
			outBuf[12] = ((byte)((this.blockCount & 0xFF000000) >> 24));
			outBuf[13] = ((byte)((this.blockCount & 0x00FF0000) >> 16));
			outBuf[14] = ((byte)((this.blockCount & 0x0000FF00) >> 8));
			outBuf[15] = ((byte)(this.blockCount & 0x000000FF));

            // Save the MD5
			for (int i = 0; i < pkgMD5.Length; i++)
				outBuf[16 + i] = pkgMD5[i];

			// Save the file name
			outBuf[32] = (byte)FileName.Length;
			// The name length takes one byte, and each character is written as its low byte.
			for (int i = 0; i < FileName.Length; i++)
				outBuf[33 + i] = (byte)FileName[i];

			// Append the block data
			Array.Copy(blockBuf, 0, outBuf, 33 + FileName.Length, blockBuf.Length);

			// Transmit the block data to the OT7
			outBuffLen = 33 + FileName.Length + blockBuf.Length;
			// Only the bytes actually filled are sent, so a short last block produces a packet
			// shorter than outBuf.
			tcpClient.Client.Send(outBuf, outBuffLen, System.Net.Sockets.SocketFlags.None);

			// Indicate progress
			SetConnectionStatus(enuOT7UpdateStatus.Progress);
		}

		/// <summary>
		/// Checks firmare file and opens file for comms
		/// </summary>
		/// <returns>True if the file was opened and is valid, false on any error.</returns>
		private bool OpenFile()
		{
			try
			{
				// Only a .ot7f extension, in any case, selects the firmware path with its 28-byte
				// header; every other file is sent whole.
				this.IsFirmware = Path.GetExtension(this.FileName).ToLower() == ".ot7f";

				// Open file
				fileStream = new FileStream(this.FileName, FileMode.Open, FileAccess.Read);
				long fileLen = IsFirmware ? (fileStream.Length - HeaderSize) : fileStream.Length;
				// Rounds up to whole blocks. For firmware the length excludes the header; for
				// example, a 3100-byte .ot7f file has 3072 payload bytes and so exactly 3 blocks.
				blockCount = (int)((fileLen / fileBlockSize) + ((fileLen % fileBlockSize) == 0 ? 0 : 1));
				fileReader = new BinaryReader(fileStream);

				// The header holds 'OT7F' in bytes 0-3, the file type in byte 4, the major and
				// minor version in bytes 5-6, padding in byte 7, the MD5 in bytes 8-23 and the
				// big-endian payload length in bytes 24-27.
				if (IsFirmware)
				{
					// Check the first 4 bytes of the file
					if (('O' == fileStream.ReadByte() &&
						'T' == fileStream.ReadByte() &&
						'7' == fileStream.ReadByte() &&
						'F' == fileStream.ReadByte()))
					{
						// This is a firmware package
						this.UploadFileType = (enuUploadFileType)fileStream.ReadByte();
						this.MajorVersion = (byte)fileStream.ReadByte();
						this.MinorVersion = (byte)fileStream.ReadByte();
						fileStream.ReadByte(); // Padding

						// Get MD5 from file
						pkgMD5 = new byte[16];
						for (int i = 0; i < pkgMD5.Length; i++)
							pkgMD5[i] = (byte)fileStream.ReadByte();

						// Get package length
						pkgLen = (fileStream.ReadByte() << 24);
						pkgLen += (fileStream.ReadByte() << 16);
						pkgLen += (fileStream.ReadByte() << 8);
						pkgLen += fileStream.ReadByte();

						// Make sure the MD5 is correct
						MD5 md5 = new MD5CryptoServiceProvider();
						// The stream sits at offset 28 here, so the hash covers only the payload;
						// the seek then rewinds to the payload start for SendBlock.
						byte[] ComputedMD5 = md5.ComputeHash(fileStream);
						fileStream.Seek(HeaderSize, SeekOrigin.Begin);

						// Make sure that MD5 matches the one in the header
						bool bMD5Match = true;
						// The header MD5 must match, and so must the header length when compared
						// with the file length minus 28, or the file is rejected.
						for (int i = 0; i < pkgMD5.Length; i++)
							if (pkgMD5[i] != ComputedMD5[i])
								bMD5Match = false;

						// Make sure that lenght matches the one in the header
						if (bMD5Match && pkgLen == fileLen)
						{
							// Initialize block info for packet processing
							this.blockNum = 1;
							return true;
						}
					}
					// A wrong signature, MD5 or length returns false, and UpdateOT7 then closes
					// the file.
					return false;
				}
				else
				{
					this.UploadFileType = enuUploadFileType.other;

					// Compute MD5 directly from the whole file
					MD5 md5 = new MD5CryptoServiceProvider();
					// Hashing reads to the end of the stream, so the stream is rewound before any
					// blocks are read.
					pkgMD5 = md5.ComputeHash(fileStream);
					fileStream.Seek(0, SeekOrigin.Begin);

					// Initialize block info for packet processing
					this.blockNum = 1;
					return true;
				}
			} 
			catch 
			{
				// Any exception while opening, reading or hashing the file returns false.
				return false;
			}
		}

		private void CloseFile()
		{
			if (null != fileReader)
			{
				fileReader.Close();
				fileReader = null;
			}
			if (null != fileStream)
			{
				fileStream.Close();
				fileStream = null;
			}
		}


		/// <summary>
		/// Keepalive timer timed out
		/// </summary>
		/// <param name="state"></param>
		private void KeepaliveTimeout(object state)
		{
			// Runs on a thread-pool thread once 30 seconds pass with no data; the upload is
			// reported as UnableToConnect and torn down.
			SetConnectionStatus(enuOT7UpdateStatus.UnableToConnect);
			Disconnect();
		}

		/// <summary>
		/// Sets up the keepalive timer
		/// </summary>
		private void SetupKeepaliveTimer()
		{
			// Shut down the timer if running
			ShutdownKeepaliveTimer();

			// Start a keepalive timer
			KeepaliveCallback = new TimerCallback(this.KeepaliveTimeout);
			// Created disarmed. tcpListen arms it after connecting and tcpReadBytes rearms it,
			// each time as a one-shot with no period.
			Keepalive = new Timer(KeepaliveCallback, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
		}


		/// <summary>
		/// Shuts down the keepalive timer, if running
		/// </summary>
		private void ShutdownKeepaliveTimer()
		{
			// Shut down the timer if running
			if (null != Keepalive)
			{
				// Disarmed before disposal so no further callback is scheduled; the field is then
				// cleared so later calls do nothing.
				Keepalive.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);		// Disable timer
				Keepalive.Dispose();										// Dispose of it
				Keepalive = null;
			}
		}

		/// <summary>
		/// Checks string to see if it is an IP address
		/// </summary>
		/// <param name="IP">String containing IP address in dot notation</param>
		/// <returns>True if string looks like IP address/</returns>
		public static bool IsIPAddress(string IP)
		{
			return Regex.IsMatch(IP, @"\b((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$\b");
		}

		/// <summary>
		/// Converts IP address from dot notation to 32 bit integer.
		/// </summary>
		/// <param name="IPAddr">String containing IP address in dot notation</param>
		/// <returns>32 bit converted integer</returns>
		public static uint IPAddressToLong(string IPAddr)
		{
			System.Net.IPAddress oIP = System.Net.IPAddress.Parse(IPAddr);
			byte[] byteIP = oIP.GetAddressBytes();

			uint ip = (uint)byteIP[3] << 24;
			ip += (uint)byteIP[2] << 16;
			ip += (uint)byteIP[1] << 8;
			ip += byteIP[0];
			return ip;
		}

	}
}
